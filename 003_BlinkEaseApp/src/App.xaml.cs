/*
 * Keeps the injected main page view model and builds each new window from a MainPage bound to that
 * one model.
 */
namespace BlinkEase.App;

public partial class App : Application
{
    private readonly MainPageViewModel _viewModel;

    public App(MainPageViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
    }

    protected override Window CreateWindow(IActivationState? activationState) => new(new MainPage(_viewModel));
}
