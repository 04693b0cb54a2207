// Stand-in for the BPMSoft server, which can't be had here: what Informer asks of it, over HTTP and the message channel,
// with its users, Informer settings and tasks in DIR/bpm.json (read on every request), files in DIR/files/<fileId>,
// and every thing it receives appended as a JSON line to DIR/journal.jsonl and to standard output.
// dotnet run --project stubs/BpmServer -- --urls http://127.0.0.1:5080 [--core] [--data DIR]
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var core = args.Contains("--core");
var builder = WebApplication.CreateBuilder(args.Where(a => a != "--core").ToArray());
builder.Logging.ClearProviders();
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
app.UseWebSockets();

var ownData = Path.Combine(AppContext.BaseDirectory, "data");
var dataDir = Path.GetFullPath(app.Configuration["data"] ?? ownData);
if (!File.Exists(Path.Combine(dataDir, "bpm.json")))
{
    foreach (var file in Directory.GetFiles(ownData, "*", SearchOption.AllDirectories))
    {
        var target = Path.Combine(dataDir, Path.GetRelativePath(ownData, file));
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Copy(file, target);
    }
}
var dbPath = Path.Combine(dataDir, "bpm.json");
var filesDir = Path.Combine(dataDir, "files");
Directory.CreateDirectory(filesDir);
var json = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var line = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var dbLock = new object();
var sessions = new ConcurrentDictionary<string, string>();
var hubTokens = new ConcurrentDictionary<string, string>();
var sockets = new ConcurrentDictionary<WebSocket, string>();
var sendLock = new SemaphoreSlim(1);
var root = core ? "" : "/0";
var taskType = Guid.Parse("FBE0ACDC-CFC0-DF11-B00F-001D60E938C6");
var closed = new[] { Guid.Parse("4BDBB88F-58E6-DF11-971B-001D60E938C6"), Guid.Parse("201CFBA8-58E6-DF11-971B-001D60E938C6") };

JsonNode Load()
{
    lock (dbLock)
    {
        return JsonNode.Parse(File.ReadAllText(dbPath));
    }
}

void Save(JsonNode db) => File.WriteAllText(dbPath, db.ToJsonString(json));

void Journal(string kind, object data)
{
    var entry = JsonSerializer.Serialize(new { time = DateTime.Now, kind, data }, line);
    lock (dbLock)
    {
        File.AppendAllText(Path.Combine(dataDir, "journal.jsonl"), entry + "\n");
    }
    Console.WriteLine(entry);
}

JsonNode User(HttpContext context)
{
    var token = context.Request.Cookies[".ASPXAUTH"];
    if (token == null || !sessions.TryGetValue(token, out var login))
    {
        return null;
    }
    return Load()["Users"].AsArray().FirstOrDefault(u => (string)u["Login"] == login);
}

IResult SignIn(HttpContext context, JsonNode user)
{
    var login = (string)user["Login"];
    var token = Guid.NewGuid().ToString("N");
    sessions[token] = login;
    foreach (var (name, value) in new[] { (".ASPXAUTH", token), ("BPMCSRF", Guid.NewGuid().ToString("N")), ("BPMLOADER", Guid.NewGuid().ToString("N")), ("UserName", login) })
    {
        context.Response.Cookies.Append(name, value, new CookieOptions { Path = "/" });
    }
    Journal("signin", new { login });
    return Results.Json(new { Code = 0, Message = "" });
}

async Task<string> Body(HttpRequest request)
{
    using var reader = new StreamReader(request.Body, Encoding.UTF8);
    return await reader.ReadToEndAsync();
}

async Task<int> SendToSockets(string login, string message)
{
    var sent = 0;
    foreach (var (socket, owner) in sockets)
    {
        if (owner != login || socket.State != WebSocketState.Open)
        {
            continue;
        }
        var text = core ? JsonSerializer.Serialize(new { type = 1, target = "ReceiveMessage", arguments = new[] { JsonNode.Parse(message) } }) + "\x1e" : message;
        await sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            sent++;
        }
        catch (Exception)
        {
            sockets.TryRemove(socket, out _);
        }
        finally
        {
            sendLock.Release();
        }
    }
    return sent;
}

