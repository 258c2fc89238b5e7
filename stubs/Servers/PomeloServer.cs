// Stand-in for a Pomelo game server (a game's server is not rebuilt), written on its own: TCP on
// 127.0.0.1 with the Pomelo package and message framing. It answers the handshake (code 200, the
// given heartbeat, no route dict) and heartbeats, answers each request with the same id and its
// body echoed with "code":200 added (a body that is not a JSON object comes back as it came), and
// pushes each notify's body back to that client on the notify's route.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Servers
{
    public class PomeloServer : IDisposable
    {
        private const byte HANDSHAKE = 1, HEARTBEAT = 3, DATA = 4;
        private const int REQUEST = 0, NOTIFY = 1, RESPONSE = 2, PUSH = 3;

        private readonly TcpListener listener;
        private readonly int heartbeat;
        private readonly List<TcpClient> clients = new List<TcpClient>();

        public PomeloServer(int port, int heartbeat)
        {
            this.heartbeat = heartbeat;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closes every client's connection; the server goes on listening.
        /// </summary>
        public void CloseClients()
        {
            lock (clients)
            {
                foreach (TcpClient client in clients)
                {
                    client.Client.Shutdown(SocketShutdown.Both);
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
            CloseClients();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                lock (clients)
                {
                    clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            try
            {
                byte[] head;
                while ((head = Read(stream, 4)) != null)
                {
                    byte[] body = Read(stream, (head[1] << 16) | (head[2] << 8) | head[3]);
                    if (head[0] == HANDSHAKE)
                    {
                        Send(stream, HANDSHAKE, Encoding.UTF8.GetBytes("{\"code\":200,\"sys\":{\"heartbeat\":" + heartbeat + "}}"));
                    }
                    else if (head[0] == HEARTBEAT)
                    {
                        Send(stream, HEARTBEAT, new byte[0]);
                    }
                    else if (head[0] == DATA)
                    {
                        Answer(stream, body);
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (clients)
            {
                clients.Remove(client);
            }
            client.Close();
        }

        private void Answer(NetworkStream stream, byte[] message)
        {
            int type = message[0] >> 1;
            int offset = 1;
            while (type == REQUEST && message[offset++] >= 0x80)
            {
            }
            byte[] id = message[1..offset];
            byte[] route = message[offset..(offset + 1 + message[offset])];
            byte[] body = message[(offset + 1 + message[offset])..];
            // A Pomelo server hands a request to the handler its route names, and hands a notify
            // to a handler without sending anything back; this stub ignores the route for a
            // request and replies from the body alone, and sends a notify straight back as a push.
            if (type == REQUEST)
            {
                Send(stream, DATA, Concat(new byte[] { RESPONSE << 1 }, id, Reply(body)));
            }
            else if (type == NOTIFY)
            {
                Send(stream, DATA, Concat(new byte[] { PUSH << 1 }, route, body));
            }
        }

        private static byte[] Reply(byte[] body)
        {
            try
            {
                JsonObject json = JsonNode.Parse(body).AsObject();
                json["code"] = 200;
                return Encoding.UTF8.GetBytes(json.ToJsonString());
            }
            catch (Exception)
            {
                return body;
            }
        }

        private void Send(NetworkStream stream, byte type, byte[] body)
        {
            byte[] head = { type, (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length };
            lock (stream)
            {
                stream.Write(Concat(head, body));
            }
        }

        private static byte[] Concat(params byte[][] parts)
        {
            MemoryStream all = new MemoryStream();
            foreach (byte[] part in parts)
            {
                all.Write(part);
            }
            return all.ToArray();
        }

        private static byte[] Read(NetworkStream stream, int length)
        {
            byte[] buffer = new byte[length];
            int offset = 0;
            while (offset < length)
            {
                int count = stream.Read(buffer, offset, length - offset);
                if (count == 0)
                {
                    return null;
                }
                offset += count;
            }
            return buffer;
        }
    }
}
