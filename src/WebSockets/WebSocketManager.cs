/*
 * Wraps a single ClientWebSocket: ConnectAsync opens it, Send and Receive move whole UTF-8 text
 * messages, and either CloseAsync or a close from the broker ends it. The webSocket field is the
 * current socket. A receive raises OnWebSocketClosed only while its socket is still current, so a
 * close started locally raises only OnClosed.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalvaBex.Common;

namespace CalvaBex.WebSockets
{
    /// <summary>
    /// One client WebSocket to the broker at a time. Connect, send and receive use the token of
    /// the source handed in by SetCancelSource.
    /// </summary>
    public class WebSocketManager
    {
        ClientWebSocket webSocket;
        /// <summary>
        /// This source is never cancelled unless it is replaced; a cancellation makes pending calls
        /// throw OperationCanceledException, which Receive does not catch.
        /// </summary>
        CancellationTokenSource cancelSource = new CancellationTokenSource();

        /// <summary>CloseAsync closed the socket.</summary>
        public event Action OnClosed;

        /// <summary>The broker closed the socket, or the link dropped while receiving.</summary>
        public event Action OnWebSocketClosed;

        public void SetCancelSource(CancellationTokenSource source)
        {
            cancelSource = source;
        }

        public async Task<bool> ConnectAsync(string url)
        {
            ClientWebSocket socket = new ClientWebSocket();
            // Set before the handshake so CloseAsync can reach a socket that is still connecting;
            // a failed handshake throws instead of returning false.
            webSocket = socket;
            await socket.ConnectAsync(new Uri(url), cancelSource.Token);
            return socket.State == WebSocketState.Open;
        }

        public async Task CloseAsync()
        {
            ClientWebSocket socket = webSocket;
            if (socket == null)
                return;
            // Cleared first, so a receive still pending on this socket does not report it as
            // closed by the broker.
            webSocket = null;
            if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
            {
                try
                {
                    // CancellationToken.None lets the close frame go out even after the shared
                    // source is cancelled; this sends the frame without waiting for the broker's
                    // reply.
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                }
                catch (Exception ex)
                {
                    LogWriter.Error("Error closing the websocket: " + ex.Message);
                }
            }
            socket.Dispose();
            // Raised even when sending the close frame failed.
            OnClosed?.Invoke();
        }

        public async Task Send(string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            // Requires a connected socket; ClientWebSocket allows one send at a time, so Send
            // calls must not overlap.
            await webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancelSource.Token);
        }

        /// <summary>
        /// One whole text message, or null once the socket is closed.
        /// </summary>
        public async Task<string> Receive()
        {
            ClientWebSocket socket = webSocket;
            if (socket == null || socket.State != WebSocketState.Open)
                return null;
            byte[] buffer = new byte[8192];
            using (MemoryStream message = new MemoryStream())
            {
                try
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        // Large messages arrive in pieces: a 20000-byte message needs at least
                        // three reads of this 8192-byte buffer.
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancelSource.Token);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closed by broker", CancellationToken.None);
                            ReportClosed(socket);
                            return null;
                        }
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                }
                catch (WebSocketException ex)
                {
                    LogWriter.Error("Websocket link dropped: " + ex.Message);
                    ReportClosed(socket);
                    return null;
                }
                // Decoded only after all pieces are joined, so a multi-byte character split
                // between pieces still decodes correctly.
                return Encoding.UTF8.GetString(message.ToArray());
            }
        }

        void ReportClosed(ClientWebSocket socket)
        {
            if (socket == webSocket)
                OnWebSocketClosed?.Invoke();
        }

        public WebSocketState GetCurrentState()
        {
            // None when no socket is current, whether before the first connect or after
            // CloseAsync.
            return webSocket == null ? WebSocketState.None : webSocket.State;
        }
    }
}
