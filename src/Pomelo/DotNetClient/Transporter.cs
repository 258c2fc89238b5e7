/*
 * Frames packages on one TCP socket. send writes a 4-byte header and then the body under a lock,
 * so that concurrent writers do not interleave their frames. receive runs on the background thread
 * started by start; it reads a header, then the body, and passes each package to processer,
 * logging processer's exceptions and reading on. close sets state to closed first, so the reader
 * then exits quietly. Without that mark, an end of stream calls onClosed and raises
 * OnSocketClosedEvent, and a socket exception calls onError.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Pomelo.DotNetClient
{
    /// <summary>
    /// Writes packages to the socket, and reads them off it on its own thread: 1 byte type, 3 bytes
    /// big-endian body length, then the body.
    /// </summary>
    public class Transporter
    {
        /// <summary>
        /// Raised when the server closes the connection.
        /// </summary>
        public static event Action<string> OnSocketClosedEvent;

        private readonly TcpClient client;
        private readonly Action<Package> processer;
        private readonly Action<string> onError;
        private readonly Action onClosed;
        private volatile TransportState state = TransportState.readHead;

        internal Transporter(TcpClient client, Action<Package> processer, Action<string> onError, Action onClosed)
        {
            this.client = client;
            this.processer = processer;
            this.onError = onError;
            this.onClosed = onClosed;
        }

        internal void start()
        {
            new Thread(receive) { IsBackground = true }.Start();
        }

        internal void send(PackageType type, byte[] body)
        {
            // For example, a 300-byte body gets the header bytes type, 0x00, 0x01, 0x2C; three
            // length bytes allow at most 16777215 bytes.
            byte[] buffer = new byte[body.Length + 4];
            buffer[0] = (byte)type;
            buffer[1] = (byte)(body.Length >> 16);
            buffer[2] = (byte)(body.Length >> 8);
            buffer[3] = (byte)body.Length;
            Buffer.BlockCopy(body, 0, buffer, 4, body.Length);
            // Heartbeats from the timer thread and requests from callers share this lock, so each
            // frame is written whole.
            lock (this)
            {
                client.GetStream().Write(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        /// Closes the socket without raising anything.
        /// </summary>
        internal void close()
        {
            // State is marked closed before the socket closes, so the end of stream or exception
            // that the reader then sees counts as deliberate.
            state = TransportState.closed;
            client.Close();
        }

        private void receive()
        {
            byte[] head = new byte[4];
            try
            {
                while (state != TransportState.closed)
                {
                    // readHead and readBody only record progress; the loop tests for closed alone.
                    state = TransportState.readHead;
                    if (!read(head))
                    {
                        break;
                    }
                    state = TransportState.readBody;
                    // A zero length yields an empty body, which read fills at once; this is the
                    // case for heartbeats and the acknowledgement.
                    byte[] body = new byte[(head[1] << 16) | (head[2] << 8) | head[3]];
                    if (!read(body))
                    {
                        break;
                    }
                    try
                    {
                        processer(new Package((PackageType)head[0], body));
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                    }
                }
                // Reached when read hit the end of the stream while the transporter was not closed
                // on purpose.
                if (state != TransportState.closed)
                {
                    close();
                    onClosed();
                    OnSocketClosedEvent?.Invoke("The server closed the connection.");
                }
            }
            catch (Exception e)
            {
                if (state != TransportState.closed)
                {
                    close();
                    onError(e.Message);
                }
            }
        }

        /// <summary>
        /// Fills the buffer; false when the server closed the connection first.
        /// </summary>
        private bool read(byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                // Read may return fewer bytes than requested, so the loop keeps going; a count of
                // 0 means the peer closed the connection.
                int count = client.GetStream().Read(buffer, offset, buffer.Length - offset);
                if (count == 0)
                {
                    return false;
                }
                offset += count;
            }
            return true;
        }
    }
}