async Task Listen(HttpContext context, string login)
{
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    sockets[socket] = login;
    Journal("socket", new { login, state = "open" });
    var buffer = new byte[64 * 1024];
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                break;
            }
            var text = Encoding.UTF8.GetString(buffer, 0, received.Count);
            // A text containing "protocol" is taken as the SignalR handshake and answered with an
            // empty object and the record separator. After that this stub never sends keep-alive
            // pings, unlike an ASP.NET Core SignalR hub, which by default pings every 15 seconds.
            if (core && text.Contains("\"protocol\""))
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes("{}\x1e"), WebSocketMessageType.Text, true, CancellationToken.None);
                continue;
            }
            Journal("message from Informer", new { login, text });
        }
    }
    catch (Exception)
    {
    }
    sockets.TryRemove(socket, out _);
    Journal("socket", new { login, state = "closed" });
}

app.MapPost("/ServiceModel/AuthService.svc/Login", async context =>
{
    var request = JsonNode.Parse(await Body(context.Request));
    var user = Load()["Users"].AsArray().FirstOrDefault(u => (string)u["Login"] == (string)request["UserName"]);
    if (user == null || (string)user["Password"] != (string)request["UserPassword"])
    {
        Journal("signin", new { login = (string)request["UserName"], error = "wrong login or password" });
        await Results.Json(new { Code = 1, Message = "Неверное имя пользователя или пароль" }).ExecuteAsync(context);
        return;
    }
    await SignIn(context, user).ExecuteAsync(context);
});

app.MapGet("/Login/NuiLogin.aspx", context => SignIn(context, Load()["Users"][0]).ExecuteAsync(context));

app.MapGet(core ? "/Shell/" : "/0/Nui/ViewModule.aspx", (HttpContext context) =>
{
    var user = User(context);
    if (user == null)
    {
        return Results.Unauthorized();
    }
    var contact = JsonSerializer.Serialize(new { CURRENT_USER_CONTACT = new { value = (string)user["ContactId"], displayValue = (string)user["ContactName"] } }, line);
    var channel = core ? $"http://{context.Request.Host}/msgHub" : $"ws://{context.Request.Host}/0/Nui/ViewModule.aspx.ashx";
    return Results.Content($"<html><script>\nvar sysValues = {contact};\nBPMSoft.serviceUrl = \"{channel}\";\n</script></html>", "text/html");
});

app.MapGet(root + "/{ssp}/rest/FileService/GetFile/{schema}/{fileId}", GetFile);
app.MapGet(root + "/rest/FileService/GetFile/{schema}/{fileId}", GetFile);

IResult GetFile(HttpContext context, string fileId)
{
    var path = Path.Combine(filesDir, Path.GetFileName(fileId));
    if (User(context) == null)
    {
        return Results.Unauthorized();
    }
    return File.Exists(path) ? Results.Bytes(File.ReadAllBytes(path), "application/octet-stream") : Results.NotFound();
}

app.MapPost(root + "/DataService/json/SyncReply/UpdateQuery", async context =>
{
    if (User(context) == null)
    {
        context.Response.StatusCode = 401;
        return;
    }
    var query = JsonNode.Parse(await Body(context.Request));
    var ids = query["Filters"]["Items"].AsObject()
        .Where(f => (string)f.Value["LeftExpression"]?["ColumnPath"] == "Id")
        .Select(f => Guid.Parse((string)f.Value["RightExpression"]["Parameter"]["Value"]))
        .ToList();
    var rows = 0;
    lock (dbLock)
    {
        var db = Load();
        foreach (var task in db["Activities"].AsArray().Where(t => ids.Contains(Guid.Parse((string)t["Id"]))))
        {
            foreach (var column in query["ColumnValues"]["Items"].AsObject())
            {
                task[column.Key] = column.Value["Parameter"]["Value"].DeepClone();
            }
            rows++;
        }
        Save(db);
    }
    Journal("status change", new { ids, columns = query["ColumnValues"], rows });
    await Results.Json(new { success = true, rowsAffected = rows }).ExecuteAsync(context);
});

app.MapPost("/0/rest/MsgChannel/Send", async context =>
{
    var user = User(context);
    if (user == null)
    {
        context.Response.StatusCode = 401;
        return;
    }
    var sent = await SendToSockets((string)user["Login"], await Body(context.Request));
    await Results.Json(new { sent }).ExecuteAsync(context);
});

app.MapPost(root + "/{ssp}/rest/{service}/{method}", Rest);
app.MapPost(root + "/rest/{service}/{method}", Rest);

