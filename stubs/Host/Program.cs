// Stand-in for the CalvaBex host program on a host PC, for running and testing LanmeVex on this
// machine; not the real host program.
// Usage: Host [--broker ws://localhost:8765] [--user testuser] [--token testtoken] [--name HOST1]
//             [--server-url wss://localhost:8443/session] [--features enableFT,enableChat]
//             [--not-ready] [--notify-port 47810]
// Connects to the broker as host PH_<name> (os "1"). A startHost is answered with startViewer:
// the server URL given here, useSSL from its scheme, enableUDP and udpSwitchingDelay as the viewer
// asked and the features given here; with --not-ready it is answered with hostNotReady. What
// CalvaBexNotifier sends to the notify port is printed.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

var options = new Dictionary<string, string>
{
    ["broker"] = "ws://localhost:8765", ["user"] = "testuser", ["token"] = "testtoken", ["name"] = "HOST1",
    ["server-url"] = "wss://localhost:8443/session", ["features"] = "", ["notify-port"] = "47810",
};
bool notReady = false;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--not-ready")
        notReady = true;
    else
        options[args[i].TrimStart('-')] = args[++i];
}
string user = options["user"], machineId = "PH_" + options["name"], serverUrl = options["server-url"];

_ = Task.Run(PrintNotifications);

using var socket = new ClientWebSocket();
await socket.ConnectAsync(new Uri($"{options["broker"]}/proxy/remotehosts?username={Uri.EscapeDataString(user)}&action=connect&conn_type=PH" +
    $"&machine_id={Uri.EscapeDataString(machineId)}&host_name={Uri.EscapeDataString(options["name"])}&host_os=1&token={Uri.EscapeDataString(options["token"])}"), CancellationToken.None);
Console.WriteLine($"host {machineId} connected{(notReady ? " (not ready)" : "")}");

string? message;
while ((message = await WebSocketText.Receive(socket)) != null)
{
    Console.WriteLine("received: " + message);
    var json = JsonNode.Parse(message)!.AsObject();
    if ((string?)json["error_code"] != null)
        return 1;
    if ((string?)json["message_details"]?["command"] != "startHost")
        continue;
    var asked = json["message_details"]!["params"]!;
    var parameters = new JsonObject();
    if (!notReady)
    {
        parameters["serverUrl"] = serverUrl;
        parameters["useSSL"] = (serverUrl.StartsWith("wss:") || serverUrl.StartsWith("https:")) ? "true" : "false";
        parameters["enableUDP"] = (string?)asked["enableUDP"];
        parameters["udpSwitchingDelay"] = (string?)asked["udpSwitchingDelay"];
        foreach (var feature in options["features"].Split(',', StringSplitOptions.RemoveEmptyEntries))
            parameters[feature] = "true";
    }
    var reply = new JsonObject
    {
        ["message_type"] = "MESSAGE_TO",
        ["to_machine_id"] = (string?)json["from_machine_id"],
        ["to_username"] = user,
        ["message_details"] = new JsonObject { ["command"] = notReady ? "hostNotReady" : "startViewer", ["params"] = parameters },
    };
    Console.WriteLine("sending: " + reply.ToJsonString());
    await WebSocketText.Send(socket, reply.ToJsonString());
}
Console.WriteLine("broker closed the link");
return 0;

async Task PrintNotifications()
{
    try
    {
        using var notifications = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(options["notify-port"])));
        while (true)
        {
            var datagram = await notifications.ReceiveAsync();
            Console.WriteLine("notifier: " + Encoding.UTF8.GetString(datagram.Buffer));
        }
    }
    catch (SocketException ex)
    {
        Console.WriteLine("notify port: " + ex.Message);
    }
}
