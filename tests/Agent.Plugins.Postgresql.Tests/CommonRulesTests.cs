using Agent.Plugins.Postgresql.Common.Extensions;
using Agent.Plugins.Postgresql.Common.LogGenerators;
using Agent.Plugins.Postgresql.Common.ServiceOptions;
using Agent.Plugins.Postgresql.Common.Services.Implementation;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Agent.Plugins.Postgresql.Tests;

public class CommonRulesTests
{
    [Theory]
    [InlineData("250ms", 0.25)]
    [InlineData("90s", 90)]
    [InlineData("30", 30)]
    [InlineData("5m", 300)]
    [InlineData("2h", 7200)]
    [InlineData("1d", 86400)]
    public void Duration_strings_convert_by_their_unit(string text, double seconds)
        => Assert.Equal(TimeSpan.FromSeconds(seconds), text.ToTimeSpan());

    [Theory]
    [InlineData("2w")]
    [InlineData("1.5")]
    public void Unknown_duration_strings_give_null(string text) => Assert.Null(text.ToTimeSpan());

    [Fact]
    public async Task Events_below_the_console_level_are_not_written()
    {
        var host = new TestHost();
        var logger = new EventLoggerService(new Logger<EventLoggerService>(new LoggerFactory(new ILoggerProvider[] { host })));
        var options = new LogOptions { ConsoleSyncLogLevel = LogLevel.Error };

        await logger.SendLog(options, StepLogGenerator.GetStepBegin(options, "step"));
        Assert.Empty(host.Logs);
        await logger.SendLog(options, StepLogGenerator.GetStepFail(options, "step"));
        Assert.Single(host.Logs);
    }
}
