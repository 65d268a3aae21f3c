/*
 * Triggers a one-time fetch of session summaries when the view loads with a
 * SessionSummaryListViewModel bound.
 */
using System.Runtime.CompilerServices;
using BlinkEase.App.Components.ViewModels;
using Microsoft.Maui.Controls.Shapes;

namespace BlinkEase.App.Components;

using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SessionSummaryListView : ContentView
{
    public SessionSummaryListView()
    {
        InitializeComponent();
    }

    protected async void OnLoaded(object sender, EventArgs e)
    {
        // A null or differently typed binding context skips the fetch.
        if (BindingContext is not SessionSummaryListViewModel vm)
            return;

        // Summaries already present skip the fetch, so reloading the view doesn't fetch again.
        if (vm.SessionSummaryViewModels.Length > 0)
            return;
        
        await vm.FetchSessionSummaries();
    }
}