async Task<IResult> Rest(HttpContext context, string service, string method)
{
    var user = User(context);
    if (user == null)
    {
        return Results.Unauthorized();
    }
    var query = context.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
    switch ($"{service}/{method}")
    {
        case "ValmevioInformerService/IsAdmin":
            return Results.Json(new { IsAdminResult = (bool)user["IsAdmin"] });
        case "ValmevioInformerService/IsSspUser":
            return Results.Json(new { IsSspUserResult = (bool)user["IsSspUser"] });
        case "ValmevioInformerService/GetSettingsByUser":
            return Results.Text(new JsonObject { ["GetSettingsByUserResult"] = user["InformerSettings"].DeepClone() }.ToJsonString(), "application/json");
        case "ValmevioInformerService/ChangeSettings":
            var change = JsonNode.Parse(await Body(context.Request));
            Journal("settings", new { login = (string)user["Login"], change });
            if ((bool)change["IsLogEnabled"] && string.IsNullOrEmpty((string)change["LogPath"]))
            {
                return Results.Json(new { ChangeSettingsResult = new { Success = false, ErrorCode = 1, ErrorMessage = "Не указан путь к файлу лога" } });
            }
            lock (dbLock)
            {
                var db = Load();
                var settings = db["Users"].AsArray().First(u => (string)u["Login"] == (string)user["Login"])["InformerSettings"];
                settings["LogPath"] = (string)change["LogPath"];
                settings["IsLogEnabled"] = (bool)change["IsLogEnabled"];
                Save(db);
            }
            return Results.Json(new { ChangeSettingsResult = new { Success = true, ErrorCode = 0 } });
        case "ValmevioInformerService/GetActivities":
            var userId = Guid.Parse((string)JsonNode.Parse(await Body(context.Request))["userId"]);
            var activities = Load()["Activities"].AsArray()
                .Where(a => Guid.Parse((string)a["Owner"]) == userId && Guid.Parse((string)a["Type"]) == taskType
                    && DateTime.Parse((string)a["StartDate"]) <= DateTime.Now && !closed.Contains(Guid.Parse((string)a["Status"])))
                .Select(a => a.DeepClone());
            return Results.Text(new JsonObject { ["GetActivitiesResult"] = new JsonArray(activities.ToArray()) }.ToJsonString(), "application/json");
        case "ValmevioFileApiService/Upload":
        case "ValmevioEditFilesService/UploadFile":
            using (var file = File.Create(Path.Combine(filesDir, Path.GetFileName(query["fileId"]))))
            {
                await context.Request.Body.CopyToAsync(file);
                Journal("upload", new { service, query, length = file.Length });
            }
            return Results.Json(new { success = true });
        case "ValmevioSignService/UploadSignature":
            var signature = Path.Combine(filesDir, Path.GetFileName(query["FileId"]) + ".sig");
            using (var file = File.Create(signature))
            {
                await context.Request.Body.CopyToAsync(file);
            }
            Journal("signature", new { fileId = query["FileId"], path = signature });
            return Results.Json(new { success = true });
        case "ValmevioSignService/SignError":
        case "ValmevioSignService/VerifyResult":
        case "ValmevioFileApiService/NotifyAboutUpload":
        case "ValmevioFileApiService/NotifyAboutMessage":
        case "ValmevioInformerService/SendMessage":
            Journal(method, new { query, body = JsonNode.Parse(await Body(context.Request)) });
            return Results.Json(new { success = true });
    }
    return Results.NotFound();
}

app.MapPost("/msgHub/negotiate", (HttpContext context) =>
{
    var user = User(context);
    if (!core || user == null)
    {
        return user == null ? Results.Unauthorized() : Results.NotFound();
    }
    var token = Guid.NewGuid().ToString("N");
    hubTokens[token] = (string)user["Login"];
    // The reply carries no availableTransports list, unlike an ASP.NET Core SignalR negotiate
    // response, which names the transports the client may choose from.
    return Results.Json(new { negotiateVersion = 1, connectionId = Guid.NewGuid().ToString("N"), connectionToken = token });
});

app.Map(core ? "/msgHub" : "/0/Nui/ViewModule.aspx.ashx", async context =>
{
    var user = User(context);
    var id = context.Request.Query["id"].ToString();
    if (user == null || !context.WebSockets.IsWebSocketRequest || core && !hubTokens.ContainsKey(id))
    {
        context.Response.StatusCode = user == null ? 401 : 404;
        return;
    }
    await Listen(context, (string)user["Login"]);
});

Console.WriteLine($"BPMSoft stand-in ({(core ? ".NET Core" : ".NET Framework")}), data {dataDir}");
app.Run();
