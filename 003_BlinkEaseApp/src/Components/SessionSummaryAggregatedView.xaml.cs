using BlinkEase.App.Components.ViewModels;

namespace BlinkEase.App.Components;

public partial class SessionSummaryAggregatedView : ContentView
{
    public SessionSummaryAggregatedView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Async void because it is an event handler; it only fetches on first appearance.
    /// </summary>
    protected async void OnLoaded(object sender, System.EventArgs e)
    {
        // Note: The View.BindingContext returns object?; so be sure to perform a pattern-matching operation to cast
        // into the expected type
        if (BindingContext is not SessionSummaryAggregatedViewModel viewModel || viewModel.SessionSummaryCount > 0)
        {
            // Skip when summaries already exist, so showing the view again keeps the current data
            // instead of fetching anew.
            return;
        }

        await viewModel.FetchSessionSummaries();
    }
}
