// Stand-in for the agent's plug-in abstractions package: only what this plug-in calls.
using System.Collections;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace Monq.Plugins.Abstractions.Extensions;

/// <summary>
/// Conversions between task variables and objects.
/// </summary>
public static class ObjectExtensions
{
    /// <summary>
    /// Converts the task variables to T through Newtonsoft.Json: property names match ignoring case,
    /// enums by name or number. With ignoreErrors a value that cannot be converted is skipped and
    /// its property keeps its default; without it the conversion throws.
    /// </summary>
    public static T ToObject<T>(this IDictionary<string, object> variables, bool ignoreErrors = true)
    {
        var serializer = Newtonsoft.Json.JsonSerializer.Create(new Newtonsoft.Json.JsonSerializerSettings
        {
            Error = (_, args) => args.ErrorContext.Handled = ignoreErrors
        });
        return JObject.FromObject(variables).ToObject<T>(serializer)!;
    }

    /// <summary>
    /// The object's public properties under camel-cased keys: scalars as they are, arrays as JArray,
    /// dictionaries and nested objects as nested dictionaries.
    /// </summary>
    public static IDictionary<string, object> ToDictionary(this object source)
        => source.GetType().GetProperties()
            .ToDictionary(
                property => JsonNamingPolicy.CamelCase.ConvertName(property.Name),
                property => ToValue(property.GetValue(source)));

    private static object ToValue(object? value) => value switch
    {
        null or string or ValueType => value!,
        IDictionary dictionary => dictionary.Keys.Cast<object>()
            .ToDictionary(key => key.ToString()!, key => ToValue(dictionary[key])),
        IEnumerable => JArray.FromObject(value),
        _ => value.ToDictionary()
    };
}
