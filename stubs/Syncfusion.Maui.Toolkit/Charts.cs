// Stand-in for the chart controls of the Syncfusion.Maui.Toolkit package, which is not served here.
// A renderer stand-in: the charts, axes and series hold the values that the app's XAML sets and
// draw nothing. Series and axes take the chart's BindingContext, so their bindings resolve as on a
// real chart; the console screen of stubs/WinUI prints a chart's title and its series' points.
using System.Collections;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

namespace Syncfusion.Maui.Toolkit.Hosting
{
    public static class AppHostBuilderExtensions
    {
        /// <summary>
        /// Returns the builder unchanged, whereas the package's method registers the handlers of
        /// its controls.
        /// </summary>
        public static MauiAppBuilder ConfigureSyncfusionToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace Syncfusion.Maui.Toolkit.Charts
{
    public enum LegendPlacement { Bottom }

    public enum LabelContext { Percentage }

    public abstract class ChartBase : View
    {
        public object? Title { get; set; }
        public ObservableCollection<ChartSeries> Series { get; } = [];

        protected virtual IEnumerable<BindableObject> ChartElements => Series;

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (var element in ChartElements)
            {
                SetInheritedBindingContext(element, BindingContext);
            }
        }
    }

    public class SfCartesianChart : ChartBase
    {
        public ObservableCollection<ChartAxis> XAxes { get; } = [];
        public ObservableCollection<ChartAxis> YAxes { get; } = [];

        protected override IEnumerable<BindableObject> ChartElements => [.. Series, .. XAxes, .. YAxes];
    }

    public class SfCircularChart : ChartBase
    {
        public ChartLegend? Legend { get; set; }
    }

    public class ChartLegend : BindableObject
    {
        public LegendPlacement Placement { get; set; }
        public ChartLegendLabelStyle? LabelStyle { get; set; }
        public Layout? ItemsLayout { get; set; }
    }

    public abstract class ChartLabelStyle : BindableObject
    {
        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(ChartLabelStyle));

        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }
    }

    public class ChartLegendLabelStyle : ChartLabelStyle
    {
    }

    public class ChartAxisLabelStyle : ChartLabelStyle
    {
    }

    public class ChartLineStyle : BindableObject
    {
        public static readonly BindableProperty StrokeProperty =
            BindableProperty.Create(nameof(Stroke), typeof(Color), typeof(ChartLineStyle));

        public Color Stroke
        {
            get => (Color)GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value);
        }
    }

    public abstract class ChartAxis : BindableObject
    {
        public ChartAxisLabelStyle? LabelStyle { get; set; }
    }

    public class CategoryAxis : ChartAxis
    {
        public bool ShowMajorGridLines { get; set; } = true;
    }

    public class NumericalAxis : ChartAxis
    {
        public ChartLineStyle? MajorGridLineStyle { get; set; }
        public double Minimum { get; set; } = double.NaN;
    }

    public abstract class ChartSeries : BindableObject
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ChartSeries));

        public IEnumerable? ItemsSource
        {
            get => (IEnumerable?)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public string XBindingPath { get; set; } = "";
        public string YBindingPath { get; set; } = "";
        public bool EnableTooltip { get; set; }
        public DataTemplate? TooltipTemplate { get; set; }
    }

    public class ColumnSeries : ChartSeries
    {
        public static readonly BindableProperty WidthProperty =
            BindableProperty.Create(nameof(Width), typeof(double), typeof(ColumnSeries), 0.8);

        public double Width
        {
            get => (double)GetValue(WidthProperty);
            set => SetValue(WidthProperty, value);
        }

        public CornerRadius CornerRadius { get; set; }
        public Color? Fill { get; set; }
        public Color? Stroke { get; set; }
        public double StrokeWidth { get; set; }
        public string Label { get; set; } = "";
    }

    public class DoughnutSeries : ChartSeries
    {
        public double InnerRadius { get; set; }
        public LabelContext LabelContext { get; set; }
        public IList<Brush>? PaletteBrushes { get; set; }
        public bool ShowDataLabels { get; set; }
    }
}
