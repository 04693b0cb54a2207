/*
 * Keeps a desktop client's session with the server. It logs in, reads the user's settings, listens
 * on a web socket channel, polls task activities on timers and turns them into notifications, and
 * routes incoming socket messages to file handlers. TryAuth drives Auth, which reads UserSettings
 * before SetMode, the role checks and SetInformerSettings, and starts the listener only if
 * UserSettings is still set afterwards. Calls that get Unauthorized go through Reconnect, which
 * re-runs TryAuth with the stored credentials. Timer callbacks on thread-pool threads read shared
 * state such as IsAuth, UserSettings, IsNetFramework and the postpone deadline.
 */
using BPMSoft.Nui.ServiceModel.DataContract;
using Informer.Core.Dto;
using Informer.Core.Messages;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using DataContractEntitySchemaQueryExpressionType = BPMSoft.Core.Entities.EntitySchemaQueryExpressionType;
using FilterComparisonType = BPMSoft.Core.Entities.FilterComparisonType;


namespace Informer.Core
{
    public class DataService : IDataService, IDisposable
    {
        private readonly IPublishService _publishService;
        /// <summary>
        /// Base server address from the last Auth call. Reconnect reuses it, and LogOff clears it
        /// to an empty string.
        /// </summary>
        private string _bpmUri;
        private readonly BpmClient _bpmClient;
        /// <summary>
        /// Optional receiver for scan messages, set by Subscribe. ScanFile does nothing while it is
        /// null.
        /// </summary>
        private IWsMessageHandler _wsMessageHandler;
        private WebSocketChannel _webSocketChannel;
        private readonly EditFileService _editFileService;
        private readonly SignFileService _signFileService;
        private CompareVersionsService _compareVersionsService;
        private NotificationService _notification;
        /// <summary>
        /// Credentials and auth type saved by TryAuth so that Reconnect can log in again without
        /// asking the user.
        /// </summary>
        private string _login;
        private string _password;
        private AuthType _authType;

        public bool IsAdmin {get; private set;}
        public bool IsAuth { get; private set; }
        public BpmUserSettings UserSettings { get; private set; }
        public int PostponeNotificationsMinutes { get; private set; }
        public int TimerValueHour { get; private set; }
        public bool IsCanLogOut { get; private set; }
        public bool IsCanMoveWindow { get; private set; }
        public string LogPath { get; private set; }
        public bool IsLogEnabled { get; private set; }
        /// <summary>
        /// Starts true and is switched to false by GetUserSettings when the first init page cannot
        /// be parsed. It then selects the page variant, the client mode and how file services reach
        /// the browser.
        /// </summary>
        public bool IsNetFramework { get; private set; } = true;
        private Timer _timer;
        private Timer _timerUnperformed;
        /// <summary>
        /// UTC time until which both timer callbacks skip their work. The default value lets them
        /// run at once.
        /// </summary>
        private DateTime _notNotifyUntil;

        public DataService(
            IPublishService publishService,
            SignFileService signFileService, 
            EditFileService editFileService, 
            BpmClient bpmClient, 
            CompareVersionsService compareVersionsService, 
            WebSocketChannel webSocketChannel
        )
        {
            _publishService = publishService;
            _editFileService = editFileService;
            _signFileService = signFileService;
            _bpmClient = bpmClient;
            _compareVersionsService = compareVersionsService;
            _webSocketChannel = webSocketChannel;
        }

        public void Subscribe(IWsMessageHandler wsMessageHandler)
        {
            _wsMessageHandler = wsMessageHandler;
        }
        
        public SendQueryResult<string> SendFile(string url, Stream stream)
        {
            return _bpmClient.SendFile(url, stream);
        }

        public SendQueryResult<string> SendQuery(string url, string message)
        {
            return _bpmClient.SendRequest(url, message);
        }

