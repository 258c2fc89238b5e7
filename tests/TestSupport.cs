using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GameNetClient;
using LitJson;
using UnityEngine;
using Xunit;

// The library keeps static singletons (timer manager, cache, socket counter, closed event).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GameNetClient.Tests
{
    internal static class Frames
    {
        /// <summary>
        /// Runs engine frames until done() holds; false after the timeout.
        /// </summary>
        public static bool Until(Func<bool> done, int timeoutMs = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                EngineLoop.RunFrame();
                if (done())
                {
                    return true;
                }
                Thread.Sleep(5);
            }
            return false;
        }

        /// <summary>
        /// Runs engine frames for a while, for checks that nothing arrives.
        /// </summary>
        public static void For(int milliseconds)
        {
            Until(() => false, milliseconds);
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Connects through the client's own Connect and waits for the callback.
        /// </summary>
        public static bool Connect(INDGameClient client)
        {
            bool? result = null;
            client.Connect(connected => result = connected);
            Assert.True(Until(() => result != null), "no connect result");
            return result.Value;
        }
    }

    /// <summary>
    /// A notify whose body is a message's own Serialize output, on the given route.
    /// </summary>
    internal class Notify : MsgBaseRequest
    {
        private readonly MsgBase body;

        public Notify(string route, MsgBase body)
        {
            this.route = route;
            this.body = body;
        }

        public override void Serialize(JsonData json)
        {
            body.Serialize(json);
        }
    }
}
