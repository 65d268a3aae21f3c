// Stand-in for the CommunityToolkit.Maui package, which is not served here. The app only registers
// it; nothing of the toolkit is called, so registering does nothing.
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