        /// <summary>
        /// Fetches the current contact's activities, reading UserSettings.CurrentContact, so it
        /// needs a completed login. On Unauthorized it reconnects and retries once, and shows a
        /// message box if the retry also fails. Any other failure returns null.
        /// </summary>
        public IList<IActivity> GetActivities()
        {
            var userDto = new UserDto
            {
                userId = UserSettings.CurrentContact.Id.ToString()
            };
            var request = Serialize(userDto);
            var getActivities = _bpmClient.GetActivities(request);
            if (getActivities.Code == ResponseResultCode.Success)
            {
                return ParseActivityResponse(getActivities.Response);
            }

            if (getActivities.Code == ResponseResultCode.Unauthorized)
            {
                Reconnect();
                getActivities = _bpmClient.GetActivities(request);
                if (getActivities.Code == ResponseResultCode.Success)
                {
                    return ParseActivityResponse(getActivities.Response);
                }

                MessageBox.Show("Не удалось связаться с сервером для получения активностей." +
                    " Попробуйте повторно ввести логин и пароль или обратитесь к системному администратору.");
            }
            return null;
        }

        /// <summary>
        /// Sets the given activity's status through an UpdateQuery. It returns at once when not
        /// logged in, and reconnects when the server answers Unauthorized.
        /// </summary>
        public void ChangeStatus(Guid activityId, Guid inWork)
        {
            if (!this.IsAuth) return;
            var query = MakeChangeStatusQuery(activityId);
            var jsonString = Serialize(query);
            var response = _bpmClient.SendQuery(jsonString, nameof(UpdateQuery));
            if (response.Code == ResponseResultCode.Unauthorized)
            {
                Reconnect();
            }
        }

        /// <summary>
        /// Builds an update on the Activity schema that sets the Status lookup to the InWork
        /// constant, filtered to the single row whose Id equals the given id.
        /// </summary>
        private UpdateQuery MakeChangeStatusQuery(Guid id)
        {
            return new UpdateQuery
            {
                RootSchemaName = "Activity",
                ColumnValues = new ColumnValues
                {
                    Items = new Dictionary<string, ColumnExpression>
                    {
                        {
                            "Status", new ColumnExpression
                            {
                                ExpressionType = DataContractEntitySchemaQueryExpressionType.Parameter,
                                Parameter = new Parameter
                                {
                                    Value = Constants.ActivityStatus.InWork,
                                    DataValueType = DataValueType.Lookup
                                }
                            }
                        }
                    }
                },
                Filters = new Filters
                {
                    FilterType = FilterType.FilterGroup,
                    Items = new Dictionary<string, Filter>
                    {
                        {
                            "FilterById", new Filter
                            {
                                FilterType = FilterType.CompareFilter,
                                ComparisonType = FilterComparisonType.Equal,
                                LeftExpression = new BaseExpression
                                {
                                    ExpressionType = DataContractEntitySchemaQueryExpressionType.SchemaColumn,
                                    ColumnPath = "Id"
                                },
                                RightExpression = new BaseExpression
                                {
                                    ExpressionType = DataContractEntitySchemaQueryExpressionType.Parameter,
                                    Parameter = new Parameter
                                    {
                                        DataValueType = DataValueType.Guid,
                                        Value = id
                                    }
                                }
                            }

                        }
                    }
                }
            };
        }

        /// <summary>
        /// Copies each returned item into a new Activity. Owner is assigned only when it is
        /// non-null, so the Activity's own default is kept otherwise.
        /// </summary>
        private static IList<IActivity> ParseActivityResponse(GetActivities getActivities)
        {
            IList<IActivity> activities = new List<IActivity>();
            foreach (var act in getActivities.GetActivitiesResult)
            {
                var activity = new Activity
                {
                    Id = act.Id,
                    Title = act.Title,
                    StartDate = act.StartDate,
                    DueDate = act.DueDate,
                    Status = act.Status
                };
                if (act.Owner != null)
                {
                    activity.Owner = act.Owner;
                }
                activities.Add(activity);
            }

            return activities;
        }

        /// <summary>
        /// One shared converter so that all Serialize overloads write dates in ISO form.
        /// </summary>
        private static readonly IsoDateTimeConverter DateTimeConverter
            = new IsoDateTimeConverter();

        /// <summary>
        /// Each overload serializes with the shared ISO date converter. The typed overloads produce
        /// the same output as the object overload.
        /// </summary>
        private string Serialize(object o)
        {
            return JsonConvert.SerializeObject(o, DateTimeConverter);
        }
        
        private string Serialize(SelectQuery query)
        {
            return JsonConvert.SerializeObject(query, DateTimeConverter);
        }
        
        private string Serialize(UpdateQuery query)
        {
            return JsonConvert.SerializeObject(query, DateTimeConverter);
        }

