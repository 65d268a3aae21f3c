using System.Globalization;

namespace BlinkEase.App;

/// <summary>
/// Turns a blinks-per-minute value into the width of the 140-px rate bar; 30 BPM or more fills it.
/// </summary>
public class BPMToWidthConverter : IValueConverter
{
    const double BarWidth = 140;
    const double FullBarBpm = 30;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BarWidth * Math.Clamp(System.Convert.ToDouble(value ?? 0, culture) / FullBarBpm, 0, 1);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
