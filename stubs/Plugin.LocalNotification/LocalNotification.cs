// Stand-in for Plugin.LocalNotification, which no registry serves here. The device's notification
// shade is a device, so each request the app shows is printed and recorded; notifications count
// as enabled.
using Microsoft.Maui.Hosting;
using Plugin.LocalNotification.AndroidOption;

namespace Plugin.LocalNotification
{
    public enum NotificationCategoryType
    {
        None,
        Alarm,
        Status,
    }

    public class NotificationRequestSchedule
    {
        public DateTime? NotifyTime { get; set; }
    }

    public class NotificationRequest
    {
        public int NotificationId { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Description { get; set; }
        public int BadgeNumber { get; set; }
        public NotificationCategoryType CategoryType { get; set; }
        public NotificationRequestSchedule Schedule { get; set; }
        public AndroidOptions Android { get; set; }
    }

    public interface INotificationService
    {
        Task<bool> AreNotificationsEnabled();

        bool ClearAll();

        Task<bool> Show(NotificationRequest request);
    }

    public class LocalNotificationCenter : INotificationService
    {
        public static LocalNotificationCenter Current { get; } = new();

        /// <summary>
        /// Every request shown since the app started, oldest first.
        /// </summary>
        public List<NotificationRequest> Shown { get; } = new();

        public Task<bool> AreNotificationsEnabled() => Task.FromResult(true);

        /// <summary>
        /// ClearAll removes nothing here, since nothing reaches the shade.
        /// </summary>
        public bool ClearAll() => true;

        /// <summary>
        /// Show prints at once and ignores Schedule and the Android options, unlike the plugin,
        /// which waits for NotifyTime.
        /// </summary>
        public Task<bool> Show(NotificationRequest request)
        {
            lock (Shown) Shown.Add(request);
            Console.WriteLine($"[notification] {request.Title} - {request.Subtitle}: {request.Description}");
            return Task.FromResult(true);
        }
    }

    public static class LocalNotificationExtensions
    {
        /// <summary>
        /// Registers nothing, unlike the plugin.
        /// </summary>
        public static MauiAppBuilder UseLocalNotification(this MauiAppBuilder builder) => builder;
    }
}

namespace Plugin.LocalNotification.AndroidOption
{
    public enum AndroidPriority
    {
        Min = -2,
        Low = -1,
        Default = 0,
        High = 1,
        Max = 2,
    }

    public class AndroidOptions
    {
        public bool? AutoCancel { get; set; }
        public AndroidPriority Priority { get; set; }
    }
}
