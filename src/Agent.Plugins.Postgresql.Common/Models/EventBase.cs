/*
 * Base for serialized events: fixes the sync id at construction and stamps Time with the local
 * clock, which callers may later overwrite.
 */
using System.Text.Json.Serialization;

namespace Agent.Plugins.Postgresql.Common.Models;

public abstract class EventBase
{
	[JsonPropertyName("syncUuid")]
    public Guid SyncUuid { get; }
	
	[JsonPropertyName("time")]
    public DateTime Time { get; set; }

    protected EventBase(Guid syncUuid) 
    {
    	SyncUuid = syncUuid;
    	Time = DateTime.Now;
    }
}
