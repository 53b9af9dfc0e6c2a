/*
 * Shows the application in the macOS menu bar with a status item and delivers user notifications
 * through the system notification center. The constructor loads a 16-point icon from Icon.icns in
 * the main bundle and sets the accessory activation policy, which keeps the app out of the Dock.
 * Notifications get a prefix by type and are forced to show even when the app is frontmost.
 */
namespace DesktopInterface
{
    using System;
    using System.Drawing;
    using System.IO;
    using Contracts;
    using MonoMac.AppKit;
    using MonoMac.Foundation;

    public class MacTrayApp : ITrayApp
    {
        private readonly NSStatusItem statusItem;

        public MacTrayApp(string title)
        {
            // Requests a status item 20 points wide.
            statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(20);
            statusItem.Title = title;
            NSImage nsImage;
            using (var icon = File.OpenRead(Path.Combine(NSBundle.MainBundle.ResourcePath, "Icon.icns")))
                nsImage = NSImage.FromStream(icon);
            // Scaled to 16 by 16 to fit the menu bar.
            nsImage.Size = new SizeF(16, 16);
            statusItem.Image = nsImage;
            statusItem.HighlightMode = true;
            NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Accessory;
        }

        public void ShowNotification(string title, string message, NotificationType notificationType)
        {
            var notification = new NSUserNotification
                               {
                                   Title = GetNotificationPrefix(notificationType) + title,
                                   InformativeText = message,
                                   DeliveryDate = (NSDate)DateTime.Now,
                                   SoundName = NSUserNotification.NSUserNotificationDefaultSoundName
                               };

            var notificationCenter = NSUserNotificationCenter.DefaultUserNotificationCenter;
            // Returning true for every notification makes it appear even when the app is active.
            notificationCenter.ShouldPresentNotification = (c, n) => true;
            notificationCenter.ScheduleNotification(notification);
        }

        private static string GetNotificationPrefix(NotificationType notificationType)
        {
            switch (notificationType)
            {
                case NotificationType.Info:
                    return "";
                case NotificationType.Warning:
                    return "Warning: ";
                case NotificationType.Error:
                    return "Error: ";
                default:
                    // Any value other than the three handled types throws.
                    throw new ArgumentOutOfRangeException("trayAppNotificationType");
            }
        }
    }
}
