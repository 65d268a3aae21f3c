/*
 * Shows the main page: the constructor links the view model's video drawable to the graphics view
 * and binds the view model, each appearance rebuilds the navigation grid, and page load
 * initializes the view model.
 */
using System;

namespace BlinkEase.App;

public partial class MainPage : ContentPage
{
    public MainPage(MainPageViewModel viewModel)
	{
		InitializeComponent();
		viewModel.VideoDrawable.SetGraphicsView(videoView);
		BindingContext = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Clearing first keeps repeated appearances from stacking duplicate columns and buttons.
        NavigationButtonsGrid.ColumnDefinitions.Clear();
        NavigationButtonsGrid.Children.Clear();

        // Without a bound view model, the empty array leaves the grid empty.
        var navButtons = (BindingContext as MainPageViewModel)?.NavigationButtons ?? [];

        for(var i = 0; i < navButtons.Length; i += 1)
        {

            NavigationButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition());

            var view = new Components.ButtonView
            {
                BindingContext = navButtons[i]
            };

            // Button i goes in column i, one column per button.
            Grid.SetColumn(view, i);

            NavigationButtonsGrid.Children.Add(view);
        }
    }

    void ContentPage_Loaded(object sender, EventArgs e)
    {
        if (BindingContext is MainPageViewModel viewModel)
        {
            viewModel.Initialize();
        }
    }
}
