/*
 * Drives a TWAIN scanner and uploads the resulting images. A ScanMessage arriving through Handle
 * becomes the current session and starts acquisition on the first detected source. When the source
 * finishes, AcquireCompleted publishes the session and then a completion message for each image,
 * together with the scanner used. SendScan later uploads a collection of ScanImage objects, either
 * as one PDF or as separate JPEG files, and records each generated file id and name. It then
 * reports that list to the server through NotifyAboutUpload. The constructor registers this
 * instance with the data service as a message handler.
 */
using Informer.Core.Messages;
using Newtonsoft.Json;
using Saraff.Twain;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Informer.Core
{
    public class ScanModel : IWsMessageHandler, IDisposable
    {
        /// <summary>
        /// Schema and parent column pairs that Send picks between by isDirect; both parent columns
        /// share one name.
        /// </summary>
        private const string DocumentFileSchemaName = "DocumentFile";
        private const string TempDocumentFileSchemaName = "TempDocumentFile";
        private const string DocumentFileParentColumnName = "Document";
        private const string TempDocumentFileParentColumnName = "Document";

        private readonly IDataService _dataService;
        private readonly IPublishService _publishService;
        /// <summary>
        /// Set by Handle and read by AcquireCompleted. It stays null until the first ScanMessage,
        /// and while it is null nothing is published.
        /// </summary>
        private ScanMessage _currentScanSession;
        /// <summary>
        /// Source last passed to Scan; it is published with each acquired image.
        /// </summary>
        private ScanDevice _currentScanner;

        private readonly Twain32 _twain = new Twain32();


        public ScanModel(IDataService dataService, IPublishService publishService)
        {
            _dataService = dataService;
            _publishService = publishService;

            dataService.Subscribe(this);

            ConfigureTwain();
        }

        /// <summary>
        /// Hooks the acquisition events before opening the data source manager. Any exception is
        /// swallowed, so construction succeeds even when TWAIN setup fails.
        /// </summary>
        private void ConfigureTwain()
        {
            try
            {
                _twain.AcquireCompleted += AcquireCompleted;
                _twain.AcquireError += AcquireError;
                _twain.ShowUI = true;
                _twain.IsTwain2Enable = true;
                _twain.OpenDSM();
            }
            catch (Exception) { }
        }

        private void AcquireError(object sender, Twain32.AcquireErrorEventArgs e)
        {

        }

        /// <summary>
        /// Runs when an acquisition completes. For each image the TWAIN object holds, it publishes
        /// the session first and then the image with the scanner, so subscribers see a session
        /// message before every image. With no session set, nothing is published.
        /// </summary>
        private void AcquireCompleted(object sender, EventArgs e)
        {
            for (int i = 0; i < _twain.ImageCount; i++)
            {
                var image = _twain.GetImage(i);

                if (_currentScanSession != null)
                {
                    _publishService.Publish(_currentScanSession);
                    _publishService.Publish(new Messages.ScanCompletedMessage(image, _currentScanner));
                }
            }
        }

        /// <summary>
        /// For example, number 2 and extension jpeg give "Scan 2 " followed by the local date and
        /// 12-hour time, then ".jpeg".
        /// </summary>
        private string GenerateFileName(int number, string extension)
        {
            return $"Scan {number} {DateTime.Now.ToString("dd.MM.yyyy hh:mm:ss")}.{extension}";
        }

        /// <summary>
        /// Stores the request as the session even when no device exists. Scanning starts only if a
        /// source is found, always on the first one.
        /// </summary>
        public void Handle(ScanMessage message)
        {
            _currentScanSession = message;
            var devices = GetDevices();
            if (devices.Count > 0)
            {
                ScanDevice device = devices[0];
                Scan(device);
            }
        }

        /// <summary>
        /// Lists sources in TWAIN order, each with the index that Scan later sets as SourceIndex.
        /// Returns an empty list when there are none.
        /// </summary>
        public List<ScanDevice> GetDevices()
        {
            var result = new List<ScanDevice>();

            if (_twain != null && _twain.SourcesCount > 0)
            {
                for (int i = 0; i < _twain.SourcesCount; i++)
                {
                    string name = _twain.GetSourceProductName(i);
                    result.Add(new ScanDevice
                    {
                        Index = i,
                        Name = name
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Closes any open data source before switching SourceIndex, then starts acquisition. The
        /// images arrive later in AcquireCompleted, not here.
        /// </summary>
        public void Scan(ScanDevice selectedDevice)
        {
            _currentScanner = selectedDevice;

            _twain.CloseDataSource();
            _twain.SourceIndex = selectedDevice.Index;
            _twain.Acquire();
        }

        /// <summary>
        /// Closes the data source before disposing the TWAIN object.
        /// </summary>
        public void Dispose()
        {
            _twain.CloseDataSource();
            _twain.Dispose();
        }

        /// <summary>
        /// Uploads one stream under the file's id and name, linked to documentId through the parent
        /// column. mimeType is passed already percent-encoded, e.g. image%2Fjpg for image/jpg,
        /// because it goes straight into the query string. totalFileLength takes the stream's full
        /// Length, so the stream is expected at position 0.
        /// </summary>
        private SendQueryResult<string> Send(Guid documentId, ScanFileInfo file, Stream streamSource, bool isDirect, string mimeType = "image%2Fjpg")
        {
            string schemaName;
            string parentColumnName;
            if (isDirect)
            {
                schemaName = DocumentFileSchemaName;
                parentColumnName = DocumentFileParentColumnName;
            }
            else
            {
                schemaName = TempDocumentFileSchemaName;
                parentColumnName = TempDocumentFileParentColumnName;
            }

            string url = $@"/0/rest/ValmevioFileApiService/Upload?fileapi15196482484998&totalFileLength={streamSource.Length}&fileId={file.Id}&mimeType={mimeType}&columnName=Data&fileName={file.Name}&parentColumnName={parentColumnName}&parentColumnValue={documentId.ToString()}&entitySchemaName={schemaName}";

            return _dataService.SendFile(url, streamSource);
        }

        /// <summary>
        /// Merges every image, each JPEG-encoded, into one PDF and uploads it as a single file
        /// numbered 0. Its entry is added to fileInfo before the upload, so it is listed even when
        /// the upload fails.
        /// </summary>
        private SendQueryResult<string> SendPdfFile(ScanFileInfoClass fileInfo, Guid documentId, ObservableCollection<ScanImage> scanImageList, bool isDirect)
        {
            byte[] pdfFileBytes = Utils.PdfConverter.Convert(scanImageList.Select(ScanUtility.GetImageStream));
            ScanFileInfo scanFileInfo = new ScanFileInfo
            {
                Id = Guid.NewGuid(),
                Name = GenerateFileName(0, "pdf")
            };
            fileInfo.Files.Add(scanFileInfo);

            return Send(documentId, scanFileInfo, new MemoryStream(pdfFileBytes), isDirect, "application%2Fpdf");
        }

        /// <summary>
        /// Uploads each image as its own JPEG, numbered from 0 in list order. Timeout and error
        /// results are remembered and the loop continues. Unauthorized returns at once, leaving
        /// later images unsent while earlier entries stay in fileInfo. Otherwise the result is
        /// Error if any upload failed, else Success, and other codes count as success. An empty
        /// collection returns Success.
        /// </summary>
        private SendQueryResult<string> SendCleanFiles(ScanFileInfoClass fileInfo, Guid documentId, ObservableCollection<ScanImage> scanImageList, bool isDirect)
        {
            int index = 0;

            bool errorExist = false;
            foreach (var image in scanImageList)
            {
                MemoryStream stream = ScanUtility.GetImageStream(image);
                ScanFileInfo scanFileInfo = new ScanFileInfo
                {
                    Id = Guid.NewGuid(),
                    Name = GenerateFileName(index++, "jpeg")
                };
                fileInfo.Files.Add(scanFileInfo);

                var queryResult = Send(documentId, scanFileInfo, stream, isDirect);

                switch (queryResult.Code)
                {
                    case ResponseResultCode.GatewayTimeout:
                    case ResponseResultCode.Error:
                        errorExist = true;
                        break;
                    case ResponseResultCode.Unauthorized:
                        return queryResult;
                }
            }

            if (errorExist)
            {
                return new SendQueryResult<string>
                {
                    Code = ResponseResultCode.Error
                };
            }

            return new SendQueryResult<string>
            {
                Code = ResponseResultCode.Success
            };
        }

        public void NotifyAboutUpload(ScanFileInfoRequest fileInfo)
        {
            // Posts the serialized request, whose Internal field already holds the file list as a
            // JSON string.
            string url = @"/0/rest/ValmevioFileApiService/NotifyAboutUpload";
            _dataService.SendQuery(url, fileInfo.ToJson());
        }

        public void Notify(string message)
        {
            string url = @"/0/rest/ValmevioFileApiService/NotifyAboutMessage";
            // A null message is sent as an empty string.
            _dataService.SendQuery(url, JsonConvert.SerializeObject(new { message = message ?? string.Empty }));
        }


        /// <summary>
        /// Collects file entries into fileInfo while uploading, then notifies the server with that
        /// list whatever the upload result was. The list is serialized and embedded as a string, so
        /// the notification body carries JSON inside JSON. Returns the upload result.
        /// </summary>
        public SendQueryResult<string> SendScan(Guid documentId, ObservableCollection<ScanImage> scanImageList, bool isDirect, bool isConvertToPdf)
        {
            var fileInfo = new ScanFileInfoClass
            {
                DocumentId = documentId
            };

            SendQueryResult<string> result;

            if (isConvertToPdf)
            {
                result = SendPdfFile(fileInfo, documentId, scanImageList, isDirect);
            }
            else
            {
                result = SendCleanFiles(fileInfo, documentId, scanImageList, isDirect);
            }

            NotifyAboutUpload(new ScanFileInfoRequest { Internal = fileInfo.ToJson() });

            return result;
        }
    }
}
