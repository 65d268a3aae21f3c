// Stand-in for the Windows App SDK host (WinUI's Application and MAUI's MauiWinUIApplication).
// Nothing of Windows runs here: Start runs the UI thread's queue on the calling thread, the launch
// sets up what the platform gives MAUI (dispatcher, app-data folder, app info, main thread),
// creates the app's window, and the window is shown on the console screen (ConsoleScreen.cs).
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;

namespace Microsoft.UI.Xaml
{
    public class ApplicationInitializationCallbackParams
    {
    }

    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public class LaunchActivatedEventArgs
    {
    }

    public abstract class Application
    {
        internal static UIThreadDispatcher Dispatcher { get; } = new();

        static Application? _current;

        protected Application()
        {
            _current = this;
        }

        /// <summary>
        /// Runs the UI thread on the calling thread until the window closes.
        /// </summary>
        public static void Start(ApplicationInitializationCallback callback)
        {
            Dispatcher.Dispatch(() =>
            {
                callback(new());
                _current?.OnLaunched(new());
            });
            Dispatcher.Run();
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args)
        {
        }
    }

    /// <summary>
    /// The UI thread: one queue of actions run in order on the thread that started the app.
    /// </summary>
    internal class UIThreadDispatcher : IDispatcher, IDispatcherProvider
    {
        readonly BlockingCollection<Action> _queue = [];
        Thread? _thread;

        public bool IsDispatchRequired => Thread.CurrentThread != _thread;

        public bool Dispatch(Action action)
        {
            try
            {
                _queue.Add(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                // The window is closed and the UI thread has ended.
                return false;
            }
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        /// <summary>
        /// Throws, unlike MAUI's platform dispatchers, which return a working timer; any code that
        /// asks this dispatcher for a timer fails here.
        /// </summary>
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();

        /// <summary>
        /// Gives this one dispatcher on every thread, whereas MAUI on Windows returns null on a
        /// thread that has no dispatcher of its own.
        /// </summary>
        public IDispatcher? GetForCurrentThread() => this;

        public void Run()
        {
            _thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new UIThreadSynchronizationContext(this));
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                action();
            }
        }

        public void Stop() => _queue.CompleteAdding();
    }

    internal class UIThreadSynchronizationContext(UIThreadDispatcher dispatcher) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => dispatcher.Dispatch(() => callback(state));

        public override void Send(SendOrPostCallback callback, object? state)
        {
            if (!dispatcher.IsDispatchRequired)
            {
                callback(state);
                return;
            }
            using var done = new ManualResetEventSlim();
            dispatcher.Dispatch(() => { callback(state); done.Set(); });
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}

namespace Microsoft.Maui
{
    using Microsoft.UI.Xaml;

    public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application
    {
        protected abstract MauiApp CreateMauiApp();

        /// <summary>
        /// App.xaml declares nothing, so there is nothing to load.
        /// </summary>
        protected void InitializeComponent()
        {
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            var dispatcher = Dispatcher;
            DispatcherProvider.SetCurrent(dispatcher);
            // These setters are internal: a platform's own build of MAUI calls them.
            CallInternal(typeof(FileSystem), "SetCurrent", new HostFileSystem());
            CallInternal(typeof(AppInfo), "SetCurrent", new HostAppInfo(GetType().Assembly));
            CallInternal(typeof(MainThread), "SetCustomImplementation",
                (Func<bool>)(() => !dispatcher.IsDispatchRequired), (Action<Action>)(action => dispatcher.Dispatch(action)));

            Microsoft.Maui.Controls.DependencyService.Register<Microsoft.Maui.Controls.Internals.IFontNamedSizeService, HostFontNamedSizeService>();

            var mauiApp = CreateMauiApp();
            var application = mauiApp.Services.GetRequiredService<IApplication>();
            var window = application.CreateWindow(null);
            window.Created();
            window.Activated();
            new ConsoleScreen((Microsoft.Maui.Controls.Window)window, dispatcher).Start();
        }

        static void CallInternal(Type type, string method, params object[] args) =>
            type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);
    }

#pragma warning disable CS0612 // NamedSize is obsolete, but the XAML's named font sizes still go through it.
    /// <summary>
    /// The platform's sizes for named font sizes ("Small", "Large", ...).
    /// </summary>
    internal class HostFontNamedSizeService : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
    {
        public double GetNamedSize(Microsoft.Maui.Controls.NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            Microsoft.Maui.Controls.NamedSize.Micro => 10,
            Microsoft.Maui.Controls.NamedSize.Small or Microsoft.Maui.Controls.NamedSize.Caption => 12,
            Microsoft.Maui.Controls.NamedSize.Medium => 16,
            Microsoft.Maui.Controls.NamedSize.Large or Microsoft.Maui.Controls.NamedSize.Subtitle => 20,
            Microsoft.Maui.Controls.NamedSize.Title => 24,
            Microsoft.Maui.Controls.NamedSize.Header => 46,
            _ => 14,
        };
    }
#pragma warning restore CS0612

    internal class HostFileSystem : IFileSystem
    {
        public string AppDataDirectory { get; } =
            Environment.GetEnvironmentVariable("BLINKEASE_APPDATA") is { Length: > 0 } folder
                ? folder
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BlinkEase");

        public string CacheDirectory => Path.GetTempPath();

        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    internal class HostAppInfo(Assembly appAssembly) : IAppInfo
    {
        public string PackageName => Name;
        public string Name => "BlinkEase";
        public Version Version => appAssembly.GetName().Version ?? new Version(1, 0);
        public string VersionString => Version.ToString(3);
        public string BuildString => Version.Revision.ToString();
        public void ShowSettingsUI() => throw new NotSupportedException();
        /// <summary>
        /// Always Unspecified, where MAUI on Windows reports the system's light or dark theme.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Unspecified;
        /// <summary>
        /// Always Unpackaged, where MAUI on Windows reports whether the app actually runs packaged.
        /// </summary>
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }
}
