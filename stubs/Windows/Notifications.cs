// Stand-in for the Windows notification centre: Show() of Microsoft.Toolkit.Uwp.Notifications'
// ToastContentBuilder is Windows-only, so here a toast is printed to standard output as one line:
// its title, its text and its icon.
using System.Xml.Linq;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Windows.UI.Notifications
{
    public static class ToastNotificationManager
    {
        public static void Show(this ToastContentBuilder builder)
        {
            var toast = XDocument.Parse(builder.GetToastContent().GetContent());
            var texts = toast.Descendants("text").Select(text => text.Value).ToArray();
            var icon = toast.Descendants("image").Select(image => (string?)image.Attribute("src")).FirstOrDefault();
            var title = texts.FirstOrDefault() ?? "";
            var message = string.Join(" ", texts.Skip(1));
            Console.WriteLine($"[notification] {title} | {message} | icon: {(icon is null ? "none" : Path.GetFileName(icon))}");
        }
    }
}