        /// <summary>
        /// Wraps a schema column name in a select column whose expression reads that column path.
        /// </summary>
        private SelectQueryColumn CreateSelectQueryColumn(string name)
        {
            return new SelectQueryColumn
            {
                Expression = new ColumnExpression
                {
                    ExpressionType = DataContractEntitySchemaQueryExpressionType.SchemaColumn,
                    ColumnPath = name
                }
            };
        }
        
        /// <summary>
        /// Selects Owner, Title, Type, Status and Category from Activity, restricted by
        /// MakeActivityQueryFilters.
        /// </summary>
        private SelectQuery MakeActivityQuery()
        {
            return new SelectQuery
            {
                RootSchemaName = "Activity",
                Columns = new SelectQueryColumns
                {
                    Items = new Dictionary<string, SelectQueryColumn>
                    {
                        {
                            "Owner", CreateSelectQueryColumn("Owner")
                        },
                        {
                            "Title", CreateSelectQueryColumn("Title")
                        },
                        {
                            "Type" , CreateSelectQueryColumn("Type")
                        },
                        {
                            "Status", CreateSelectQueryColumn("Status")
                        },
                        {
                            "Category", CreateSelectQueryColumn("Category")
                        }
                    }
                },
                Filters = MakeActivityQueryFilters()
            };
        }

        /// <summary>
        /// Builds one comparison filter of the form column &lt;comparison&gt; typed parameter,
        /// which MakeActivityQueryFilters combines.
        /// </summary>
        private Filter CreateDataContractFilter(FilterComparisonType comparisonType, string columnPath, object parameterValue, DataValueType parameterType)
        {
            return new Filter
            {
                FilterType = FilterType.CompareFilter,
                ComparisonType = comparisonType,
                LeftExpression = new BaseExpression
                {
                    ExpressionType = DataContractEntitySchemaQueryExpressionType.SchemaColumn,
                    ColumnPath = columnPath
                },
                RightExpression = new BaseExpression
                {
                    ExpressionType = DataContractEntitySchemaQueryExpressionType.Parameter,
                    Parameter = new Parameter
                    {
                        Value = parameterValue,
                        DataValueType = parameterType
                    }
                }
            };
        }

