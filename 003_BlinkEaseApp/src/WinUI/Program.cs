namespace BlinkEase.App.WinUI;

/// <summary>
/// The entry point that the Windows App SDK generates: it starts the WinUI application.
/// </summary>
public static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Microsoft.UI.Xaml.Application.Start(_ => new App());
    }
}
