// Stand-in for the CalvaBex broker (the server that relays between viewers and hosts), for running
// and testing LanmeVex on this machine; not the real broker.
// Usage: Broker [port] [token]  (defaults 8765 and testtoken, as RegistrationData.TestData)
// A WebSocket server on loopback at /proxy/remotehosts. A connection with another token gets the
// error 406 and is closed. Each username's hosts (conn_type PH) are kept; every viewer of that
// username gets the host list when it connects and whenever a host comes (status "1") or goes
// ("0"). A MESSAGE_TO goes to the connection whose machine id is to_machine_id, with
// from_machine_id set to the sender's.
using System.Net;
using System.Net.WebSockets;
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
string token = args.Length > 1 ? args[1] : "testtoken";

var connections = new List<Connection>();
var hostsByUser = new Dictionary<string, Dictionary<string, JsonObject>>();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"broker listening on port {port}");

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(context));
}

async Task Serve(HttpListenerContext context)
{
    var query = context.Request.QueryString;
    if (!context.Request.IsWebSocketRequest || context.Request.Url!.AbsolutePath != "/proxy/remotehosts")
    {
        context.Response.StatusCode = 404;
        context.Response.Close();
        return;
    }
    var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
    var connection = new Connection(socket, query["username"] ?? "", query["conn_type"] ?? "", query["machine_id"] ?? "");
    Console.WriteLine($"{connection.Type} {connection.MachineId} of {connection.User} connected");
    if (query["token"] != token)
    {
        await connection.Send(new JsonObject { ["error_code"] = "406", ["error_message"] = "Invalid token" }.ToJsonString());
        await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "Invalid token", CancellationToken.None);
        return;
    }
    bool isHost = connection.Type == "PH";
    lock (connections)
    {
        connections.Add(connection);
        if (isHost)
            HostsOf(connection.User)[connection.MachineId] = new JsonObject
            {
                ["machine_id"] = connection.MachineId,
                ["host_name"] = query["host_name"] ?? connection.MachineId,
                ["host_os"] = query["host_os"] ?? "1",
                ["host_status"] = "1",
            };
    }
    if (isHost)
        await SendHostLists(connection.User);
    else
        await connection.Send(HostList(connection.User));
    try
    {
        string? message;
        while ((message = await WebSocketText.Receive(socket)) != null)
            await Relay(connection, message);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{connection.MachineId}: {ex.Message}");
    }
    Console.WriteLine($"{connection.MachineId} gone");
    lock (connections)
    {
        connections.Remove(connection);
        if (isHost)
            HostsOf(connection.User)[connection.MachineId]["host_status"] = "0";
    }
    if (isHost)
        await SendHostLists(connection.User);
}

async Task Relay(Connection from, string message)
{
    var json = JsonNode.Parse(message)!.AsObject();
    if ((string?)json["message_type"] != "MESSAGE_TO")
        return;
    Connection? to;
    lock (connections)
        to = connections.Find(c => c.MachineId == (string?)json["to_machine_id"]);
    Console.WriteLine($"MESSAGE_TO from {from.MachineId} to {(string?)json["to_machine_id"]}{(to == null ? " (not connected)" : "")}");
    if (to == null)
        return;
    json["from_machine_id"] = from.MachineId;
    await to.Send(json.ToJsonString());
}

Dictionary<string, JsonObject> HostsOf(string user)
{
    if (!hostsByUser.TryGetValue(user, out var hosts))
        hostsByUser[user] = hosts = new Dictionary<string, JsonObject>();
    return hosts;
}

string HostList(string user)
{
    lock (connections)
        return new JsonObject { ["host_details"] = new JsonArray(HostsOf(user).Values.Select(h => h.DeepClone()).ToArray()) }.ToJsonString();
}

async Task SendHostLists(string user)
{
    List<Connection> viewers;
    lock (connections)
        viewers = connections.FindAll(c => c.User == user && c.Type == "PV");
    string list = HostList(user);
    foreach (var viewer in viewers)
        await viewer.Send(list);
}

class Connection(WebSocket socket, string user, string type, string machineId)
{
    readonly SemaphoreSlim sendLock = new(1);
    public string User => user;
    public string Type => type;
    public string MachineId => machineId;

    public async Task Send(string text)
    {
        await sendLock.WaitAsync();
        try
        {
            await WebSocketText.Send(socket, text);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"send to {machineId} failed: {ex.Message}");
        }
        finally
        {
            sendLock.Release();
        }
    }
}
