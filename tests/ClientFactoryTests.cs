/*
 * Covers three things: how NDClientFactory builds each client type from a loose argument list, the
 * first-save-wins cache in GameClientCacheMgr, and two behaviours of the Unity main loop. The
 * main-loop tests check that PomeloTimerManager loads a config whose log flag switches
 * GameTool.Log on, and that EngineLoop.Quit, with no frame run, disconnects live clients. Those
 * tests wait on Frames.Until and start stub servers on ports from Frames.FreePort.
 */
using System;
using System.IO;
using Xunit;

namespace GameNetClient.Tests
{
    public class ClientFactoryTests
    {
        [Fact]
        public void CreateNDClient_BuildsEachTypeFromItsArguments()
        {
            // The port is passed here as the string "3010" and read back as the int 3010, while
            // the cache test passes an int, so both forms are accepted.
            INDGameClient pomelo = NDClientFactory.CreateNDClient(ClientType.Pomelo, "127.0.0.1", "3010");
            Assert.IsType<NDGameClient>(pomelo);
            Assert.Equal("127.0.0.1", pomelo.ConnectServerIp);
            Assert.Equal(3010, pomelo.ConnectServerport);

            // Only these counts are valid for MqttAndHttp, and args[..count] takes the first count
            // items. With 4 the client gets MQTT host and port plus HTTP host and port, with 9 it
            // adds the tenant, and with 10 it adds the time string. Anything not passed reads back
            // as an empty string.
            foreach (int count in new[] { 4, 6, 7, 8, 9, 10 })
            {
                object[] args = { "mq.host", 1883, "http.host", "80", "token", "key", "user", "pass", "tenant", "2026-01-01 00:00:00" };
                NDMqGameClient client = Assert.IsType<NDMqGameClient>(NDClientFactory.CreateNDClient(ClientType.MqttAndHttp, args[..count]));
                Assert.Equal(ClientType.MqttAndHttp, client.GetClientType());
                Assert.Equal("mq.host", client.ConnectServerIp);
                // The HTTP port also arrives as a string, "80", and is parsed to 80.
                Assert.Equal(80, client.HttpServerPort);
                Assert.Equal(count >= 9 ? "tenant" : "", client._TenantId);
                Assert.Equal(count == 10 ? "2026-01-01 00:00:00" : "", client._UcTime);
            }

            // A WebSocket client needs a third argument after ip and port, here "player-1".
            INDGameClient ws = NDClientFactory.CreateNDClient(ClientType.WebSocket, "127.0.0.1", 3011, "player-1");
            Assert.Equal(ClientType.WebSocket, ws.GetClientType());
            Assert.Equal(3011, ws.ConnectServerport);
        }

        [Fact]
        public void CreateNDClient_WrongArgumentCountThrows()
        {
            // A wrong count throws a plain Exception, not a derived type. Its message names the
            // type, or for MqttAndHttp lists the allowed counts, so five arguments fail. The
            // expected text mixes full-width and ASCII commas and must match exactly.
            Assert.Contains("Pomelo", Assert.Throws<Exception>(() => NDClientFactory.CreateNDClient(ClientType.Pomelo, "127.0.0.1")).Message);
            Assert.Contains("4，6，7,8,9,10", Assert.Throws<Exception>(() => NDClientFactory.CreateNDClient(ClientType.MqttAndHttp, "a", 1, "b", 2, "c")).Message);
            Assert.Contains("WebSocket", Assert.Throws<Exception>(() => NDClientFactory.CreateNDClient(ClientType.WebSocket, "127.0.0.1", 1)).Message);
        }

        [Fact]
        public void CacheMgr_FirstSaveWinsAndDeleteReturnsTheClient()
        {
            GameClientCacheMgr cache = GameClientCacheMgr.GetInstance();
            INDGameClient first = NDClientFactory.CreateNDClient(ClientType.Pomelo, "127.0.0.1", 1);
            INDGameClient second = NDClientFactory.CreateNDClient(ClientType.Pomelo, "127.0.0.1", 2);
            // The second save under the same key does not replace the first client.
            cache.SaveCacheClient(first, "cache-test");
            cache.SaveCacheClient(second, "cache-test");

            // A fresh GetInstance call sees the same entry, so the manager is shared. Delete
            // returns the removed client once, then null.
            Assert.Same(first, GameClientCacheMgr.GetInstance().GetCacheClient("cache-test"));
            Assert.Same(first, cache.DelCacheClient("cache-test"));
            Assert.Null(cache.GetCacheClient("cache-test"));
            Assert.Null(cache.DelCacheClient("cache-test"));
        }
    }

    public class MainLoopTests
    {
        [Fact]
        public void Frames_LoadTheConfigAndLogWhenItsFlagIsTrue()
        {
            PomeloTimerManager manager = PomeloTimerManager.Instance;
            // The config is not there straight away, so the test waits until it is set. It then
            // needs its "log" entry to be true.
            Assert.True(Frames.Until(() => manager.config != null));
            Assert.True(manager.config["log"].AsBool);

            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is swapped so that GameTool.Log's line can be read. The finally block
            // restores it so a failed assert cannot leave later tests writing into this
            // StringWriter.
            Console.SetOut(output);
            try
            {
                GameTool.Log("config-log-check");
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("#########config-log-check", output.ToString());
        }

        [Fact]
        public void ApplicationQuit_DisconnectsEveryClient()
        {
            int pomeloPort = Frames.FreePort();
            int wsPort = Frames.FreePort();
            using (new Servers.PomeloServer(pomeloPort, 2))
            using (new Servers.WsServer(wsPort))
            {
                INDGameClient pomelo = NDClientFactory.CreateNDClient(ClientType.Pomelo, "127.0.0.1", pomeloPort);
                INDGameClient ws = NDClientFactory.CreateNDClient(ClientType.WebSocket, "127.0.0.1", wsPort, "quitter");
                // Both clients count into one total, so two means each fired OnDisconnect exactly
                // once.
                int disconnects = 0;
                pomelo.OnDisconnect += () => disconnects++;
                ws.OnDisconnect += () => disconnects++;
                Assert.True(Frames.Connect(pomelo));
                Assert.True(Frames.Connect(ws));

                // Quit sends OnApplicationQuit to every registered component and runs no frame.
                // The count is checked straight after, so the disconnects must happen inside that
                // call.
                UnityEngine.EngineLoop.Quit();

                Assert.Equal(2, disconnects);
                Assert.False(ws.IsConnected);
            }
        }
    }
}
