/*
 * Talks to a BPMSoft server over HTTP: it signs in by a JSON form login or by NTLM, then sends
 * JSON requests, uploads and downloads through the one private Send. Init must run first, because
 * it sets the server address and credentials and replaces the cookie container. Cookies the server
 * sets collect in that shared container, and every later request carries them; a BPMCSRF cookie is
 * also copied into a header. GetUrl adds BpmUri to relative paths and, after SetMode(false),
 * removes the /0 segment. Read turns the HTTP status into a ResponseResultCode, and ToText and
 * Post turn the raw bytes into text or a deserialized DTO.
 */
using Informer.Core.Dto;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Informer.Core
{
    /// <summary>
    /// Клиент сервера BPMSoft
    /// </summary>
    public class BpmClient
    {
        /// <summary>
        /// Relative path: GetUrl puts BpmUri in front of it. For a .NET Core server it also drops
        /// the /0, so "/0/rest/ValmevioInformerService/IsAdmin" becomes BpmUri +
        /// "/rest/ValmevioInformerService/IsAdmin".
        /// </summary>
        private const string InformerServiceUrl = "/0/rest/ValmevioInformerService/";

        /// <summary>
        /// Адрес сервера
        /// </summary>
        public string BpmUri;

        private string _login;
        private string _password;
        private bool _isNetFramework = true;

        /// <summary>
        /// Куки аутентификации
        /// </summary>
        public CookieContainer Cookie { get; private set; } = new CookieContainer();

        /// <summary>
        /// Пользователь портала самообслуживания
        /// </summary>
        public bool IsSspUser { get; set; }

        public void Init(string bpmUri, string login, string password)
        {
            BpmUri = bpmUri?.TrimEnd('/');
            _login = login;
            _password = password;
            Cookie = new CookieContainer();
        }

        /// <summary>
        /// Задать вид сервера: .NET Framework (пути с /0) или .NET Core
        /// </summary>
        public void SetMode(bool isNetFramework)
        {
            _isNetFramework = isNetFramework;
        }

        /// <summary>
        /// Posts the credentials as JSON to AuthService.svc/Login. No HTTP answer gives
        /// ServerUnavailable, and a 2xx with status Code 0 gives Success. Status Code 1 gives
        /// InCorrectLoginPassword, even under a non-2xx status. Anything else, including a body
        /// that is not valid JSON, gives Error.
        /// </summary>
        public AuthCode FormLogin()
        {
            var body = JsonConvert.SerializeObject(new { UserName = _login, UserPassword = _password });
            var response = Send("POST", BpmUri + "/ServiceModel/AuthService.svc/Login", Encoding.UTF8.GetBytes(body), "application/json");
            if (response.Response == null)
            {
                return AuthCode.ServerUnavailable;
            }
            try
            {
                var status = JsonConvert.DeserializeObject<ResponseStatusDto>(Encoding.UTF8.GetString(response.Response));
                if (response.Code == ResponseResultCode.Success && status != null && status.Code == 0)
                {
                    return AuthCode.Success;
                }
                return status != null && status.Code == 1 ? AuthCode.InCorrectLoginPassword : AuthCode.Error;
            }
            catch (JsonException)
            {
                return AuthCode.Error;
            }
        }

        /// <summary>
        /// Asks for the NTLM login page with UseDefaultCredentials, so the current Windows identity
        /// answers the challenge. A 2xx status alone is not enough: sign-in counts only if an
        /// .ASPXAUTH cookie for BpmUri is in the container afterwards.
        /// </summary>
        public AuthCode NtlmLogin()
        {
            var response = Send("GET", BpmUri + "/Login/NuiLogin.aspx?ntlmlogin", null, null, useDefaultCredentials: true);
            if (response.Response == null)
            {
                return AuthCode.ServerUnavailable;
            }
            var signedIn = Cookie.GetCookies(new Uri(BpmUri))[".ASPXAUTH"] != null;
            return response.Code == ResponseResultCode.Success && signedIn ? AuthCode.Success : AuthCode.Error;
        }

        public SendQueryResult<string> GetInitPage(bool isNetFramework)
        {
            return ToText(Send("GET", BpmUri + (isNetFramework ? "/0/Nui/ViewModule.aspx" : "/Shell/"), null, null));
        }

        public SendQueryResult<AdminRoleDto> CheckUserInAdminRole()
        {
            // An empty string still counts as a body. SendRequest encodes it to zero bytes, so the
            // request is a POST with a JSON content type and an empty payload.
            return Post<AdminRoleDto>(InformerServiceUrl + "IsAdmin", string.Empty);
        }

        public SendQueryResult<SspUserDto> CheckUserInSspRole()
        {
            return Post<SspUserDto>(InformerServiceUrl + "IsSspUser", string.Empty);
        }

        public SendQueryResult<InformerSettingsDto> GetInformerSettings()
        {
            return Post<InformerSettingsDto>(InformerServiceUrl + "GetSettingsByUser", string.Empty);
        }

        public SendQueryResult<UserSettingsResponseDto> SetInformerSettings(UserSettingsRequestDto settings)
        {
            return Post<UserSettingsResponseDto>(InformerServiceUrl + "ChangeSettings", JsonConvert.SerializeObject(settings));
        }

        public SendQueryResult<GetActivities> GetActivities(string json)
        {
            return Post<GetActivities>(InformerServiceUrl + "GetActivities", json);
        }

        /// <summary>
        /// queryName ends the DataService path: "SelectQuery" gives
        /// "/0/DataService/json/SyncReply/SelectQuery", which GetUrl then completes with BpmUri.
        /// </summary>
        public SendQueryResult<string> SendQuery(string json, string queryName)
        {
            return SendRequest("/0/DataService/json/SyncReply/" + queryName, json);
        }

        public SendQueryResult<string> SendRequest(string url, string json)
        {
            return ToText(Send("POST", url, Encoding.UTF8.GetBytes(json), "application/json"));
        }

        /// <summary>
        /// The whole stream, from its current position, is buffered in memory because Send takes a
        /// byte array. The caller's stream is left open.
        /// </summary>
        public SendQueryResult<string> SendFile(string url, Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return ToText(Send("POST", url, memory.ToArray(), "application/octet-stream"));
            }
        }

        public SendQueryResult<byte[]> DownloadFile(string url)
        {
            return Send("GET", url, null, null);
        }

        /// <summary>
        /// Writes the file only on Success and replaces any file of that name. An error response is
        /// returned with nothing written, and the folder must already exist.
        /// </summary>
        public SendQueryResult<byte[]> DownloadFile(string url, string name, string folder)
        {
            var response = DownloadFile(url);
            if (response.Code == ResponseResultCode.Success)
            {
                File.WriteAllBytes(Path.Combine(folder, name), response.Response);
            }
            return response;
        }

        public SendQueryResult<string> SendVerifyResult(string json)
        {
            return SendRequest("/0/rest/ValmevioSignService/VerifyResult", json);
        }

        public SendQueryResult<string> SendWebSocketMessage(string json)
        {
            return SendRequest(InformerServiceUrl + "SendMessage", json);
        }

        /// <summary>
        /// Deserializes only on Success; any other code leaves Response as default(T). A success
        /// body that is not valid JSON throws to the caller, because no JsonException is caught
        /// here.
        /// </summary>
        private SendQueryResult<T> Post<T>(string url, string json)
        {
            var response = SendRequest(url, json);
            return new SendQueryResult<T>
            {
                Code = response.Code,
                Response = response.Code == ResponseResultCode.Success ? JsonConvert.DeserializeObject<T>(response.Response) : default
            };
        }

        /// <summary>
        /// Keeps null apart from an empty body, so a caller can tell a request that got no HTTP
        /// answer from one that got an empty answer.
        /// </summary>
        private static SendQueryResult<string> ToText(SendQueryResult<byte[]> response)
        {
            return new SendQueryResult<string>
            {
                Code = response.Code,
                Response = response.Response == null ? null : Encoding.UTF8.GetString(response.Response)
            };
        }

        /// <summary>
        /// Адрес запроса: относительный дополняется адресом сервера, у сервера .NET Core пути без /0
        /// </summary>
        private string GetUrl(string url)
        {
            if (url.StartsWith("/"))
            {
                url = BpmUri + url;
            }
            return !_isNetFramework && url.StartsWith(BpmUri + "/0/", StringComparison.OrdinalIgnoreCase)
                ? BpmUri + url.Substring(BpmUri.Length + 2)
                : url;
        }

        /// <summary>
        /// Отправить запрос с куками и заголовком BPMCSRF; без ответа сервера Response равен null
        /// </summary>
        private SendQueryResult<byte[]> Send(string method, string url, byte[] body, string contentType, bool useDefaultCredentials = false)
        {
            var request = (HttpWebRequest)WebRequest.Create(GetUrl(url));
            request.Method = method;
            request.CookieContainer = Cookie;
            request.UseDefaultCredentials = useDefaultCredentials;
            var csrf = Cookie.GetCookies(request.RequestUri)["BPMCSRF"];
            if (csrf != null)
            {
                request.Headers.Add("BPMCSRF", csrf.Value);
            }
            try
            {
                if (body != null)
                {
                    request.ContentType = contentType;
                    using (var requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(body, 0, body.Length);
                    }
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return Read(response);
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                using (response)
                {
                    return Read(response);
                }
            }
            catch (WebException)
            {
                return new SendQueryResult<byte[]> { Code = ResponseResultCode.Error };
            }
        }

        private static SendQueryResult<byte[]> Read(HttpWebResponse response)
        {
            // 200-299 gives Success, 401 gives Unauthorized and 504 gives GatewayTimeout. Any
            // other status, such as 404 or 500, gives Error.
            var status = (int)response.StatusCode;
            using (var memory = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(memory);
                return new SendQueryResult<byte[]>
                {
                    Code = status >= 200 && status < 300 ? ResponseResultCode.Success
                        : status == 401 ? ResponseResultCode.Unauthorized
                        : status == 504 ? ResponseResultCode.GatewayTimeout
                        : ResponseResultCode.Error,
                    Response = memory.ToArray()
                };
            }
        }
    }
}
