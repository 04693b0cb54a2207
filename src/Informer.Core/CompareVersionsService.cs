/*
 * Shows the differences between two versions of a file in Word. CompareVersions checks that Word
 * is registered and downloads both versions into the temp folder under unique names. It orders
 * them by version number, opens both, asks Word to compare the older with the newer, and then
 * makes Word visible. Every outcome, success or failure, is reported to the browser as a numeric
 * status. The isNetFramework flag passed to that call decides whether the report goes as a Message
 * over the WebSocket channel or as a Msg through BpmClient.
 */
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json;
using System;
using System.IO;

namespace Informer.Core
{
    /// <summary>
    /// Сравнение двух версий файла в Word
    /// </summary>
    public class CompareVersionsService
    {
        private readonly BpmClient _bpmClient;
        private readonly WebSocketChannel _webSocketChannel;
        /// <summary>
        /// Set at the start of each CompareVersions call and read by SendMessageToBrowser to choose
        /// the channel for that call's status replies.
        /// </summary>
        private bool _isNetFramework;
        private const string InformerCompareVersionsMessageHeader = "Informer_CompareVersions";

        public CompareVersionsService(WebSocketChannel webSocketChannel, BpmClient bpmClient)
        {
            _bpmClient = bpmClient;
            _webSocketChannel = webSocketChannel;
        }

        /// <summary>
        /// Скачать обе версии во временную папку и показать в Word сравнение более старой с более новой
        /// </summary>
        public void CompareVersions(FileVersion version1, FileVersion version2, bool isNetFramework)
        {
            _isNetFramework = isNetFramework;
            // Word is looked up through its COM ProgID; a null type means it is not registered on
            // this machine, so the browser is told and nothing is downloaded.
            if (Type.GetTypeFromProgID("Word.Application") == null)
            {
                SendMessageToBrowser(FileActionsStatus.WordNotInstalled);
                return;
            }

            try
            {
                // The second version counts as older only when both numbers parse and the second
                // is smaller: numbers "3" and "2" put version2 first, while "2" and "3", equal
                // numbers, or any non-numeric number keep version1 as the older.
                var isSecondOlder = int.TryParse(version1.Number, out var number1) && int.TryParse(version2.Number, out var number2) && number2 < number1;
                object olderPath = DownloadFile(isSecondOlder ? version2 : version1);
                object newerPath = DownloadFile(isSecondOlder ? version1 : version2);
                object missing = Type.Missing;

                var wordApplication = new ApplicationClass();
                var documents = wordApplication.Documents;
                var older = documents.Open(ref olderPath, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                    ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
                var newer = documents.Open(ref newerPath, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                    ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
                // The older document is passed as the original and the newer as the revised one,
                // so Word marks the changes as going from old to new.
                wordApplication.CompareDocuments(older, newer);
                wordApplication.Visible = true;
                SendMessageToBrowser(FileActionsStatus.SuccessRunning);
            }
            catch (IOException)
            {
                // Any IOException raised while downloading or opening is reported as
                // ErrorAlreadyOpen.
                SendMessageToBrowser(FileActionsStatus.ErrorAlreadyOpen);
            }
            catch (Exception)
            {
                // Every other exception, COM errors included, is reported as a plain Error.
                SendMessageToBrowser(FileActionsStatus.Error);
            }
        }

        private string DownloadFile(FileVersion version)
        {
            // The fresh Guid makes each download a distinct file, so two versions with the same
            // number, or repeated comparisons, never write to the same temp path.
            var name = $"Version {version.Number} {Guid.NewGuid():N}.docx";
            _bpmClient.DownloadFile(version.Url, name, Path.GetTempPath());
            // The returned path is the temp folder joined with the same name handed to the client.
            return Path.Combine(Path.GetTempPath(), name);
        }

        private void SendMessageToBrowser(FileActionsStatus status)
        {
            // The status is written as its enum's integer value, not its name, inside a one-field
            // JSON object.
            var body = $"{{ \"Status\": {(int) status} }}";
            // In .NET Framework mode the body is wrapped in a Message with a new Id and the
            // Informer_CompareVersions sender; otherwise a Msg with lowercase body and header
            // fields goes through BpmClient.
            if (_isNetFramework)
            {
                _webSocketChannel.SendMessage(JsonConvert.SerializeObject(new Message
                {
                    Id = Guid.NewGuid().ToString(),
                    Header = new MessageHeader { Sender = InformerCompareVersionsMessageHeader },
                    Body = body
                }));
            }
            else
            {
                _bpmClient.SendWebSocketMessage(JsonConvert.SerializeObject(new Msg { body = body, header = InformerCompareVersionsMessageHeader }));
            }
        }
    }
}
