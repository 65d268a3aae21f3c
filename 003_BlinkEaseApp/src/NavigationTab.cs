/*
 * Lists the four tabs the app's navigation can show.
 */
namespace BlinkEase.App;

public enum NavigationTab
{
    Home,
    Reports,
    History,
    Settings,
}
