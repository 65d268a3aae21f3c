/*
 * Maps one session summary to a row of the SQLite "SessionSummaries" table, with instants stored
 * as Unix milliseconds, durations as whole milliseconds and the two blink tallies as JSON text.
 */
using SQLite;

namespace BlinkEase.Persistence;

[Table("SessionSummaries")]
internal class PersistentSessionSummary
{
    /// <summary>
    /// Not auto-incremented: the Id is copied from the session summary, so each inserted row needs
    /// a distinct value.
    /// </summary>
    [PrimaryKey]
    public int Id { get; set; }

    public long StartTime { get; set; }
    public long EndTime { get; set; }
    public long TotalDuration { get; set; }
    public long EffectiveDuration { get; set; }
    public long UntrackedDuration { get; set; }
    public ushort AverageBlinksPerMinute { get; set; }
    public long EyeRestDuration { get; set; }
    public long BreakDuration { get; set; }
    public uint BreaksCount { get; set; }
    public uint BlinksCount { get; set; }
    public string BlinksByType { get; set; } = "";
    public string BlinksByMinute { get; set; } = "";
}
