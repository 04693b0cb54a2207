/*
 * Tests the rules behind notifications and settings: the text of the unperformed-tasks toast, read
 * from console output, toast creation with the root folder as working directory, and when settings
 * count as valid. Capture swaps the process-wide console writer for the length of one action. The
 * assembly attribute turns off parallel test runs because that writer and the current directory
 * are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Informer.Core.Tests
{
    public class RulesTests
    {
        [Theory]
        [InlineData(1, 1, "У вас 1 невыполненная задача. Из них 1 просроченная!")]
        [InlineData(2, 0, "У вас 2 невыполненные задачи. Из них 0 просроченных!")]
        [InlineData(5, 2, "У вас 5 невыполненных задач. Из них 2 просроченные!")]
        [InlineData(11, 11, "У вас 11 невыполненных задач. Из них 11 просроченных!")]
        public void UnperformedToastCountsTasksInTheirWordForms(int count, int overdue, string text)
        {
            // Makes count activities whose first overdue ones are Expired and the rest New. For
            // (5, 2) that gives two expired and three new tasks, which the toast reports as 5 and
            // 2.
            var activities = Enumerable.Range(0, count).Select(i => (IActivity)new Activity
            {
                Id = Guid.NewGuid(),
                NotificationType = i < overdue ? ActivityNotificationState.Expired : ActivityNotificationState.New
            }).ToList();

            var output = Capture.Console(() => new NotificationService().CreateUnperformed(activities));

            // The console line carries the toast's title and its text joined by " | ", so one
            // assertion checks both.
            Assert.Contains("У вас есть невыполненные задачи | " + text, output);
        }

        [Fact]
        public void ToastsWorkWhenInformerStartsInTheRootFolder()
        {
            var folder = Directory.GetCurrentDirectory();
            // Toast creation is checked with the working directory at the root. The finally block
            // restores the folder so later tests run where they began.
            Directory.SetCurrentDirectory(Path.GetPathRoot(folder));
            try
            {
                var output = Capture.Console(() => new NotificationService().CreateUnperformed(new List<IActivity>()));

                Assert.Contains("У вас 0 невыполненных задач", output);
            }
            finally
            {
                Directory.SetCurrentDirectory(folder);
            }
        }

        [Theory]
        [InlineData(AuthType.Form, "http://bpm", "user", "secret", true)]
        [InlineData(AuthType.Form, "http://bpm", "user", "", false)]
        [InlineData(AuthType.Form, "", "user", "secret", false)]
        [InlineData(AuthType.Ntlm, "http://bpm", "", "", true)]
        [InlineData(AuthType.Ntlm, "", "", "", false)]
        public void SettingsAreValidForFormWithLoginAndPasswordAndForWindowsWithServer(AuthType authType, string uri, string login, string password, bool valid)
        {
            // The rows show that Form needs an address, a login and a password, while Ntlm needs
            // only the address. An empty string counts as missing.
            var settings = new Settings { AuthType = authType, Uri = uri, Login = login, Password = password };

            Assert.Equal(valid, settings.Valid);
        }
    }

    internal static class Capture
    {
        public static string Console(Action action)
        {
            var original = System.Console.Out;
            var output = new StringWriter();
            // Output is collected only while the action runs. The finally block puts the previous
            // writer back even when the action throws, so a failing test cannot leave the console
            // redirected.
            System.Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(original);
            }
            return output.ToString();
        }
    }
}
