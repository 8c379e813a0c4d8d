/*
 * Holds a single base URI setting with a local default.
 */
namespace Agent.Plugins.Postgresql.Common.Models;

public class Settings
{
	public string BaseUri { get; set; } = "http://localhost";
}
