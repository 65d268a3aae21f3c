// Stand-in for the window on screen: the host draws nothing, so the window's visible content is
// printed as indented text, and commands read from standard input, one a line, stand for the user:
//   tap TEXT   taps the first visible, enabled control whose shown text is TEXT, then prints again
//   (empty)    prints again
//   quit       closes the window and the program (so does the end of input)
using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.UI.Xaml;
using Syncfusion.Maui.Toolkit.Charts;

namespace Microsoft.Maui
{
    internal class ConsoleScreen(Window window, UIThreadDispatcher dispatcher)
    {
        static readonly TimeSpan SettleTime = TimeSpan.FromMilliseconds(300);

        record Control(string[] Texts, Action Tap);

        readonly List<Control> _controls = [];

        public void Start()
        {
            dispatcher.DispatchDelayed(SettleTime, Print);
            new Thread(ReadCommands) { IsBackground = true, Name = "console input" }.Start();
        }

        void ReadCommands()
        {
            // Let the first screen print before the first command runs.
            Thread.Sleep(SettleTime * 2);
            while (Console.In.ReadLine() is { } line && line.Trim() != "quit")
            {
                var command = line.Trim();
                if (command.StartsWith("tap "))
                {
                    RunOnUIThread(() => Tap(command[4..].Trim()));
                    Thread.Sleep(SettleTime);
                }
                else if (command.Length > 0)
                {
                    Console.WriteLine($"Unknown command '{command}'. Commands: tap TEXT, an empty line, quit.");
                    continue;
                }
                RunOnUIThread(Print);
            }
            RunOnUIThread(() => ((IWindow)window).Destroying());
            dispatcher.Stop();
        }

        void RunOnUIThread(Action action)
        {
            using var done = new ManualResetEventSlim();
            if (dispatcher.Dispatch(() => { try { action(); } finally { done.Set(); } }))
            {
                done.Wait();
            }
        }

        void Tap(string text)
        {
            Render();
            var control = _controls.FirstOrDefault(control => control.Texts.Contains(text));
            if (control is null)
            {
                Console.WriteLine($"Nothing to tap shows '{text}'.");
                return;
            }
            control.Tap();
        }

        void Print()
        {
            Console.WriteLine(new string('=', 80));
            foreach (var line in Render())
            {
                Console.WriteLine(line);
            }
            Console.Out.Flush();
        }

        List<string> Render()
        {
            _controls.Clear();
            return Lines(window.Page, 0);
        }

        List<string> Lines(Element? element, int depth)
        {
            if (element is null || element is VisualElement { IsVisible: false })
            {
                return [];
            }
            var indent = new string(' ', 2 * depth);
            switch (element)
            {
                case Label label:
                    var text = label.FormattedText?.ToString() ?? label.Text;
                    return string.IsNullOrEmpty(text) ? [] : [indent + text];
                case RadioButton radio:
                    var content = radio.Content?.ToString() ?? "";
                    AddControl(radio, [content], () => radio.IsChecked = true);
                    return [$"{indent}{(radio.IsChecked ? "(o)" : "( )")} {content}"];
                case CheckBox checkBox:
                    var siblings = (checkBox.Parent as Layout)?.Children.OfType<Element>().ToList() ?? [];
                    var checkBoxText = siblings.Skip(siblings.IndexOf(checkBox) + 1).OfType<Label>().FirstOrDefault()?.Text ?? "";
                    AddControl(checkBox, [checkBoxText], () => checkBox.IsChecked = !checkBox.IsChecked);
                    return [$"{indent}{(checkBox.IsChecked ? "[x]" : "[ ]")}"];
                case ActivityIndicator indicator:
                    return indicator.IsRunning ? [indent + "loading..."] : [];
                case GraphicsView graphicsView:
                    return DrawsImage(graphicsView.Drawable) ? [indent + "[video frame]"] : [];
                case ChartBase chart:
                    return ChartLines(chart, indent);
                case CollectionView collection:
                    return CollectionLines(collection, depth);
            }

            var childDepth = element is Border ? depth + 1 : depth;
            var children = Children(element).Select(child => Lines(child, childDepth)).Where(lines => lines.Count > 0).ToList();
            var lines = IsRow(element) && children.All(child => child.Count == 1)
                ? (children.Count == 0 ? [] : [indent + string.Join(" ", children.Select(child => child[0].Trim()))])
                : children.SelectMany(child => child).ToList();

            var tap = element is View view ? view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() : null;
            if (tap is not null && lines.Count > 0)
            {
                var texts = LabelTexts(element).Append(string.Join(" ", lines.Select(line => line.Trim()))).ToArray();
                AddControl((VisualElement)element, texts, () =>
                {
                    // Runs only the recognizer's command, and only when CanExecute allows it. A
                    // real tap also raises the recognizer's Tapped event, which nothing here
                    // raises.
                    if (tap.Command?.CanExecute(tap.CommandParameter) == true)
                    {
                        tap.Command.Execute(tap.CommandParameter);
                    }
                });
                if (lines.Count == 1)
                {
                    lines = [$"{indent}[{lines[0].Trim()}]"];
                }
            }
            return lines;
        }

