/*
 * Shows Windows toast notifications with a title line and a message line. A logo is added when an
 * icon is given, and urgent toasts use the incoming-call scenario. Receiving notifications throws
 * NotSupportedException.
 */
using BlinkEase.App.Core;
using System.IO;
using Windows.UI.Notifications;
using Microsoft.Toolkit.Uwp.Notifications;

namespace BlinkEase.App.Platforms.Windows;

public class NotificationManagerService : INotificationManagerService
{
    public event EventHandler NotificationReceived = (sender, eventArgs) => { return; };
    public void ReceiveNotification(string title, string message)
    {
        throw new NotSupportedException();
    }

    public void SendNotification(string title, string message, string icon = null, bool isUrgent = false, System.Nullable<System.DateTime> notifyTime = null)
    {
        ToastContentBuilder builder = new ToastContentBuilder()
            .AddText(title)
            .AddText(message);

        if (isUrgent)
            builder.SetToastScenario(ToastScenario.IncomingCall);

        if (!string.IsNullOrEmpty(icon))
            builder.AddAppLogoOverride(new Uri(Path.Combine(AppContext.BaseDirectory, icon)));

        builder.Show();    
    }
}
