/*
 * Implements the Pomelo client protocol over a Transporter. connect opens TCP on a background
 * thread and sends the handshake; onHandshake then loads the route dictionary and the heartbeat
 * period, sends the acknowledgement and switches to working. request stores its callback and route
 * under a new id; decodeMessage uses the stored route to decode the matching response, and
 * onMessage removes and runs the callback, while pushes go to the handlers registered with on.
 * Bodies are JSON text unless SetCompressionConfig listed the route, in which case they are
 * protobuf. The callbacks lock guards the state, the pending requests and the timer, while
 * handlers has its own lock; send needs the transporter created by connect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LitJson;

namespace Pomelo.DotNetClient
{
    /// <summary>
    /// Pomelo protocol client over TCP: handshake, heartbeats, requests, notifies and pushes.
    /// Callbacks and events run on the socket's own threads.
    /// </summary>
    public class PomeloClient
    {
        /// <summary>
        /// The handshake package's body, sent as its UTF-8 bytes.
        /// </summary>
        private const string HANDSHAKE = "{\"sys\":{\"type\":\"dotnet\",\"version\":\"0.3.0\"},\"user\":{}}";

        /// <summary>
        /// A connect that fails, or a socket error while connected.
        /// </summary>
        public event Action<string> OnException;
        /// <summary>
        /// The socket is connected; the handshake follows.
        /// </summary>
        public event Action OnConnect;
        /// <summary>
        /// The server kicked the client, or heartbeats went unanswered.
        /// </summary>
        public event Action OnDisconnect;

        private readonly string host;
        private readonly int port;
        private Transporter transporter;
        /// <summary>
        /// Moves from closed to handshaking once the socket connects, then to working after a
        /// successful handshake reply; stop puts it back to closed.
        /// </summary>
        private ProtocolState state = ProtocolState.closed;
        private Action<JsonData> handshakeCallback;
        private Timer heartbeatTimer;
        /// <summary>
        /// The heartbeat period in seconds, taken from the handshake reply; 0 means no timer is
        /// created.
        /// </summary>
        private int heartbeat;
        /// <summary>
        /// Updated on every incoming package; onHeartbeat measures silence from this time.
        /// </summary>
        private DateTime lastReceived;

        /// <summary>
        /// Incremented before each use, so the first request id is 1.
        /// </summary>
        private uint reqId;
        /// <summary>
        /// callbacks and requestRoutes share the same ids; request fills both, and onMessage and
        /// stop empty them together.
        /// </summary>
        private readonly Dictionary<uint, Action<JsonData>> callbacks = new Dictionary<uint, Action<JsonData>>();
        private readonly Dictionary<uint, string> requestRoutes = new Dictionary<uint, string>();
        private readonly Dictionary<string, Action<JsonData>> handlers = new Dictionary<string, Action<JsonData>>();

        /// <summary>
        /// Filled from the handshake dict; a route found here is sent as a 2-byte code, and
        /// codeToRoute maps incoming codes back to route names.
        /// </summary>
        private readonly Dictionary<string, int> routeToCode = new Dictionary<string, int>();
        private readonly Dictionary<int, string> codeToRoute = new Dictionary<int, string>();
        private Protobuf.Protobuf protobuf;
        private JsonData serverProtos;
        private JsonData clientProtos;

        public PomeloClient(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        /// <summary>
        /// Bodies of routes in clientProtos are sent protobuf-encoded from now on; responses and
        /// pushes of routes in serverProtos are decoded from protobuf.
        /// </summary>
        public void SetCompressionConfig(JsonData serverProtos, JsonData clientProtos)
        {
            this.serverProtos = serverProtos;
            this.clientProtos = clientProtos;
            protobuf = new Protobuf.Protobuf(clientProtos, serverProtos);
        }

        /// <summary>
        /// Opens the socket on a new thread, then runs the handshake; callback gets the server's
        /// handshake reply.
        /// </summary>
        public void connect(Action<JsonData> callback)
        {
            handshakeCallback = callback;
            // connect returns at once; every outcome arrives later through the events or the
            // handshake callback.
            new Thread(() =>
            {
                TcpClient client = new TcpClient();
                try
                {
                    client.Connect(host, port);
                }
                catch (Exception e)
                {
                    // On a failed connect the handshake callback is never called; only OnException
                    // is raised.
                    client.Close();
                    OnException?.Invoke(e.Message);
                    return;
                }
                // The transporter and state are set under the same lock that stop takes.
                lock (callbacks)
                {
                    transporter = new Transporter(client, processPackage, onTransportError, stop);
                    state = ProtocolState.handshaking;
                    lastReceived = DateTime.Now;
                }
                OnConnect?.Invoke();
                // The reader thread starts before the handshake is sent; the server's reply is
                // then handled on that thread by processPackage.
                transporter.start();
                try
                {
                    send(PackageType.PKG_HANDSHAKE, Encoding.UTF8.GetBytes(HANDSHAKE));
                }
                catch (Exception e)
                {
                    disconnect();
                    OnException?.Invoke(e.Message);
                }
            }) { IsBackground = true }.Start();
        }

        public void request(string route, JsonData msg, Action<JsonData> callback)
        {
            uint id;
            lock (callbacks)
            {
                id = ++reqId;
                callbacks[id] = callback;
                requestRoutes[id] = route;
            }
            send(PackageType.PKG_DATA, encodeMessage(MessageType.MSG_REQUEST, id, route, msg));
        }

        public void notify(string route, JsonData msg)
        {
            send(PackageType.PKG_DATA, encodeMessage(MessageType.MSG_NOTIFY, 0, route, msg));
        }

        public void on(string route, Action<JsonData> handler)
        {
            lock (handlers)
            {
                // When the route has no handler yet, current is null and null + handler is just
                // the handler; adding the same handler twice makes it run twice.
                handlers.TryGetValue(route, out Action<JsonData> current);
                handlers[route] = current + handler;
            }
        }

        public void off(string route, Action<JsonData> handler)
        {
            lock (handlers)
            {
                if (handlers.TryGetValue(route, out Action<JsonData> current))
                {
                    // Removing the last handler leaves a null entry, which onMessage treats as
                    // having no handler.
                    handlers[route] = current - handler;
                }
            }
        }

        /// <summary>
        /// Closes the socket and stops heartbeats; no event is raised.
        /// </summary>
        public void disconnect()
        {
            // stop runs before the socket closes, and Transporter.close marks the transport
            // closed, so the reader thread exits without calling onClosed or onError.
            stop();
            transporter?.close();
        }

        private void stop()
        {
            lock (callbacks)
            {
                state = ProtocolState.closed;
                heartbeatTimer?.Dispose();
                heartbeatTimer = null;
                // Pending request callbacks are dropped without being invoked, so requests still
                // outstanding at disconnect never get a reply.
                callbacks.Clear();
                requestRoutes.Clear();
            }
        }

        private void onTransportError(string message)
        {
            stop();
            OnException?.Invoke(message);
        }

        private void send(PackageType type, byte[] body)
        {
            transporter.send(type, body);
        }

        private void processPackage(Package package)
        {
            // Every package, heartbeats included, refreshes the liveness time.
            lastReceived = DateTime.Now;
            if (package.type == PackageType.PKG_HANDSHAKE)
            {
                onHandshake(JsonMapper.ToObject(Encoding.UTF8.GetString(package.body)));
            }
            else if (package.type == PackageType.PKG_DATA)
            {
                onMessage(decodeMessage(package.body));
            }
            else if (package.type == PackageType.PKG_KICK)
            {
                // On a kick the client disconnects first, so the transport raises nothing, and
                // only then raises OnDisconnect.
                disconnect();
                OnDisconnect?.Invoke();
            }
        }

        private void onHandshake(JsonData reply)
        {
            // The reply must contain code 200; a missing code or any other value disconnects and
            // puts the reply's JSON into the exception message.
            if (reply == null || !reply.ContainsKey("code") || reply["code"].AsInt != 200)
            {
                disconnect();
                OnException?.Invoke("Handshake failed: " + (reply == null ? "" : reply.ToJson()));
                return;
            }
            JsonData sys = reply.ContainsKey("sys") ? reply["sys"] : null;
            if (sys != null && sys.ContainsKey("dict"))
            {
                IDictionary dict = sys["dict"];
                foreach (string route in dict.Keys)
                {
                    // For example, a dict of {"chat.chatHandler.send": 3} yields
                    // routeToCode["chat.chatHandler.send"] = 3 and codeToRoute[3] =
                    // "chat.chatHandler.send".
                    routeToCode[route] = ((JsonData)dict[route]).AsInt;
                    codeToRoute[routeToCode[route]] = route;
                }
            }
            heartbeat = sys != null && sys.ContainsKey("heartbeat") ? sys["heartbeat"].AsInt : 0;
            // The acknowledgement is sent before the state becomes working.
            send(PackageType.PKG_HANDSHAKE_ACK, new byte[0]);
            lock (callbacks)
            {
                state = ProtocolState.working;
                if (heartbeat > 0)
                {
                    // The timer first fires one period after the handshake and then repeats; a
                    // heartbeat of 3 fires every 3000 ms.
                    heartbeatTimer = new Timer(onHeartbeat, null, heartbeat * 1000, heartbeat * 1000);
                }
            }
            // Runs on the reader thread after the state is working, so the callback can already
            // issue requests.
            handshakeCallback?.Invoke(reply);
        }

        /// <summary>
        /// Sends a heartbeat, or drops the link when nothing came for twice the period.
        /// </summary>
        private void onHeartbeat(object unused)
        {
            if (state != ProtocolState.working)
            {
                return;
            }
            // With a heartbeat of 3, the check runs every 3 s and drops the link once more than 6
            // s have passed since the last package. Silence can therefore last up to about 9 s
            // before it is detected.
            if ((DateTime.Now - lastReceived).TotalSeconds > heartbeat * 2)
            {
                disconnect();
                OnDisconnect?.Invoke();
                return;
            }
            try
            {
                send(PackageType.PKG_HEARTBEAT, new byte[0]);
            }
            catch (Exception e)
            {
                disconnect();
                OnException?.Invoke(e.Message);
            }
        }

        private void onMessage(Message message)
        {
            if (message == null)
            {
                return;
            }
            Action<JsonData> callback = null;
            if (message.type == MessageType.MSG_RESPONSE)
            {
                lock (callbacks)
                {
                    // Remove takes the callback out and returns it in one step; the route entry
                    // for that id is dropped alongside it.
                    callbacks.Remove(message.id, out callback);
                    requestRoutes.Remove(message.id);
                }
            }
            else if (message.type == MessageType.MSG_PUSH)
            {
                lock (handlers)
                {
                    handlers.TryGetValue(message.route, out callback);
                }
            }
            // The callback runs outside both locks, so it can call request, on or off without
            // blocking on them.
            callback?.Invoke(message.data);
        }

        /// <summary>
        /// flag (type &lt;&lt; 1 | route compressed), id as base-128 varint for requests, route as a
        /// 2-byte code from the handshake dict or as length and UTF-8 text, then the body.
        /// </summary>
        private byte[] encodeMessage(MessageType type, uint id, string route, JsonData msg)
        {
            List<byte> buffer = new List<byte>();
            bool compressed = routeToCode.ContainsKey(route);
            // The message type sits above bit 0; bit 0 is set when the route is sent as a dict
            // code.
            buffer.Add((byte)(((int)type << 1) | (compressed ? 1 : 0)));
            if (type == MessageType.MSG_REQUEST)
            {
                do
                {
                    // A base-128 varint with the low group first; for example, id 300 is encoded
                    // as 0xAC 0x02.
                    byte b = (byte)(id & 0x7f);
                    id >>= 7;
                    buffer.Add(id == 0 ? b : (byte)(b | 0x80));
                } while (id != 0);
            }
            if (compressed)
            {
                // The route code is written big-endian, high byte first.
                buffer.Add((byte)(routeToCode[route] >> 8));
                buffer.Add((byte)routeToCode[route]);
            }
            else
            {
                byte[] routeBytes = Encoding.UTF8.GetBytes(route);
                // The route length is stored in a single byte in front of the UTF-8 text.
                buffer.Add((byte)routeBytes.Length);
                buffer.AddRange(routeBytes);
            }
            // Uses protobuf only when SetCompressionConfig was called and the route is listed in
            // clientProtos; otherwise the body is the message's JSON text.
            if (protobuf != null && clientProtos != null && clientProtos.ContainsKey(route))
            {
                buffer.AddRange(protobuf.encode(route, msg));
            }
            else
            {
                buffer.AddRange(Encoding.UTF8.GetBytes(msg.ToJson()));
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// A response takes the route of its request, to choose its decoder; null for a response
        /// to no known request.
        /// </summary>
        private Message decodeMessage(byte[] body)
        {
            int offset = 1;
            MessageType type = (MessageType)(body[0] >> 1);
            uint id = 0;
            // Only requests and responses carry an id; for notifies and pushes the route follows
            // the flag byte directly.
            if (type == MessageType.MSG_RESPONSE || type == MessageType.MSG_REQUEST)
            {
                int shift = 0;
                byte b;
                do
                {
                    b = body[offset++];
                    id |= (uint)(b & 0x7f) << shift;
                    shift += 7;
                } while (b >= 0x80);
            }
            string route;
            if (type == MessageType.MSG_RESPONSE)
            {
                lock (callbacks)
                {
                    // A response whose id has no pending request, for example after stop cleared
                    // the tables, returns null, and onMessage ignores it.
                    if (!requestRoutes.TryGetValue(id, out route))
                    {
                        return null;
                    }
                }
            }
            else if ((body[0] & 1) == 1)
            {
                // The code is read big-endian; a code missing from the dict throws, and
                // Transporter.receive catches the exception and logs it.
                route = codeToRoute[(body[offset] << 8) | body[offset + 1]];
                offset += 2;
            }
            else
            {
                route = Encoding.UTF8.GetString(body, offset + 1, body[offset]);
                offset += 1 + body[offset];
            }
            // Whatever follows the flag, the id and the route is the payload.
            byte[] payload = new byte[body.Length - offset];
            Buffer.BlockCopy(body, offset, payload, 0, payload.Length);
            JsonData data;
            if (protobuf != null && serverProtos != null && serverProtos.ContainsKey(route))
            {
                data = protobuf.decode(route, payload);
            }
            else
            {
                data = JsonMapper.ToObject(Encoding.UTF8.GetString(payload));
            }
            return new Message(type, id, route, data);
        }
    }
}