        /// <summary>
        /// AND of these conditions: StartDate &lt;= now, Type is Task, Status is neither Completed
        /// nor Canceled, and either Owner is the current contact or (Controller is the current
        /// contact and Status is Control). The start date is local time in the sortable
        /// yyyy-MM-ddTHH:mm:ss pattern, wrapped in double quotes. A missing UserSettings makes both
        /// contact parameters null instead of throwing.
        /// </summary>
        private Filters MakeActivityQueryFilters()
        {
            return new Filters
            {
                FilterType = FilterType.FilterGroup,
                LogicalOperation = BPMSoft.Common.LogicalOperationStrict.And,
                Items = new Dictionary<string, Filter>
                {
                    {
                        "StartDateFilter", CreateDataContractFilter(FilterComparisonType.LessOrEqual, "StartDate", $"\"{DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture)}\"", DataValueType.DateTime)
                    },
                    {
                        "TaskFilter", CreateDataContractFilter(FilterComparisonType.Equal, "Type", Constants.ActivityType.Task, DataValueType.Lookup)
                    },
                    {
                        "NotClosed", CreateDataContractFilter(FilterComparisonType.NotEqual, "Status", Constants.ActivityStatus.Completed, DataValueType.Lookup)
                    },
                    {
                        "NotCanceled", CreateDataContractFilter(FilterComparisonType.NotEqual, "Status", Constants.ActivityStatus.Canceled, DataValueType.Lookup)
                    },
                    {
                        "OwnerOrController", new Filter
                        {
                            FilterType = FilterType.FilterGroup,
                            LogicalOperation = BPMSoft.Common.LogicalOperationStrict.Or,
                            Items = new Dictionary<string, Filter>
                            {
                                {
                                    "Owner", CreateDataContractFilter(FilterComparisonType.Equal, "Owner", UserSettings?.CurrentContact?.Id, DataValueType.Lookup)
                                },
                                {
                                    "Controller", new Filter
                                    {
                                        FilterType = FilterType.FilterGroup,
                                        LogicalOperation = BPMSoft.Common.LogicalOperationStrict.And,
                                        Items = new Dictionary<string, Filter>
                                        {
                                            {
                                                "ControllerContact", CreateDataContractFilter(FilterComparisonType.Equal, "Controller", UserSettings?.CurrentContact?.Id, DataValueType.Lookup)
                                            },
                                            {
                                                "ControllerStatus", CreateDataContractFilter(FilterComparisonType.Equal, "Status", Constants.ActivityStatus.Control, DataValueType.Lookup)
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Logs in once and, on success, loads the settings that depend on the session. The order
        /// matters: GetUserSettings may flip IsNetFramework before SetMode reads it, SetIsSspUser
        /// decides the URL root, and SetInformerSettings may reset UserSettings to null, which
        /// stops the listener from starting. A failed login clears UserSettings.
        /// </summary>
        private AuthCode Auth(string bpmUri, AuthType authType, string login = "", string pass = "")
        {
            _bpmUri = bpmUri;
            _bpmClient.Init(bpmUri, login, pass);
            AuthCode result;
            if (authType == AuthType.Ntlm)
            {
                result = _bpmClient.NtlmLogin();
            }
            else
            {
                result = _bpmClient.FormLogin();
            }
            if (result == AuthCode.Success)
            {
                UserSettings = GetUserSettings();
                _bpmClient.SetMode(IsNetFramework);
                SetIsAdmin();
                SetIsSspUser();
                SetInformerSettings();
                // Null here means either the init page could not be parsed or the client settings
                // were missing. Either way the login code is still returned as Success, but the
                // web socket listener is not started.
                if (UserSettings !=null)
                {
                    _webSocketChannel.Init(_bpmClient, _publishService, this);
                    _webSocketChannel.StartListener();
                }
                else
                {
                    return result;
                }
            }
            else
            {
                UserSettings = null;
            }

            return result;
        }

        /// <summary>
        /// Tries the init page for the current mode first. If the "var sysValues = " marker is
        /// missing, IndexOf returns -1 and the following IndexOf with start -1 throws
        /// ArgumentOutOfRangeException. Only that exception switches IsNetFramework to false and
        /// retries with the other page. Any other failure yields null.
        /// </summary>
        private BpmUserSettings GetUserSettings()
        {
            try
            {
                string html = GetInitPage(IsNetFramework);
                return ParseUserSettings(html);
            }
            catch (Exception error)
            {
                if (error.GetType() == typeof(ArgumentOutOfRangeException))
                {
                    this.IsNetFramework = false;
                    string html = GetInitPage(IsNetFramework);
                    return ParseUserSettings(html);
                }
            }
            return null;
        }
        
        /// <summary>
        /// Extracts the JSON assigned to sysValues, up to the first semicolon after it, and reads
        /// the CURRENT_USER_CONTACT value (id) and displayValue (name). It then takes the service
        /// URL: starting 22 characters past the 21-character marker skips the opening quote, and
        /// ending one character before the semicolon drops the closing quote, so
        /// `BPMSoft.serviceUrl = "x";` gives x.
        /// </summary>
        private BpmUserSettings ParseUserSettings(string html)
        {
            var from = html.IndexOf("var sysValues = ", StringComparison.Ordinal);
            var to = html.IndexOf(";", from, StringComparison.Ordinal);
            var settings = html.Substring(from + "var sysValues = ".Length, to - from - "var sysValues = ".Length);
            var parseResult = Newtonsoft.Json.Linq.JObject.Parse(settings);

            var contactProps = parseResult["CURRENT_USER_CONTACT"];
            var contactName = contactProps["displayValue"];
            var contactId = contactProps["value"];
            var userSettings = new BpmUserSettings
            {
                CurrentContact = new Contact
                {
                    Id = Guid.Parse(contactId.ToString()),
                    Name = contactName.ToString()
                }
            };

            from = html.IndexOf("BPMSoft.serviceUrl = ", StringComparison.Ordinal) + 22;
            to = html.IndexOf(";", from, StringComparison.Ordinal) - 1;
            var value = html.Substring(from, to - from);
            userSettings.WebSocketServiceUrl = value;
            
            return userSettings;
        }

        private string GetInitPage(bool isNetFramework)
        {
           var response = _bpmClient.GetInitPage(isNetFramework);
           return response.Response;
        }

        /// <summary>
        /// On Unauthorized it reconnects and leaves IsAdmin unchanged. A missing response counts as
        /// not admin.
        /// </summary>
        private void SetIsAdmin()
        {
            var response = _bpmClient.CheckUserInAdminRole();
            if (response.Code == ResponseResultCode.Unauthorized)
            {
                Reconnect();
                return;
            }

            IsAdmin = response.Response != null && response.Response.IsAdminResult;
        }

        /// <summary>
        /// Copies the client settings only when a result with a non-empty Id is returned. Otherwise
        /// it warns the user and sets UserSettings to null, which Auth treats as not ready for the
        /// web socket listener. On Unauthorized it reconnects and keeps the previous values.
        /// </summary>
        private void SetInformerSettings()
        {
            var response = _bpmClient.GetInformerSettings();
            if (response.Code == ResponseResultCode.Unauthorized)
            {
                Reconnect();
                return;
            }

            if (response.Response != null && response.Response.GetSettingsByUserResult != null
                                          && response.Response.GetSettingsByUserResult.Id != Guid.Empty)
            {
                PostponeNotificationsMinutes = response.Response.GetSettingsByUserResult.PostponeNotificationsMinutes;
                TimerValueHour = response.Response.GetSettingsByUserResult.TimerValueHour;
                IsCanLogOut = response.Response.GetSettingsByUserResult.IsCanLogOut;
                IsCanMoveWindow = response.Response.GetSettingsByUserResult.IsCanMoveWindow;
                LogPath = response.Response.GetSettingsByUserResult.LogPath;
                IsLogEnabled = response.Response.GetSettingsByUserResult.IsLogEnabled;
            }
            else
            {
                MessageBox.Show("Настроки Informer'а не найдены! Обратитесь к системному администратору");
                UserSettings = null;
            }
        }

        /// <summary>
        /// The flag stored on the client picks the URL root in GetUrlRoot. A missing response means
        /// not an SSP user.
        /// </summary>
        private void SetIsSspUser()
        {
            var response = _bpmClient.CheckUserInSspRole();
            if (response.Code == ResponseResultCode.Unauthorized)
            {
                Reconnect();
                return;
            }

            _bpmClient.IsSspUser = response.Response != null && response.Response.IsSspUserResult;
        }

        /// <summary>
        /// Stores the credentials for Reconnect, then calls Auth, looping only when reconnect is
        /// true and the server is unavailable, with a 5 second pause between attempts. Wrong
        /// credentials stop both timers and call LogOff. Each successful attempt restarts the
        /// timers and creates a fresh NotificationService.
        /// </summary>
        public void TryAuth(string bpmUri, AuthType authType, string login = "", string pass = "", bool reconnect = false)
        {
            _login = login;
            _password = pass;
            _authType = authType;
            AuthCode result;
            do
            {
                result = Auth(bpmUri, authType, login, pass);
                IsAuth = result == AuthCode.Success;
                if (result == AuthCode.InCorrectLoginPassword)
                {
                    StopTimer();
                    StopTimerUnperformed();
                    LogOff();
                }
                if (result == AuthCode.ServerUnavailable & reconnect)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                }
                if (IsAuth)
                {
                    StartTimer(new TimeSpan(0,0,10));
                    // Converts hours to milliseconds in int, for example 2 hours gives 2 * 60 * 60
                    // * 1000 = 7,200,000 ms for both the first delay and the period.
                    StartTimerUnperformed(TimerValueHour * 60 * 60 * 1000);
                    _notification = new NotificationService();
                }
            } while (reconnect && result == AuthCode.ServerUnavailable);
        }

        /// <summary>
        /// Marks the session as down and tells subscribers the socket is closed before logging in
        /// again. This call can be reached from inside Auth's own setting checks, so reconnects can
        /// nest.
        /// </summary>
        public void Reconnect()
        {
            IsAuth = false;
            _webSocketChannel?.StopListener();
            _publishService.Publish(new WebSocketConnectionStateMessage(false));
            TryAuth(_bpmUri, _authType, _login, _password, reconnect:true);
        }

        /// <summary>
        /// Downloads the file named in the message from the SSP file service endpoint as bytes. It
        /// checks the signature against those bytes and posts fileId, the signature data and the
        /// verification result back to the server.
        /// </summary>
        public void RunVerifySign(string messageBody)
        {
            var message = JsonConvert.DeserializeObject<RunVerifyMessage>(messageBody);
            string serviceUrl = _bpmUri + "/0/ssp/rest/FileService/GetFile/" + message.EntitySchemaUId + "/" + message.FileId;
            SendQueryResult<byte[]> response = _bpmClient.DownloadFile(serviceUrl);
            var signVerifyResult = new SignVerifyResult
            {
                fileId = message.FileId,
                signatureData = message.DataString,
                verifyResult = _signFileService.VerifySign(message, response.Response)
            };
            _bpmClient.SendVerifyResult(JsonConvert.SerializeObject(signVerifyResult));
        }

        /// <summary>
        /// Routes a socket message to its handler by exact match on Header.Sender. Senders not
        /// listed here are ignored.
        /// </summary>
        public void HandleWebSocketMessage(Message message)
        {
            if (message.Header.Sender == "RunVerify")
            {
                RunVerifySign(message.Body);
                return;
            }
            if (message.Header.Sender == "CompareVersions")
            {
                RunCompareVersions(message.Body);
                return;
            }
            if (message.Header.Sender == "ScanFile")
            {
                ScanFile(message.Body);
                return;
            }
            if (message.Header.Sender == "EditFileVersion")
            {
                Log("EditFileVersion");
                EditFileVersion(message.Body);
                return;
            }
            if (message.Header.Sender == "UploadFileToBpm")
            {
                UploadFileToBpm(message.Body);
                return;
            }
            if (message.Header.Sender == "SignFile")
            {
                SignFile(message.Body);
                return;
            }
        }

        /// <summary>
        /// Appends one line to informer.log in the user's temp folder.
        /// </summary>
        private static void Log(string responseText)
        {
            File.AppendAllText(
                Path.Combine(Path.GetTempPath(), "informer.log"),
                responseText + Environment.NewLine
            );
        }

        /// <summary>
        /// Uploads a file already in the temp folder under the message's name, and silently stops
        /// if the name fails the GetTempFilePath check. The stream is opened with
        /// FileShare.ReadWrite so that it can be read while another process still has the file open
        /// for writing.
        /// </summary>
        private void UploadFileToBpm(string messageBody)
        {
            var message = JsonConvert.DeserializeObject<UploadFileMessage>(messageBody);
            var filePath = GetTempFilePath(message.Name);
            if (filePath == null)
            {
                return;
            }

            using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The parent column comes from the schema name: "FileLead" maps to "Lead", and any
                // other name loses its last four characters, so "AccountFile" becomes "Account". A
                // name shorter than four characters makes Remove throw.
                var entityInfo = message.SchemaName == "FileLead" ? "Lead" : message.SchemaName.Remove(message.SchemaName.Length - 4, 4);
                var url = GetUrlRoot() +
                          $"ValmevioEditFilesService/UploadFile?fileapi15196482484998&totalFileLength={stream.Length}&" +
                          $"fileId={Guid.NewGuid()}&mimeType=application/vnd.openxmlformats-officedocument.wordprocessingml.document" +
                          $"&columnName=Data&fileName={message.Name}&parentColumnName={entityInfo}&parentColumnValue={message.ParentId.ToString()}" +
                          $"&entitySchemaName={message.SchemaName}";

                SendFile(url, stream);
            }
        }

        /// <summary>
        /// Resolves a name inside the temp folder. It returns null for an empty name, for a path
        /// equal to the temp folder, or for one that resolves outside it (such as "..\\x.docx"),
        /// comparing prefixes case-insensitively. For example, "a.docx" becomes the full temp path
        /// plus "a.docx".
        /// </summary>
        private static string GetTempFilePath(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            var basePath = Path.GetFullPath(Path.GetTempPath());
            var fullPath = Path.GetFullPath(Path.Combine(basePath, name));
            if (fullPath.Length <= basePath.Length || !fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return fullPath;
        }

        /// <summary>
        /// SSP users go through the SSP REST root. Everyone else uses the standard REST root.
        /// </summary>
        private string GetUrlRoot() {
            return _bpmClient.IsSspUser ? "/0/ssp/rest/" : "/0/rest/";
        }

        /// <summary>
        /// Hands the document name and URL to the Word editing service, passing the current mode so
        /// its replies go over the matching channel.
        /// </summary>
        private void EditFileVersion(string messageBody)
        {
            var message = JsonConvert.DeserializeObject<EditFileMessage>(messageBody);
            _editFileService.Edit(message.Name, message.Url, IsNetFramework);
        }
        
        /// <summary>
        /// On Unauthorized from the signing service it reconnects. Other response codes are not
        /// acted on here.
        /// </summary>
        private void SignFile(string messageBody)
        {
            var message = JsonConvert.DeserializeObject<SignFileMessage>(messageBody);
            var response = _signFileService.Sign(message);
            if (response.Code == ResponseResultCode.Unauthorized)
            {
                Reconnect();
            }
        }

        /// <summary>
        /// The message is deserialized only when a handler has been subscribed.
        /// </summary>
        private void ScanFile(string messageBody)
        {
            if (_wsMessageHandler != null)
            {
                var message = JsonConvert.DeserializeObject<ScanMessage>(messageBody);
                _wsMessageHandler.Handle(message);
            }
        }

        /// <summary>
        /// Builds the two versions from the message's URLs and numbers and passes them to the
        /// compare service in the current mode.
        /// </summary>
        private void RunCompareVersions(string messageBody)
        {
            var message = JsonConvert.DeserializeObject<CompareMessage>(messageBody);
            var version1 = new FileVersion(message.Version1Url,message.Version1Number);
            var version2 = new FileVersion(message.Version2Url, message.Version2Number);
            _compareVersionsService.CompareVersions(version1, version2, IsNetFramework);
        }
        
        /// <summary>
        /// Allowed when the settings permit logging out or the user is an admin. It stops timers
        /// and the listener, signals that login is needed, clears notifications and toast history,
        /// and deletes the per-user config file. Then it starts a hidden cmd that waits about one
        /// second before relaunching the entry executable, and kills the current process. Any
        /// exception in this sequence is swallowed.
        /// </summary>
        public void LogOff()
        {
            try
            {
                if (IsCanLogOut || !IsCanLogOut && IsAdmin)
                {
                    StopTimer();
                    StopTimerUnperformed();
                    IsAuth = false;
                    _bpmUri = "";
                    _webSocketChannel?.StopListener();

                    _publishService?.Publish(new NeedAuthMessage());
                    _publishService?.Publish(new WebSocketConnectionStateMessage(false));
                    
                    _notification.Clear();
                    ToastNotificationManagerCompat.History.Clear();
                    File.Delete(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath);
                    Process.Start(new ProcessStartInfo() { Arguments = "/C choice /C Y /N /D Y /T 1 & START \"\" \"" + Assembly.GetEntryAssembly().Location + "\"", WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true, FileName = "cmd.exe" });
                    Process.GetCurrentProcess().Kill();
                }
                else
                {
                    MessageBox.Show("Вы не можете выйти!");
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// The first notification poll runs 100 seconds after start, then repeats every interval.
        /// TryAuth passes 10 seconds.
        /// </summary>
        public void StartTimer(TimeSpan interval)
        {
            StopTimer();
            _timer = new Timer(ShowNotifications, _timer, 100_000, (int)interval.TotalMilliseconds);
        }

        /// <summary>
        /// The interval in milliseconds is used for both the first delay and the period. Any
        /// earlier timer is stopped first, so only one runs.
        /// </summary>
        public void StartTimerUnperformed(int interval)
        {
            StopTimerUnperformed();
            _timerUnperformed = new Timer(ShowNotificationUnperformed, _timerUnperformed, interval, interval);
        }

        /// <summary>
        /// Disables the timer before disposing it and nulling the field, so repeated calls do
        /// nothing.
        /// </summary>
        private void StopTimer()
        {
            if (_timer == null) return;
            _timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            _timer.Dispose();
            _timer = null;
        }

        private void StopTimerUnperformed()
        {
            if (_timerUnperformed == null) return;
            _timerUnperformed.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            _timerUnperformed.Dispose();
            _timerUnperformed = null;
        }

        /// <summary>
        /// Same refresh as ShowNotifications but ignores both the postpone deadline and IsAuth. Any
        /// failure, such as a null list from GetActivities, is swallowed.
        /// </summary>
        public void ShowNotificationsAgain()
        {
            try
            {
                var list = GetActivities();
                UpdateNotificationState(list);
                PublishActivityUpdateMessage(list);
                _notification.Create(list);
                _notification.Delete(list);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Timer callback: refreshes activities, marks their notification state, publishes the list
        /// to subscribers, creates notifications for it and removes notifications the list no
        /// longer holds. Exceptions are swallowed so the timer keeps running.
        /// </summary>
        public void ShowNotifications(object state)
        {
            if (DateTime.UtcNow < _notNotifyUntil)
            {
                return;
            }
            if (!this.IsAuth) return;
            try
            {
                var list = GetActivities();
                UpdateNotificationState(list);
                PublishActivityUpdateMessage(list);
                _notification.Create(list);
                _notification.Delete(list);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Slower timer callback that shows the unperformed-task notification instead of updating
        /// the regular ones. It follows the same postpone and login checks.
        /// </summary>
        public void ShowNotificationUnperformed(object state)
        {
            if (DateTime.UtcNow < _notNotifyUntil)
            {
                return;
            }
            if (!this.IsAuth) return;
            try
            {
                var list = GetActivities();
                UpdateNotificationState(list);
                PublishActivityUpdateMessage(list);
                _notification.CreateUnperformed(list);
            }
            catch
            {
                // ignored
            }
        }
        
        private void PublishActivityUpdateMessage(IList<IActivity> list)
        {
            _publishService.Publish(new ActivityUpdateMessage(list));
        }

        /// <summary>
        /// Both timer callbacks skip until now plus the given minutes in UTC; a zero or negative
        /// value lets them run at once.
        /// </summary>
        public void PostponeNotifications(int minutes)
        {
            _notNotifyUntil = DateTime.UtcNow.AddMinutes(minutes);
        }

        /// <summary>
        /// Saves the log path and flag on the server and updates the local copies only on confirmed
        /// success. After a reconnect it returns false with an empty error. On other failures,
        /// error holds the server's message, which may be null.
        /// </summary>
        public bool SetSettingsLog(string logPath, bool isLogEnabled, out string error)
        {
            error = string.Empty;
            var request = _bpmClient.SetInformerSettings(new UserSettingsRequestDto { LogPath = logPath, IsLogEnabled = isLogEnabled });
            if (request.Code == ResponseResultCode.Unauthorized)
            {
                Reconnect();
                return false;
            }

            if (request.Response != null && request.Response.ChangeSettingsResult != null && request.Response.ChangeSettingsResult.Success)
            {
                LogPath = logPath;
                IsLogEnabled = isLogEnabled;
                return true;
            }
            error = request.Response?.ChangeSettingsResult?.ErrorMessage;

            return false;
        }

        /// <summary>
        /// The status change is followed by an immediate refresh instead of waiting for the next
        /// timer tick.
        /// </summary>
        public void InWork(Guid activityId)
        {
            ChangeStatus(activityId, Constants.ActivityStatus.InWork);
            ShowNotifications(null);
        }

        /// <summary>
        /// Compares local now with DueDate, so an activity becomes expired the moment its due time
        /// passes.
        /// </summary>
        private bool IsExpired(IActivity activity)
        {
            return DateTime.Now > activity.DueDate;
        }

        private bool MeOwnerAndNotStarted(IActivity activity)
        {
            var isNotStarted = activity.Status == Constants.ActivityStatus.NotStarted;
            if (!isNotStarted) return false;
            return activity.Owner == UserSettings.CurrentContact.Id.ToString();
        }

        /// <summary>
        /// Expired wins over New: an overdue activity owned by the user is marked Expired.
        /// Activities that match neither keep whatever NotificationType they already had.
        /// </summary>
        private void UpdateNotificationState(IList<IActivity> activities)
        {
            foreach (var activity in activities)
            {
                if (IsExpired(activity))
                {
                    activity.NotificationType = ActivityNotificationState.Expired;
                    continue;
                }
                if (MeOwnerAndNotStarted(activity))
                {
                    activity.NotificationType = ActivityNotificationState.New;
                }
            }
        }

        /// <summary>
        /// Stops the listener and the main timer. The unperformed timer is not touched here.
        /// </summary>
        public void Dispose()
        {
            _webSocketChannel?.StopListener();
            _timer?.Dispose();
        }

        /// <summary>
        /// Request body for GetActivities. The lowercase property name is written as is, producing
        /// {"userId": "..."}.
        /// </summary>
        public class UserDto
        {
            public string userId { get; set; }
        }
    }
}
