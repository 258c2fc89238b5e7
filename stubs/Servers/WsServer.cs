// Stand-in for the WebSocket game server (a game's server is not rebuilt): WebSocket on 127.0.0.1.
// Frames from the client are {"route", "request": message type, "content": JSON text}. A request
// (0) is answered with {"type":2,"content":{...the content's fields...,"code":200}}; a notify (1)
// is pushed back to that client as {"type":3,"route","content":{"code":200,"data":{...}}}.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Servers
{
    public class WsServer : IDisposable
    {
        /// <summary>
        /// Every frame received, as text.
        /// </summary>
        public readonly ConcurrentQueue<string> Frames = new ConcurrentQueue<string>();

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<WebSocket, HttpListenerResponse> sockets = new Dictionary<WebSocket, HttpListenerResponse>();

        public WsServer(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(Accept);
        }

        /// <summary>
        /// Closes every client's connection with a close frame; the server goes on listening.
        /// </summary>
        public void CloseClients()
        {
            List<Task> closing = new List<Task>();
            lock (sockets)
            {
                foreach (WebSocket socket in sockets.Keys)
                {
                    closing.Add(socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "server closed", CancellationToken.None));
                }
            }
            try
            {
                Task.WaitAll(closing.ToArray(), 2000);
            }
            catch (AggregateException)
            {
                // A client that was closing its side at the same moment.
            }
        }

        /// <summary>
        /// Drops every client's connection with no close frame; the server goes on listening.
        /// </summary>
        public void AbortClients()
        {
            lock (sockets)
            {
                foreach (KeyValuePair<WebSocket, HttpListenerResponse> pair in sockets)
                {
                    pair.Key.Abort();
                    pair.Value.Abort();
                }
            }
        }

        public void Dispose()
        {
            CloseClients();
            listener.Close();
        }

        private async Task Accept()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }
                WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                lock (sockets)
                {
                    sockets.Add(socket, context.Response);
                }
                Serve(socket);
            }
        }

        private async void Serve(WebSocket socket)
        {
            byte[] buffer = new byte[8192];
            MemoryStream message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (socket.State == WebSocketState.CloseReceived)
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        }
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        string text = Encoding.UTF8.GetString(message.ToArray());
                        message.SetLength(0);
                        Frames.Enqueue(text);
                        string reply = Reply(JsonNode.Parse(text));
                        if (reply != null)
                        {
                            await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(reply)), WebSocketMessageType.Text, true, CancellationToken.None);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (sockets)
            {
                sockets.Remove(socket);
            }
        }

        private static string Reply(JsonNode frame)
        {
            JsonObject content = JsonNode.Parse((string)frame["content"]).AsObject();
            int type = (int)frame["request"];
            if (type == 0)
            {
                content["code"] = 200;
                return new JsonObject { ["type"] = 2, ["content"] = content }.ToJsonString();
            }
            if (type == 1)
            {
                JsonObject push = new JsonObject { ["code"] = 200, ["data"] = content };
                return new JsonObject { ["type"] = 3, ["route"] = (string)frame["route"], ["content"] = push }.ToJsonString();
            }
            return null;
        }
    }
}
