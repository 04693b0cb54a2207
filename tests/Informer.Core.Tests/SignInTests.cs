/*
 * Sign-in and data tests against a local server process. Most tests pair a StandInServer with an
 * Agent, both disposed by using blocks, sign in with form or Ntlm authentication and check what
 * DataService learned. One test instead answers with an HttpListener whose hub refuses
 * negotiation, to see sign-in fail. Server state is changed through its data file and observed
 * through its journal.
 */
using Informer.Core.Messages;
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Informer.Core.Tests
{
    public class SignInTests
    {
        [Fact]
        public void FormSignInTakesContactChannelAndSettingsFromTheServer()
        {
            using (var server = new StandInServer())
            using (var agent = new Agent())
            {
                // Marks the first stored user as admin in the server's data before signing in, so
                // IsAdmin can be checked as true.
                server.Edit(db => db["Users"][0]["IsAdmin"] = true);

                agent.SignIn(server);

                Assert.True(agent.DataService.IsAuth);
                Assert.True(agent.DataService.IsAdmin);
                Assert.Equal(StandInServer.ContactId, agent.DataService.UserSettings.CurrentContact.Id);
                Assert.Equal("Иванов Иван", ((IContact)agent.DataService.UserSettings.CurrentContact).Name);
                Assert.Equal(server.Uri.Replace("http", "ws") + "/0/Nui/ViewModule.aspx.ashx", agent.DataService.UserSettings.WebSocketServiceUrl);
                Assert.Equal(1, agent.DataService.TimerValueHour);
                Assert.True(agent.DataService.IsCanLogOut);
                Assert.True(agent.DataService.IsNetFramework);
            }
        }

        [Fact]
        public void WrongPasswordDoesNotSignIn()
        {
            using (var server = new StandInServer())
            using (var agent = new Agent())
            {
                agent.SignIn(server, "wrong");

                Assert.False(agent.DataService.IsAuth);
                // A refused password leaves no user settings loaded, and Agent.SignIn then skips
                // waiting for a socket connection.
                Assert.Null(agent.DataService.UserSettings);
            }
        }

        [Fact]
        public void WindowsSignInSignsInTheServersUser()
        {
            using (var server = new StandInServer())
            using (var agent = new Agent())
            {
                // Only the address and Ntlm are passed, with no login or password, yet the
                // server's user is expected to be signed in.
                agent.DataService.TryAuth(server.Uri, AuthType.Ntlm);

                Assert.True(agent.DataService.IsAuth);
                Assert.Equal(StandInServer.ContactId, agent.DataService.UserSettings.CurrentContact.Id);
            }
        }

        [Fact]
        public void CoreServerSwitchesModeAndConnectsThroughTheHub()
        {
            using (var server = new StandInServer(core: true))
            using (var agent = new Agent())
            {
                agent.SignIn(server);

                Assert.False(agent.DataService.IsNetFramework);
                Assert.Equal(server.Uri + "/msgHub", agent.DataService.UserSettings.WebSocketServiceUrl);
                Assert.Equal(1, agent.DataService.TimerValueHour);
                // The first "socket" entry in the server's journal carries the login that the hub
                // connection used.
                Assert.Equal(StandInServer.Login, (string)server.Journal("socket")[0]["data"]["login"]);
            }
        }

        [Fact]
        public void CoreServerWhoseHubRefusesToNegotiateEndsTheSignInWithAnError()
        {
            // Takes a free port and serves it with an HttpListener on a thread pool thread instead
            // of a server process.
            var uri = "http://127.0.0.1:" + StandInServer.FreePort();
            using (var server = new HttpListener())
            using (var agent = new Agent())
            {
                server.Prefixes.Add(uri + "/");
                server.Start();
                ThreadPool.QueueUserWorkItem(_ => AnswerWithoutHub(server, uri));

                // TryAuth runs on a task so that its failure is bounded in time. Wait throws an
                // AggregateException wrapping the sign-in error, while a hang past 30 seconds
                // makes Wait return false and the assertion fail.
                var signIn = Task.Run(() => agent.DataService.TryAuth(uri, AuthType.Form, StandInServer.Login, "Supervisor"));

                Assert.Throws<AggregateException>(() => signIn.Wait(TimeSpan.FromSeconds(30)));
            }
        }

        /// <summary>
        /// A .NET Core BPMSoft that signs in, gives its page and Informer's settings, and answers 404 to everything else, its hub's negotiate too.
        /// </summary>
        private static void AnswerWithoutHub(HttpListener server, string uri)
        {
            // GetContext blocks until a request comes. Once the test disposes the listener it
            // throws, and the filter swallows that only because the listener has stopped.
            try
            {
                while (true)
                {
                    var context = server.GetContext();
                    var path = context.Request.Url.AbsolutePath;
                    // Picks a body by path: login succeeds with Code 0, the Shell page gives the
                    // contact id and a service URL ending in /msgHub, and settings give a new Id.
                    // Any other path, the hub's negotiate included, gets an empty body and so a
                    // 404.
                    var text = path.EndsWith("/Login") ? "{\"Code\":0}"
                        : path == "/Shell/" ? $"var sysValues = {{\"CURRENT_USER_CONTACT\":{{\"value\":\"{StandInServer.ContactId}\",\"displayValue\":\"\"}}}};\nBPMSoft.serviceUrl = \"{uri}/msgHub\";"
                        : path.EndsWith("/GetSettingsByUser") ? $"{{\"GetSettingsByUserResult\":{{\"Id\":\"{Guid.NewGuid()}\"}}}}"
                        : "";
                    context.Response.StatusCode = text.Length == 0 ? 404 : 200;
                    var bytes = Encoding.UTF8.GetBytes(text);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) when (!server.IsListening)
            {
                // the test is over
            }
        }

        [Fact]
        public void GetActivitiesReturnsTheUsersOpenTasksWithTheirDates()
        {
            using (var server = new StandInServer())
            using (var agent = new Agent())
            {
                agent.SignIn(server);

                // Sorting by Id fixes the order, so indexes 0 and 2 pick the same tasks whatever
                // order the server returns them in.
                var activities = agent.DataService.GetActivities().OrderBy(a => a.Id).ToList();

                // Substring(34) keeps the last two characters of the 36-character Guid text, which
                // tell the three tasks apart.
                Assert.Equal(new[] { "01", "02", "03" }, activities.Select(a => a.Id.ToString().Substring(34)));
                Assert.Equal(new DateTime(2026, 1, 14, 18, 0, 0), activities[0].DueDate);
                Assert.Equal(new DateTime(2026, 1, 12, 9, 0, 0), activities[0].StartDate);
                Assert.Equal(Constants.ActivityStatus.InWork, activities[2].Status);
            }
        }

        [Fact]
        public void UnauthorizedAnswerSignsInAgain()
        {
            using (var server = new StandInServer())
            using (var agent = new Agent())
            {
                agent.SignIn(server);
                // Restarts the process on the same port and data folder. The next GetActivities is
                // expected to be refused, to sign in again and to retry. The journal file survives
                // the restart, so it ends with two signin entries.
                server.Stop();
                server.Start();

                var activities = agent.DataService.GetActivities();

                Assert.Equal(3, activities.Count);
                Assert.True(agent.DataService.IsAuth);
                Assert.Equal(2, server.Journal("signin", 2).Count);
            }
        }
    }
}
