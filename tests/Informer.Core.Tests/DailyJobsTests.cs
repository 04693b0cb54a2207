/*
 * Drives DataService and TrayModel directly and checks what they print; each toast appears as a
 * line "Toast [id] title | text". Between calls, server.Edit changes the server's activities or
 * user settings so tasks become new, overdue, nearly due or completed, or logging off becomes
 * allowed. Every test signs in first.
 */
using Informer.Core.Messages;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Informer.Core.Tests
{
    /// <summary>
    /// The jobs on DataService's timers and the calls that the tray and its windows make.
    /// </summary>
    public class DailyJobsTests
    {
        /// <summary>
        /// Two characters short of a Guid: Task appends a two-digit number, so "08" gives an id
        /// ending in 000000000008.
        /// </summary>
        private const string TaskId = "0a6a1c1e-5b6b-4f6e-9a10-0000000000";

        /// <summary>
        /// Builds one activity record as the server stores it: a not-started task owned by
        /// StandInServer.ContactId, with DueDate in the sortable "s" format.
        /// </summary>
        private static JObject Task(string id, string title, DateTime dueDate)
        {
            return JObject.FromObject(new
            {
                Id = TaskId + id,
                Title = title,
                StartDate = "2026-01-12T09:00:00",
                DueDate = dueDate.ToString("s"),
                Owner = StandInServer.ContactId.ToString(),
                Type = Constants.ActivityType.Task.ToString(),
                Status = Constants.ActivityStatus.NotStarted.ToString()
            });
        }

        /// <summary>
        /// The first round shows only a summary of the seeded data: 3 unfinished, 1 overdue. Three
        /// tasks are then added: one new, one overdue and one due in about half an hour. The third
        /// seeded task is completed. The unperformed summary then counts 3 − 1 + 3 = 5 unfinished
        /// and 1 + 1 = 2 overdue.
        /// </summary>
        [Fact]
        public void ToastRoundsShowTheSummaryFirstThenNewOverdueDueInHalfAnHourAndRemovedTasks()
        {
            using (var server = new StandInServer())
            using (var agent = new Agent())
            {
                agent.SignIn(server);
                var first = Capture.Console(() => agent.DataService.ShowNotifications(null));
                server.Edit(db =>
                {
                    ((JArray)db["Activities"]).Add(Task("08", "Новая задача", new DateTime(2099, 1, 1)));
                    ((JArray)db["Activities"]).Add(Task("09", "Просроченная задача", new DateTime(2026, 1, 1)));
                    ((JArray)db["Activities"]).Add(Task("10", "Задача через полчаса", DateTime.Now.AddSeconds(1830)));
                    // Index 2 is still the third seeded activity, because the Adds append; its
                    // removal toast carries id 03.
                    db["Activities"][2]["Status"] = Constants.ActivityStatus.Completed.ToString();
                });

                var second = Capture.Console(() => agent.DataService.ShowNotifications(null));
                var unperformed = Capture.Console(() => agent.DataService.ShowNotificationUnperformed(null));

                Assert.Equal("Toast [] У вас есть невыполненные задачи | У вас 3 невыполненные задачи. Из них 1 просроченная!", first.Trim());
                Assert.Contains($"Toast [{TaskId}08] Новая задача | Просмотрите задачу", second);
                Assert.Contains($"Toast [{TaskId}09] Просроченная задача | Просрочено!", second);
                // 1830 s is 30.5 minutes, so the toast still reads 30 minutes after the test's own
                // few seconds pass.
                Assert.Contains($"Toast [{TaskId}10] Задача через полчаса | До завершения задачи осталось 30мин!", second);
                Assert.Contains($"Toast [{TaskId}03] removed", second);
                // Exactly four lines: the round repeats neither the summary nor toasts for
                // unchanged tasks.
                Assert.Equal(4, second.Trim().Split('\n').Length);
                Assert.Contains("У вас 5 невыполненных задач. Из них 2 просроченные!", unperformed);
            }
        }

        /// <summary>
        /// The first round uses up the summary; then a new task is added and notifications are
        /// postponed. The next round prints nothing, and ShowNotificationsAgain then shows the
        /// held-back toast.
        /// </summary>
        [Fact]
        public void PostponedToastsWaitUntilShownAgain()
        {
            using (var server = new StandInServer())
            using (var agent = new Agent())
            {
                agent.SignIn(server);
                agent.DataService.ShowNotifications(null);
                server.Edit(db => ((JArray)db["Activities"]).Add(Task("08", "Новая задача", new DateTime(2099, 1, 1))));

                agent.DataService.PostponeNotifications(15);
                var postponed = Capture.Console(() => agent.DataService.ShowNotifications(null));
                var again = Capture.Console(() => agent.DataService.ShowNotificationsAgain());

                Assert.Empty(postponed);
                Assert.Contains($"Toast [{TaskId}08] Новая задача | Просмотрите задачу", again);
            }
        }

        [Fact]
        public void InWorkSetsTheTaskInWorkOnTheServerAndItIsNoLongerNew()
        {
            using (var server = new StandInServer())
            using (var agent = new Agent())
            {
                agent.SignIn(server);
                var id = Guid.Parse(TaskId + "02");

                agent.DataService.InWork(id);

                // The assertion runs inside Edit on the server's data; index 1 is the seeded task
                // with id 02.
                server.Edit(db => Assert.Equal(Constants.ActivityStatus.InWork, (Guid)db["Activities"][1]["Status"]));
                var task = agent.Messages<ActivityUpdateMessage>().Last().Activities.Single(a => a.Id == id);
                Assert.Equal(Constants.ActivityStatus.InWork, task.Status);
                Assert.NotEqual(ActivityNotificationState.New, task.NotificationType);
            }
        }

        /// <summary>
        /// An empty path is refused with a message and leaves logging off. A real folder is
        /// accepted with an empty error, and a reconnect then writes sockets.log there, containing
        /// wsServiceUri.
        /// </summary>
        [Fact]
        public void SetSettingsLogKeepsAcceptedValuesAndTellsTheServersRefusal()
        {
            var logPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            using (var server = new StandInServer())
            using (var agent = new Agent())
            {
                agent.SignIn(server);

                Assert.False(agent.DataService.SetSettingsLog("", true, out var error));
                Assert.Equal("Не указан путь к файлу лога", error);
                Assert.False(agent.DataService.IsLogEnabled);

                Assert.True(agent.DataService.SetSettingsLog(logPath, true, out error));
                Assert.Empty(error);
                Assert.Equal(logPath, agent.DataService.LogPath);
                agent.DataService.Reconnect();
                Assert.Contains("wsServiceUri", File.ReadAllText(Path.Combine(logPath, "sockets.log")));
            }
            Directory.Delete(logPath, true);
        }

        /// <summary>
        /// IsCanLogOut in the user's InformerSettings decides logging off. While it is false,
        /// LogOff only prints a refusal and the session stays. Once it is true and the channel has
        /// reconnected, LogOff signs out and sends one NeedAuthMessage. It also clears toasts,
        /// deletes the saved settings file and closes the socket.
        /// </summary>
        [Fact]
        public void LogOffIsRefusedUnlessAllowedAndThenSignsOutAndDeletesTheSavedSettings()
        {
            using (var server = new StandInServer())
            using (var agent = new Agent())
            {
                server.Edit(db => db["Users"][0]["InformerSettings"]["IsCanLogOut"] = false);
                agent.SignIn(server);

                Assert.Contains("Вы не можете выйти!", Capture.Console(agent.TrayModel.LogOff));
                Assert.True(agent.DataService.IsAuth);

                server.Edit(db => db["Users"][0]["InformerSettings"]["IsCanLogOut"] = true);
                agent.DataService.Reconnect();
                Wait.For(() => agent.Messages<WebSocketConnectionStateMessage>().Last().Connected);
                // Saves settings first, so there is a file for LogOff to delete.
                new SettingsService().SetSettings(new Settings { Uri = server.Uri, AuthType = AuthType.Ntlm });
                var output = Capture.Console(agent.TrayModel.LogOff);

                Assert.False(agent.DataService.IsAuth);
                Assert.Single(agent.Messages<NeedAuthMessage>());
                Assert.Contains("Toasts cleared", output);
                Assert.False(File.Exists(SettingsService.UserConfigPath));
                Assert.Equal("closed", (string)server.Journal("socket", 4).Last()["data"]["state"]);
            }
        }
    }
}
