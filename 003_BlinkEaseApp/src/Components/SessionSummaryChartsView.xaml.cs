/*
 * Code-behind for a XAML content view; its constructor loads the markup.
 */
namespace BlinkEase.App.Components;

using BlinkEase.App.Components.ViewModels;


using Syncfusion.Maui.Toolkit.Charts;

public partial class SessionSummaryChartsView : ContentView
{
    public SessionSummaryChartsView()
    {
        // Builds the controls declared in the paired XAML file.
        this.InitializeComponent();
    }
}
