/*
 * Tests the MQTT-and-HTTP client type against a broker that each test starts on its own free
 * loopback port and that accepts the user "player" with password "pass-1". Every client comes from
 * the Client helper, which records it so Dispose can disconnect it before the broker is disposed.
 * Connect results come from Frames.Connect, which pumps engine frames until the connect callback
 * fires. Later checks pump frames with Frames.Until or Frames.For, because the results being
 * asserted arrive while those frames run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using api.hero;
using Servers;
using Xunit;

namespace GameNetClient.Tests
{
    public class MqttTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets a fresh port and
        /// broker.
        /// </summary>
        private readonly int port = Frames.FreePort();
        /// <summary>
        /// Not readonly because one test disposes the broker partway through and sets it to null;
        /// the null-conditional call in Dispose then skips it.
        /// </summary>
        private MqttBroker broker;
        private readonly List<INDGameClient> clients = new List<INDGameClient>();

        public MqttTests()
        {
            broker = new MqttBroker(port, "player", "pass-1");
        }

        /// <summary>
        /// Clients are disconnected first, so the broker does not outlive them or drop them during
        /// teardown.
        /// </summary>
        public void Dispose()
        {
            foreach (INDGameClient client in clients)
            {
                client.DisConnect();
            }
            broker?.Dispose();
        }

        /// <summary>
        /// With its defaults, the helper targets the test broker with the right password; a null
        /// mqttPort means the broker's port. The HTTP host, port 80, token and key are fixed
        /// arguments that no test here checks.
        /// </summary>
        private INDGameClient Client(string host = "127.0.0.1", int? mqttPort = null, string password = "pass-1")
        {
            INDGameClient client = NDClientFactory.CreateNDClient(ClientType.MqttAndHttp, host, mqttPort ?? port, "127.0.0.1", 80, "token", "key", "player", password);
            clients.Add(client);
            return client;
        }

        [Fact]
        public void Connect_WithCredentials_RaisesOnConnectAndCallsBackTrue()
        {
            INDGameClient client = Client();
            bool? onConnect = null;
            client.OnConnect += result => onConnect = result;

            Assert.True(Frames.Connect(client));
            Assert.True(onConnect);
            Assert.True(client.IsConnected);
            // A second client on the same broker with the wrong password must get false from its
            // connect callback.
            Assert.False(Frames.Connect(Client(password: "wrong")));
        }

        [Fact]
        public void Connect_NoBrokerOrUnknownHost_CallbackFalseAndUnConnect()
        {
            // These are two ways to fail: a free port where nothing listens, and a host in the
            // reserved .invalid domain that never resolves. Each must report exactly one UnConnect
            // and stay disconnected.
            foreach (INDGameClient client in new[] { Client(mqttPort: Frames.FreePort()), Client("no-such-host.invalid") })
            {
                List<ErrorCode> errors = new List<ErrorCode>();
                client.OnErrorConnect += errors.Add;
                Assert.False(Frames.Connect(client));
                Assert.Equal(new[] { ErrorCode.UnConnect }, errors);
                Assert.False(client.IsConnected);
            }
        }

        [Fact]
        public void Topics_ReachEveryHandlerUntilAllUnsubscribe()
        {
            INDGameClient client = Client();
            Assert.True(Frames.Connect(client));
            HeroService hero = new HeroService(client);
            List<OnHeroPush> first = new List<OnHeroPush>();
            List<OnHeroPush> second = new List<OnHeroPush>();
            Action<OnHeroPush> firstHandler = first.Add;
            Action<OnHeroPush> secondHandler = second.Add;
            // Both handlers go on the same topic, so one push must reach each of them.
            hero.SubscribeOnHero(firstHandler, "game/hero");
            hero.SubscribeOnHero(secondHandler, "game/hero");

            hero.SendNotify(new Notify("game/hero", new OnHeroPush { arrHeroInfo = "h1", ucAmount = new List<double> { 1.1 } }));
            Assert.True(Frames.Until(() => first.Count == 1 && second.Count == 1));
            // The sent push sets no code, so the 200 seen here is filled in on the way to the
            // handler.
            Assert.Equal(200, first[0].code);
            Assert.Equal("h1", second[0].arrHeroInfo);

            // h2 is queued for the main loop before the handlers go; h3 comes after.
            hero.SendNotify(new Notify("game/hero", new OnHeroPush { arrHeroInfo = "h2" }));
            // SpinUntil runs no engine frames, so h2 stays in the timer manager's queue while both
            // handlers are removed below.
            Assert.True(SpinWait.SpinUntil(() => PomeloTimerManager.Instance.AllPushsInvokes.Count > 0, 5000));
            hero.UnSubscribeOnHero(firstHandler, "game/hero");
            hero.UnSubscribeOnHero(secondHandler, "game/hero");
            hero.SendNotify(new Notify("game/hero", new OnHeroPush { arrHeroInfo = "h3" }));
            // Console output is captured while the queued h2 and the later h3 are handled with no
            // handler left on the topic; that handling must not print a KeyNotFoundException. The
            // finally block restores the console even if the frames throw.
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Frames.For(300);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.DoesNotContain("KeyNotFoundException", output.ToString());
            // Each list still holds only h1, so neither h2 nor h3 reached a handler.
            Assert.Single(first);
            Assert.Single(second);
        }

        [Fact]
        public void SubscribeAndNotify_WhileNotConnected_Throw()
        {
            INDGameClient client = Client();
            HeroService hero = new HeroService(client);
            // Before connecting, both subscribe and notify throw a plain Exception with this exact
            // message.
            Assert.Equal("mqtt connection status is unConnect", Assert.Throws<Exception>(() => hero.SubscribeOnHero(push => { }, "game/hero")).Message);
            Assert.Equal("mqtt connection status is unConnect", Assert.Throws<Exception>(() => hero.SendNotify(new Notify("game/hero", new OnHeroPush()))).Message);
        }

        [Fact]
        public void BrokerStop_ReportsCloseOnce_DisConnectRaisesOnDisconnectOnly()
        {
            INDGameClient leaving = Client();
            INDGameClient dropped = Client();
            List<ErrorCode> leavingErrors = new List<ErrorCode>();
            List<ErrorCode> droppedErrors = new List<ErrorCode>();
            int disconnects = 0;
            leaving.OnErrorConnect += leavingErrors.Add;
            leaving.OnDisconnect += () => disconnects++;
            dropped.OnErrorConnect += droppedErrors.Add;
            Assert.True(Frames.Connect(leaving));
            Assert.True(Frames.Connect(dropped));

            // OnDisconnect is counted right after DisConnect returns, with no frames pumped in
            // between.
            leaving.DisConnect();
            Assert.Equal(1, disconnects);
            Assert.False(leaving.IsConnected);

            // Disposing the broker drops the client that is still connected. After the first
            // error, 300 ms more of frames check that only one Close arrives. The client that left
            // earlier must get no error at all.
            broker.Dispose();
            broker = null;
            Assert.True(Frames.Until(() => droppedErrors.Count > 0));
            Frames.For(300);
            Assert.Equal(new[] { ErrorCode.Close }, droppedErrors);
            Assert.False(dropped.IsConnected);
            Assert.Empty(leavingErrors);
        }
    }
}
