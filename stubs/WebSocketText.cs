// Part of the stand-ins in stubs/ (broker and host): whole text messages over a WebSocket.
using System.Net.WebSockets;
using System.Text;

static class WebSocketText
{
    /// <summary>One whole text message, or null once the other side has closed.</summary>
    public static async Task<string?> Receive(WebSocket socket)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }

    public static Task Send(WebSocket socket, string text)
    {
        return socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
    }
}
