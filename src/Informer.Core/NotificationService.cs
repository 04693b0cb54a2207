/*
 * Shows Windows toast reminders for a list of activities and removes them when activities leave
 * the list. Three Guid lists record which activities already got a general toast, a thirty-minute
 * warning or a due-now toast. Each kind is therefore shown at most once per activity until Clear
 * empties the lists. Create and Delete take the current activity list on each call; Create builds
 * content through CreateNotification and tags every per-activity toast with the activity id, which
 * Delete later uses to pull that toast from notification history. CreateUnperformed and the plural
 * helpers build one summary toast with counts.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Windows.UI.Notifications;

namespace Informer.Core
{
    public class NotificationService
    {
        /// <summary>
        /// Path to the warning icon. Every use checks File.Exists first, so a missing file only
        /// drops the logo.
        /// </summary>
        private string _fullPathAlarm;
        /// <summary>
        /// Activities that got the general toast or were counted into the first summary. While this
        /// list is empty, Create shows the summary again.
        /// </summary>
        private List<Guid> _showId = null;
        /// <summary>
        /// Activities that already received the thirty-minute warning.
        /// </summary>
        private List<Guid> _show30minId = null;
        /// <summary>
        /// Activities that already received the due-now toast.
        /// </summary>
        private List<Guid> _showNowId = null;

        public NotificationService()
        {
            _showId = new List<Guid>();
            _show30minId = new List<Guid>();
            _showNowId = new List<Guid>();
            var pathCurrDir = Directory.GetCurrentDirectory();
            var pathActiv = Directory.GetParent(pathCurrDir);
            // Takes the current directory's great-grandparent, e.g. X\bin\Debug\net gives X. If
            // any level is missing, the ?. chain yields null and the current directory is used
            // instead.
            var pathClassLib = pathActiv?.Parent?.Parent?.FullName ?? pathCurrDir;
            _fullPathAlarm = Path.Combine(pathClassLib, @"Resources\Images\warning-triangle.png");
        }

        /// <summary>
        /// Forgets every recorded id, so the next Create call starts again with a fresh summary
        /// toast.
        /// </summary>
        public void Clear()
        {
            _showId.Clear();
            _show30minId.Clear();
            _showNowId.Clear();
        }

        /// <summary>
        /// Builds the set of ids still present, then for each tracking list drops ids no longer
        /// present and removes the toast with that tag from history. An empty list removes every
        /// tracked toast.
        /// </summary>
        public void Delete(IList<IActivity> list)
        {
            var ids = new List<Guid>();
            foreach (var activity in list)
            {
                ids.Add(activity.Id);
            }

            if(_showId.Count!=0)
            {
                // Iterates a ToList copy because Remove changes the list during the loop, and
                // iterating the list itself would throw.
                foreach (var id in _showId.ToList())
                {
                    if(!ids.Contains(id))
                    {
                        _showId.Remove(id);
                        ToastNotificationManagerCompat.History.Remove(id.ToString());
                    }
                }
            }

            if (_show30minId.Count != 0)
            {
                foreach (var id in _show30minId.ToList())
                {
                    if (!ids.Contains(id))
                    {
                        _show30minId.Remove(id);
                        ToastNotificationManagerCompat.History.Remove(id.ToString());
                    }
                }
            }

            if (_showNowId.Count != 0)
            {
                foreach (var id in _showNowId.ToList())
                {
                    if (!ids.Contains(id))
                    {
                        _showNowId.Remove(id);
                        ToastNotificationManagerCompat.History.Remove(id.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Builds a reminder toast but does not show it. The title comes first, then either the
        /// fixed overdue line for Expired content or the given text. The warning logo is added for
        /// important or expired content. When a snooze time is wanted, a selection box defaulting
        /// to 5 minutes feeds the snooze button, and a dismiss button is added. Callers show the
        /// returned builder.
        /// </summary>
        private ToastContentBuilder CreateNotification(NotificationContent notificationContent)
        {
            var create = new ToastContentBuilder()
                .AddArgument("action", "viewConversation")
                .AddArgument("conversationId", 9813)
                .AddText(notificationContent.title)
                .SetToastScenario(ToastScenario.Reminder)
                .AddCustomTimeStamp(DateTime.UtcNow);
            
            if (notificationContent.isImportant)
            {
                if (File.Exists(_fullPathAlarm))
                { create.AddAppLogoOverride(new Uri(_fullPathAlarm), ToastGenericAppLogoCrop.Circle); }
            }
            
            if (notificationContent.notificationType == ActivityNotificationState.Expired)
            {
                create.AddText("Просрочено!");
                if (File.Exists(_fullPathAlarm))
                { create.AddAppLogoOverride(new Uri(_fullPathAlarm), ToastGenericAppLogoCrop.Circle); }
            }
            else
                create.AddText(notificationContent.text);

            if (notificationContent.isSetSnoozeTime)
            {
                // The box id and the button's SelectionBoxId are the same string, which links the
                // chosen interval to the snooze button.
                create.AddToastInput(new ToastSelectionBox("snoozeTime")
                {
                    DefaultSelectionBoxItemId = "5",
                    Items =
                { new ToastSelectionBoxItem("5", "5 minutes"),
                    new ToastSelectionBoxItem("10", "10 minutes"),
                    new ToastSelectionBoxItem("15", "15 minutes"),
                    new ToastSelectionBoxItem("60", "1 hour"),
                    new ToastSelectionBoxItem("240", "4 hours") }
                })
                    .AddButton(new ToastButtonSnooze("Отложить")
                    {
                        SelectionBoxId = "snoozeTime"
                    })
                    .AddButton(new ToastButtonDismiss("Отменить"));
            }

            return create;
        }

        /// <summary>
        /// On the first call since construction or Clear, shows one summary toast for the whole
        /// list and records every id, so no general toasts follow for those ids. On later calls
        /// each activity is checked in order: due-now toast, else a thirty-minute warning for New
        /// activities, else a general toast. Each kind fires only for ids not yet in its list, and
        /// continue follows only a toast actually shown.
        /// </summary>
        public void Create(IList<IActivity> list)
        {
            if (_showId.Count == 0)
            {
                CreateUnperformed(list);
                foreach (var activity in list)
                {
                    if (!_showId.Contains(activity.Id))
                        _showId.Add(activity.Id);
                }
            }
            else
            {
                foreach (var activity in list)
                {
                    // Both times are compared in UTC, so DueDate is converted first.
                    DateTime dueDate = activity.DueDate.ToUniversalTime();
                    DateTime utcDate = DateTime.UtcNow;
                    // Whole minutes left, truncated toward zero: due 14:30:40 with now 14:00:10
                    // gives 30.5, stored as 30.
                    int totalTime = (int)(dueDate - utcDate).TotalMinutes;
                    // Due now means the same UTC date, hour and minute with seconds ignored, so
                    // any poll within that minute can fire it.
                    if (dueDate.Date == utcDate.Date)
                    {
                        if (dueDate.TimeOfDay.Hours == utcDate.TimeOfDay.Hours)
                        {
                            if (dueDate.TimeOfDay.Minutes == utcDate.TimeOfDay.Minutes && !_showNowId.Contains(activity.Id))
                            {
                                _showNowId.Add(activity.Id);
                                CreateNotification(new NotificationContent
                                {
                                    title = activity.Title,
                                    notificationType = activity.NotificationType,
                                    text = "Просрочено!",
                                    isSetSnoozeTime = true,
                                    isImportant = true
                                }).Show((ToastNotification toast) =>
                                {
                                    // The tag is the activity id string that Delete later passes
                                    // to History.Remove.
                                    toast.Tag = activity.Id.ToString();
                                });
                                continue;
                            }
                        }
                    }
                    
                    if(activity.NotificationType == ActivityNotificationState.New)
                    {
                        // Because totalTime is an integer, this holds only for exactly 30. A poll
                        // must land in that one-minute window: 30.5 minutes left qualifies, 31.0
                        // does not.
                        if (totalTime >= 30 && totalTime < 31)
                        {
                            if (!_show30minId.Contains(activity.Id))
                            {
                                _show30minId.Add(activity.Id);
                                CreateNotification(new NotificationContent
                                {
                                    title = activity.Title,
                                    notificationType = activity.NotificationType,
                                    text = "До завершения задачи осталось 30мин!",
                                    isSetSnoozeTime = true,
                                    isImportant = true
                                }).Show((ToastNotification toast) =>
                                {
                                    toast.Tag = activity.Id.ToString();
                                });
                                continue;
                            }
                        }
                    }
                    // Ids already recorded by the first-call summary never get a general toast
                    // here.
                    if (!_showId.Contains(activity.Id))
                    {
                        _showId.Add(activity.Id);
                        CreateNotification(new NotificationContent
                        {
                            title = activity.Title,
                            notificationType = activity.NotificationType,
                            text = "Просмотрите задачу",
                            isSetSnoozeTime = true,
                            isImportant = false
                        }).Show((ToastNotification toast) =>
                        {
                            toast.Tag = activity.Id.ToString();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Shows an untagged summary with the total count and the Expired count, e.g. 5 and 2. The
        /// Empty type makes CreateNotification use the generated text. Since the toast has no tag,
        /// Delete never removes it.
        /// </summary>
        public void CreateUnperformed(IList<IActivity> activities)
        {
            var countActivity = activities.Count();
            var countOverdueActivity = activities.Where(i => i.NotificationType == ActivityNotificationState.Expired).Count();
            var create = CreateNotification(new NotificationContent
            {
                title = "У вас есть невыполненные задачи",
                notificationType = ActivityNotificationState.Empty,
                text = GenerateUnperformedMessage(countActivity, countOverdueActivity),
                isSetSnoozeTime = true,
                isImportant = false
            });
            if (File.Exists(_fullPathAlarm))
            { create.AddAppLogoOverride(new Uri(_fullPathAlarm), ToastGenericAppLogoCrop.Circle); }
        

            create.Show();
        }

        /// <summary>
        /// Builds two sentences and picks each word form by its count. For example, count 3 takes
        /// the second form of both words, and an overdue count of 1 takes the first form.
        /// </summary>
        private string GenerateUnperformedMessage(int countActivity, int countOverdueActivity)
        {
            return $"У вас {countActivity} {FormatWord(countActivity, "невыполненная", "невыполненные", "невыполненных")} " +
                $"{FormatWord(countActivity, "задача", "задачи", "задач")}. " +
                $"\r\nИз них {countOverdueActivity} {FormatWord(countOverdueActivity, "просроченная", "просроченные", "просроченных")}!";
        }

        /// <summary>
        /// Values 5 to 19 mod 100 take the third form. Otherwise a last digit of 1 takes the first
        /// form, 2 to 4 the second, and 0 or 5 to 9 the third, with cases[5] covering 5 to 9.
        /// Traces: 21 gives last digit 1, so the first form; 12 falls in 5 to 19, so the third; 24
        /// gives the second; 0 gives the third.
        /// </summary>
        private string FormatWord(int number, string nominativ, string genetiv, string plural)
        {
            var words = new[] { nominativ, genetiv, plural };
            int[] cases = { 2, 0, 1, 1, 1, 2 };
            return words[(number % 100 > 4 && number % 100 < 20) ? 2 : cases[(number % 10 < 5) ? number % 10 : 5]];
        }

        /// <summary>
        /// Settings that callers pass into CreateNotification for one toast.
        /// </summary>
        private class NotificationContent
        {
            public string title { get; set; }
            public string text { get; set; }
            public ActivityNotificationState notificationType { get; set; }
            public bool isSetSnoozeTime { get; set; }
            public bool isImportant { get; set; }
        }
    }
}
