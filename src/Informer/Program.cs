/*
 * Runs Informer as a console program: every published message is printed, services are wired by
 * Join, and Main keeps asking for and saving login settings until DataService reports a successful
 * login. It then reads one command per line, mapping each to a DataService or TrayModel call,
 * until an empty line or end of input. On the way out it disposes the scan model and the data
 * service. Settings are kept through SettingsService with the password encrypted, and they are
 * decrypted only when passed to TryAuth.
 */
using Informer.Core;
using Informer.Core.Messages;
using Newtonsoft.Json;
using System;

namespace Informer
{
    /// <summary>
    /// Запуск Informer: вместо значка в трее и окон сообщения пишутся в консоль
    /// </summary>
    public static class Program
    {
        private static void Main()
        {
            var publishService = new PublishService();
            // The subscription is made before anything else is created, so any message published
            // from then on, including during login, is printed.
            publishService.Subscribe(message => Console.WriteLine(Describe(message)));
            var (dataService, scanModel, trayModel) = Join(publishService);
            var settingsService = new SettingsService();

            var saved = settingsService.GetSettings();
            var settings = new Settings { Uri = saved.Uri, AuthType = saved.AuthType, Login = saved.Login, Password = saved.Password };
            // The outer loop runs until login succeeds. The inner loop keeps asking until the
            // settings are valid and saves each round, with the password already encrypted, before
            // trying.
            while (!dataService.IsAuth)
            {
                while (!settings.Valid)
                {
                    AskSettings(settings);
                    settingsService.SetSettings(settings);
                }
                // The stored password is encrypted, so it is decrypted only for this call.
                dataService.TryAuth(settings.Uri, settings.AuthType, settings.Login, SettingsService.Decrypt(settings.Password), reconnect: true);
                if (!dataService.IsAuth)
                {
                    Console.WriteLine("Не удалось войти.");
                    // Only the server address is kept after a failure, so whatever Valid then
                    // requires is asked again, login included.
                    settings = new Settings { Uri = settings.Uri };
                }
            }

            Console.WriteLine("Informer запущен. Для выхода нажмите Enter.");
            string line;
            // Reading stops at an empty line or at end of input, where ReadLine returns null.
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                // Words are split on single spaces, so extra spaces produce empty words: "inwork
                // X" with two spaces gives three words, fails the length check and falls to the
                // help text.
                var words = line.Split(' ');
                switch (words[0])
                {
                    case "again":
                        dataService.ShowNotificationsAgain();
                        break;
                    case "postpone":
                        dataService.PostponeNotifications(dataService.PostponeNotificationsMinutes);
                        break;
                    // When a when guard fails, control goes to the default case, so "inwork"
                    // without exactly one valid Guid prints the command list.
                    case "inwork" when words.Length == 2 && Guid.TryParse(words[1], out var activityId):
                        dataService.InWork(activityId);
                        break;
                    case "log" when words.Length == 3 && (words[2] == "on" || words[2] == "off"):
                        // words[1] is the log path, so a path containing spaces cannot be given:
                        // "log C:\my logs on" yields four words and gets the help text.
                        Console.WriteLine(dataService.SetSettingsLog(words[1], words[2] == "on", out var error) ? "Настройки лога приняты." : error);
                        break;
                    case "logoff":
                        trayModel.LogOff();
                        break;
                    default:
                        Console.WriteLine("Команды: again, postpone, inwork ID, log ПУТЬ on|off, logoff; пустая строка — выход.");
                        break;
                }
            }
            // The scan model is disposed before the data service it was built on.
            scanModel.Dispose();
            dataService.Dispose();
        }

        /// <summary>
        /// Создать сервисы Informer.Core, соединённые так, как просят их конструкторы
        /// </summary>
        public static (DataService, ScanModel, TrayModel) Join(IPublishService publishService)
        {
            // One BpmClient and one WebSocketChannel are created here and shared by every service
            // that takes them, DataService included.
            var bpmClient = new BpmClient();
            var webSocketChannel = new WebSocketChannel();
            var dataService = new DataService(
                publishService,
                new SignFileService(bpmClient),
                new EditFileService(webSocketChannel, bpmClient),
                bpmClient,
                new CompareVersionsService(webSocketChannel, bpmClient),
                webSocketChannel);
            return (dataService, new ScanModel(dataService, publishService), new TrayModel(publishService, dataService));
        }

        /// <summary>
        /// Спросить в консоли недостающие настройки входа
        /// </summary>
        private static void AskSettings(Settings settings)
        {
            if (string.IsNullOrEmpty(settings.Uri))
            {
                settings.Uri = Ask("Адрес сервера BPMSoft: ");
            }
            // Any answer other than Ntlm in any letter case, an empty answer included, selects
            // Form.
            settings.AuthType = Ask("Вход (Form или Ntlm) [Form]: ").Equals("Ntlm", StringComparison.OrdinalIgnoreCase) ? AuthType.Ntlm : AuthType.Form;
            if (settings.AuthType == AuthType.Form)
            {
                // A login already present is kept. The password is asked every time Form is chosen
                // and is stored encrypted; with Ntlm, neither login nor password is asked.
                settings.Login = string.IsNullOrEmpty(settings.Login) ? Ask("Логин: ") : settings.Login;
                settings.Password = SettingsService.Encrypt(Ask("Пароль: "));
            }
        }

        private static string Ask(string prompt)
        {
            Console.Write(prompt);
            var answer = Console.ReadLine();
            // End of input while asking ends the process with exit code 1, since the login
            // settings could never be completed.
            if (answer == null)
            {
                Environment.Exit(1);
            }
            return answer;
        }

        private static string Describe(object message)
        {
            // A scan message is summarised by image size and scanner name instead of being
            // serialised whole like every other message.
            if (message is ScanCompletedMessage scan)
            {
                return $"{nameof(ScanCompletedMessage)} {scan.Image.Width}x{scan.Image.Height} {scan.CurrentScanner.Name}";
            }
            return message.GetType().Name + " " + JsonConvert.SerializeObject(message);
        }
    }
}
