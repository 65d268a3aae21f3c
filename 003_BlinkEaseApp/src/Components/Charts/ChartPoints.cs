using BlinkEase.Detection;

namespace BlinkEase.App.Components.Charts;

/// <summary>
/// A column of the blinks-per-minute chart; Info is its tooltip.
/// </summary>
public class BlinksByTimePoint
{
    public DateTime Timestamp { get; set; }
    public int AverageBPM { get; set; }
    public string Info { get; set; } = "";
}

/// <summary>
/// A slice of the blinks-by-type chart; Percentage is its label and tooltip.
/// </summary>
public class BlinksByTypePoint
{
    public BlinkType Type { get; set; }
    public int BlinksCount { get; set; }
    public string Percentage { get; set; } = "";
}
