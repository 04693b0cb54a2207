/*
 * Starts and drives the server process that the sign-in tests talk to, and wraps the client side
 * the way the main program joins it. StandInServer launches the server with dotnet on a free
 * loopback port and its own temp data folder, then waits until it accepts TCP connections. It lets
 * tests edit its JSON data and read its journal, and on dispose it kills the process and deletes
 * the folder. Agent records the messages its publish service delivers, and Wait polls a condition
 * until a deadline.
 */
using Informer.Core.Messages;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Informer.Core.Tests
{
    /// <summary>
    /// The BPMSoft stand-in on a free loopback port with a data folder of its own.
    /// </summary>
    internal sealed class StandInServer : IDisposable
    {
        public const string Login = "Supervisor";
        public static readonly Guid ContactId = Guid.Parse("410006e1-ca4e-4502-a9ec-e54d922d2c00");
        private readonly bool _core;
        private readonly int _port;
        private Process _process;

        public StandInServer(bool core = false)
        {
            _core = core;
            _port = FreePort();
            DataDir = Path.Combine(Path.GetTempPath(), "bpm-" + Guid.NewGuid().ToString("N"));
            Start();
        }

        public string Uri => "http://127.0.0.1:" + _port;

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so the
            // server process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string DataDir { get; }

        public void Start()
        {
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            // From the test output folder, five parents up reach the repository root. For example,
            // <target>, Debug, bin, Informer.Core.Tests and tests lead to it. bin.Parent.Name is
            // the build configuration, so the server DLL is taken from the same configuration.
            var root = bin.Parent.Parent.Parent.Parent.Parent.FullName;
            var server = Path.Combine(root, "stubs", "BpmServer", "bin", bin.Parent.Name, "net10.0", "BpmServer.dll");
            var arguments = $"\"{server}\" --urls {Uri} --data \"{DataDir}\"" + (_core ? " --core" : "");
            // Output is redirected and read asynchronously so the process's writes are drained and
            // it cannot stall on a full pipe.
            _process = Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            _process.BeginOutputReadLine();
            // Start returns only once a TCP connect to the port succeeds, and it fails the test
            // after 30 seconds.
            Wait.For(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", _port))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        public void Stop()
        {
            _process.Kill();
            // Waiting for exit makes sure the port is released before Start binds it again.
            _process.WaitForExit();
        }

        public void Edit(Action<JObject> edit)
        {
            var path = Path.Combine(DataDir, "bpm.json");
            // Loads the whole bpm.json, lets the caller change it in place and writes it back
            // indented.
            var db = JObject.Parse(File.ReadAllText(path));
            edit(db);
            File.WriteAllText(path, db.ToString());
        }

        /// <summary>
        /// The journal's entries of a kind, once there are at least so many.
        /// </summary>
        public List<JObject> Journal(string kind, int count = 1)
        {
            var path = Path.Combine(DataDir, "journal.jsonl");
            var entries = new List<JObject>();
            // Each poll re-reads journal.jsonl and keeps the entries of the given kind. While the
            // file is missing, the last list (empty at first) is kept, so the wait goes on.
            Wait.For(() => (entries = File.Exists(path) ? File.ReadAllLines(path).Select(JObject.Parse).Where(e => (string)e["kind"] == kind).ToList() : entries).Count >= count);
            return entries;
        }

        /// <summary>
        /// What a BPMSoft page asks of Informer: a message sent to the user's sockets.
        /// </summary>
        public void SendToInformer(string sender, object body)
        {
            var client = new WebClient();
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            client.UploadString(Uri + "/ServiceModel/AuthService.svc/Login", "{\"UserName\":\"Supervisor\",\"UserPassword\":\"Supervisor\"}");
            // Only the first name=value pair of Set-Cookie is sent back, without its attributes.
            client.Headers[HttpRequestHeader.Cookie] = client.ResponseHeaders[HttpResponseHeader.SetCookie].Split(';')[0];
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            var message = new Message { Id = Guid.NewGuid().ToString(), Header = new MessageHeader { Sender = sender }, Body = Newtonsoft.Json.JsonConvert.SerializeObject(body) };
            // The body is serialized to a JSON string inside the message, and the reply must
            // report one delivery.
            Assert.Contains("\"sent\":1", client.UploadString(Uri + "/0/rest/MsgChannel/Send", Newtonsoft.Json.JsonConvert.SerializeObject(message)));
        }

        public void Dispose()
        {
            Stop();
            // Deletes the data folder recursively once the process has exited.
            Directory.Delete(DataDir, true);
        }
    }

    /// <summary>
    /// Informer.Core joined as Informer.exe joins it, with the messages it publishes.
    /// </summary>
    internal sealed class Agent : IDisposable
    {
        /// <summary>
        /// Filled from the publish service's callback, which may run on other threads, so every
        /// access takes the lock.
        /// </summary>
        private readonly List<object> _messages = new List<object>();

        public Agent()
        {
            var publishService = new PublishService();
            // Subscribing before Program.Join also captures the messages published while joining.
            publishService.Subscribe(message =>
            {
                lock (_messages)
                {
                    _messages.Add(message);
                }
            });
            (DataService, ScanModel, TrayModel) = Program.Join(publishService);
        }

        public DataService DataService { get; }

        public ScanModel ScanModel { get; }

        public TrayModel TrayModel { get; }

        public List<T> Messages<T>()
        {
            lock (_messages)
            {
                // Returns a copy, so callers can enumerate it while new messages arrive.
                return _messages.OfType<T>().ToList();
            }
        }

        public void SignIn(StandInServer server, string password = "Supervisor")
        {
            DataService.TryAuth(server.Uri, AuthType.Form, StandInServer.Login, password);
            if (DataService.IsAuth)
            {
                // Only after a successful sign-in does it wait until the latest connection state
                // reports connected.
                Wait.For(() => Messages<WebSocketConnectionStateMessage>().LastOrDefault()?.Connected == true);
            }
        }

        public void Dispose()
        {
            ScanModel.Dispose();
            DataService.Dispose();
        }
    }

    internal static class Wait
    {
        public static void For(Func<bool> condition, int seconds = 30)
        {
            // Checks the condition first and then every 100 ms. Once the deadline passes, the
            // assertion fails with "timed out".
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
