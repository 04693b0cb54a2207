// Stand-in for Microsoft.Toolkit.Uwp.Notifications and Windows.UI.Notifications, which need Windows to show a toast:
// a toast is written as one line to standard output (tag, texts, logo), and what the history removes is written too.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public enum ToastScenario
    {
        Default,
        Reminder
    }

    public enum ToastGenericAppLogoCrop
    {
        Default,
        Circle
    }

    public interface IToastInput
    {
    }

    public interface IToastButton
    {
    }

    public class ToastSelectionBoxItem
    {
        public ToastSelectionBoxItem(string id, string content)
        {
        }
    }

    public class ToastSelectionBox : IToastInput
    {
        public ToastSelectionBox(string id)
        {
        }

        public string DefaultSelectionBoxItemId { get; set; }
        public IList<ToastSelectionBoxItem> Items { get; } = new List<ToastSelectionBoxItem>();
    }

    public class ToastButtonSnooze : IToastButton
    {
        public ToastButtonSnooze(string customContent)
        {
        }

        public string SelectionBoxId { get; set; }
    }

    public class ToastButtonDismiss : IToastButton
    {
        public ToastButtonDismiss(string customContent)
        {
        }
    }

    public class ToastContentBuilder
    {
        private readonly List<string> _texts = new List<string>();
        private Uri _logo;

        /// <summary>
        /// Arguments, scenario, timestamp, inputs and buttons are dropped in this stub, whereas the
        /// library writes them into the toast content; only texts, the logo and the tag are kept.
        /// </summary>
        public ToastContentBuilder AddArgument(string key, string value) => this;

        public ToastContentBuilder AddArgument(string key, int value) => this;

        public ToastContentBuilder AddText(string text)
        {
            _texts.Add(text);
            return this;
        }

        public ToastContentBuilder SetToastScenario(ToastScenario scenario) => this;

        public ToastContentBuilder AddCustomTimeStamp(DateTime dateTime) => this;

        public ToastContentBuilder AddAppLogoOverride(Uri uri, ToastGenericAppLogoCrop hintCrop)
        {
            _logo = uri;
            return this;
        }

        public ToastContentBuilder AddToastInput(IToastInput input) => this;

        public ToastContentBuilder AddButton(IToastButton button) => this;

        public void Show() => Show(toast => { });

        public void Show(Action<ToastNotification> customize)
        {
            var toast = new ToastNotification();
            customize(toast);
            var texts = Regex.Replace(string.Join(" | ", _texts), @"\s*[\r\n]+\s*", " ");
            Console.WriteLine($"Toast [{toast.Tag}] {texts}" + (_logo == null ? "" : $" (logo {_logo.LocalPath})"));
        }
    }

    public static class ToastNotificationManagerCompat
    {
        public static ToastNotificationHistoryCompat History { get; } = new ToastNotificationHistoryCompat();
    }

    public class ToastNotificationHistoryCompat
    {
        /// <summary>
        /// Removing and clearing only print here; the library removes toasts from the action
        /// center.
        /// </summary>
        public void Remove(string tag) => Console.WriteLine($"Toast [{tag}] removed");

        public void Clear() => Console.WriteLine("Toasts cleared");
    }
}

namespace Windows.UI.Notifications
{
    public class ToastNotification
    {
        public string Tag { get; set; }
    }
}
