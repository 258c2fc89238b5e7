/*
 * Wraps a ClientWebSocket so that connecting, receiving and replying to a server close run on a
 * thread-pool task, while all four delegates run on Unity's main thread. Open gets the dispatcher
 * singleton on the calling thread, and the task then connects, queues OnOpen and loops over
 * receives, joining partial frames into one UTF-8 string per message. Each event is queued as a
 * closure in the dispatcher's ConcurrentQueue and run by its Update. The closing flag, shared with
 * Close, keeps OnClosed and OnError from being raised after a local close. Send blocks its caller
 * until the frame is written.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace WebScoketModule
{
    public delegate void OnNDWebSocketOpenDelegate(NDWebSocket webSocket);
    public delegate void OnNDWebSocketMessageDelegate(NDWebSocket webSocket, string message);
    public delegate void OnNDWebSocketErrorDelegate(NDWebSocket webSocket, Exception ex);
    public delegate void OnNDWebSocketClosedDelegate(NDWebSocket webSocket, ushort code, string message);

    /// <summary>
    /// A WebSocket of text frames. Its receive loop queues what happens, and the delegates are
    /// raised on the main loop by NDWebSocketDispatcher: OnError when the open fails or the socket
    /// fails, OnClosed when the server closes.
    /// </summary>
    public class NDWebSocket
    {
        public OnNDWebSocketOpenDelegate OnOpen;
        public OnNDWebSocketMessageDelegate OnMessage;
        public OnNDWebSocketErrorDelegate OnError;
        public OnNDWebSocketClosedDelegate OnClosed;

        private readonly Uri uri;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private volatile bool closing;

        public NDWebSocket(Uri uri)
        {
            this.uri = uri;
        }

        public bool isOpen
        {
            get { return socket.State == WebSocketState.Open; }
        }

        public void Open()
        {
            // The instance is read here on the caller's thread, not inside the task, because the
            // first read creates a GameObject, which Unity allows only on the main thread.
            NDWebSocketDispatcher dispatcher = NDWebSocketDispatcher.Instance;
            // On the thread pool, so that no caller's synchronization context holds the loop.
            Task.Run(() => run(dispatcher));
        }

        /// <summary>
        /// Closes the socket; nothing is raised for it.
        /// </summary>
        public void Close()
        {
            // Set before the close frame goes out, so that when the receive loop sees the server's
            // Close reply or a failed receive, it raises nothing.
            closing = true;
            try
            {
                // The returned task is not awaited, so only exceptions thrown before it is
                // returned reach this catch.
                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception)
            {
            }
        }

        public void Send(string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            // Blocks the calling thread until the message has gone out as one final text frame.
            socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
        }

        private async Task run(NDWebSocketDispatcher dispatcher)
        {
            try
            {
                await socket.ConnectAsync(uri, CancellationToken.None);
            }
            catch (Exception e)
            {
                dispatcher.Enqueue(() => OnError?.Invoke(this, e));
                return;
            }
            dispatcher.Enqueue(() => OnOpen?.Invoke(this));
            // A message longer than 8192 bytes arrives over several receives, which message joins
            // until EndOfMessage.
            byte[] buffer = new byte[8192];
            MemoryStream message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (!closing)
                        {
                            // Answers the server's close with a close of its own before reporting
                            // it.
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                            // A close with status 1000 reports code 1000; a close frame with no
                            // status reports WebSocketCloseStatus.Empty, which is 1005.
                            dispatcher.Enqueue(() => OnClosed?.Invoke(this, (ushort)(result.CloseStatus ?? WebSocketCloseStatus.Empty), result.CloseStatusDescription));
                        }
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        // Decoding only the whole message keeps a multibyte character that is
                        // split between two receives intact.
                        string text = Encoding.UTF8.GetString(message.ToArray());
                        // Empties the stream for the next message; text is already a separate
                        // string, so the queued closure is unaffected.
                        message.SetLength(0);
                        dispatcher.Enqueue(() => OnMessage?.Invoke(this, text));
                    }
                }
            }
            catch (Exception e)
            {
                if (!closing)
                {
                    dispatcher.Enqueue(() => OnError?.Invoke(this, e));
                }
            }
        }
    }

    /// <summary>
    /// Hidden object, created on first use, whose Update raises what the sockets queued.
    /// </summary>
    internal class NDWebSocketDispatcher : MonoBehaviour
    {
        private readonly ConcurrentQueue<Action> events = new ConcurrentQueue<Action>();

        private static NDWebSocketDispatcher m_instance;
        internal static NDWebSocketDispatcher Instance
        {
            get
            {
                // Unity's == also treats a destroyed dispatcher as null, so a new one is created
                // on the next read.
                if (m_instance == null)
                {
                    GameObject obj = new GameObject("NDWebSocket Update Delegator");
                    obj.hideFlags = HideFlags.HideInHierarchy | HideFlags.HideInInspector;
                    // Kept across scene loads so that queued events are still raised.
                    GameObject.DontDestroyOnLoad(obj);
                    m_instance = obj.AddComponent<NDWebSocketDispatcher>();
                }
                return m_instance;
            }
        }

        internal void Enqueue(Action act)
        {
            events.Enqueue(act);
        }

        private void Update()
        {
            // Drains everything queued, including events added while this loop runs.
            while (events.TryDequeue(out Action act))
            {
                // A handler that throws is logged, and the remaining events still run.
                try
                {
                    act();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
        }
    }
}