        void AddControl(VisualElement element, string[] texts, Action tap)
        {
            if (element.IsEnabled)
            {
                _controls.Add(new Control(texts, tap));
            }
        }

        static bool IsRow(Element element) => element switch
        {
            HorizontalStackLayout or FlexLayout => true,
            StackLayout stack => stack.Orientation == StackOrientation.Horizontal,
            Grid grid => grid.ColumnDefinitions.Count > 1 && grid.RowDefinitions.Count <= 1,
            _ => false,
        };

        /// <summary>
        /// Only these containers are walked. A Button, Entry or other view not matched earlier
        /// gives no lines, so unlike on a real window it neither shows nor can be tapped.
        /// </summary>
        static IEnumerable<Element> Children(Element element) => element switch
        {
            ContentPage contentPage => [contentPage.Content],
            ContentView contentView => [contentView.Content],
            Border border => [border.Content],
            ScrollView scrollView => [scrollView.Content],
            Layout layout => layout.Children.OfType<Element>(),
            _ => [],
        };

        IEnumerable<string> LabelTexts(Element element) =>
            Children(element).Where(child => child is not VisualElement { IsVisible: false })
                .SelectMany(child => child is Label label ? [label.Text ?? ""] : LabelTexts(child));

        List<string> CollectionLines(CollectionView collection, int depth)
        {
            var items = collection.ItemsSource?.Cast<object>().ToList() ?? [];
            if (items.Count == 0)
            {
                return collection.EmptyView switch
                {
                    View emptyView => Lines(emptyView, depth),
                    { } emptyText => [new string(' ', 2 * depth) + emptyText],
                    _ => [],
                };
            }
            return items.SelectMany(item =>
            {
                var template = collection.ItemTemplate is DataTemplateSelector selector
                    ? selector.SelectTemplate(item, collection)
                    : collection.ItemTemplate;
                if (template?.CreateContent() is not View view)
                {
                    return [new string(' ', 2 * depth) + item];
                }
                view.BindingContext = item;
                return Lines(view, depth);
            }).ToList();
        }

        static List<string> ChartLines(ChartBase chart, string indent)
        {
            var lines = new List<string> { indent + (chart.Title is Label title ? title.Text : chart.Title?.ToString()) };
            foreach (var series in chart.Series)
            {
                foreach (var item in series.ItemsSource ?? Array.Empty<object>())
                {
                    lines.Add($"{indent}  {Read(item, series.XBindingPath)}: {Read(item, series.YBindingPath)}");
                }
            }
            return lines;
        }

        static object? Read(object? item, string path) =>
            path.Split('.', StringSplitOptions.RemoveEmptyEntries)
                .Aggregate(item, (value, name) => value?.GetType().GetProperty(name)?.GetValue(value));

        /// <summary>
        /// Lets the drawable draw onto a canvas that only records whether an image was drawn.
        /// </summary>
        static bool DrawsImage(IDrawable? drawable)
        {
            if (drawable is null)
            {
                return false;
            }
            var canvas = DispatchProxy.Create<ICanvas, RecordingCanvas>();
            // Draws into a fixed 200 by 200 area on a canvas that keeps no pixels, so only whether
            // an image call was made is known.
            drawable.Draw(canvas, new RectF(0, 0, 200, 200));
            return ((RecordingCanvas)(object)canvas).DrewImage;
        }
    }

    public class RecordingCanvas : DispatchProxy
    {
        public bool DrewImage { get; private set; }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            DrewImage |= targetMethod?.Name == nameof(ICanvas.DrawImage);
            var returnType = targetMethod?.ReturnType;
            return returnType is null || returnType == typeof(void) || !returnType.IsValueType ? null : Activator.CreateInstance(returnType);
        }
    }
}
