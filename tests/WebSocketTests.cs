/*
 * Tests the WebSocket client type against a server that each test starts and that records the
 * frames it receives. The tests cover connecting and binding the client id, a failed connect, an
 * echoed request, push subscriptions, and both a clean close and an abort from the server side.
 * The Client helper passes a user id to the factory and tracks each client so Dispose can
 * disconnect it before the server goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using api.hero;
using chat.chatHandler;
using LitJson;
using Servers;
using Xunit;

namespace GameNetClient.Tests
{
    public class WebSocketTests : IDisposable
    {
        private readonly int port = Frames.FreePort();
        private readonly WsServer server;
        private readonly List<INDGameClient> clients = new List<INDGameClient>();

        public WebSocketTests()
        {
            server = new WsServer(port);
        }

        public void Dispose()
        {
            foreach (INDGameClient client in clients)
            {
                client.DisConnect();
            }
            server.Dispose();
        }

        private INDGameClient Client(string userId = "player-7")
        {
            // For this client type the fourth factory argument is the user id that is later sent
            // as clientId.
            INDGameClient client = NDClientFactory.CreateNDClient(ClientType.WebSocket, "127.0.0.1", port, userId);
            clients.Add(client);
            return client;
        }

        [Fact]
        public void Connect_RaisesOnConnectAndBindsTheClientId()
        {
            INDGameClient client = Client("player-7");
            bool? onConnect = null;
            client.OnConnect += result => onConnect = result;

            Assert.True(Frames.Connect(client));
            Assert.True(onConnect);
            Assert.True(client.IsConnected);
            // The first frame the server records must be the bind. Its content is a JSON string
            // inside the JSON frame, so it is parsed a second time to read clientId.
            Assert.True(Frames.Until(() => server.Frames.Count > 0));
            JsonData bind = JsonMapper.ToObject(server.Frames.First());
            Assert.Equal("bindClientId", bind["route"].AsString);
            Assert.Equal(0, bind["request"].AsInt);
            Assert.Equal("player-7", JsonMapper.ToObject(bind["content"].AsString)["clientId"].AsString);
        }

        [Fact]
        public void Connect_NothingListening_CallbackFalseAndUnConnect()
        {
            // Nothing listens on this fresh port, and the client is made directly rather than
            // through the tracking helper.
            INDGameClient client = NDClientFactory.CreateNDClient(ClientType.WebSocket, "127.0.0.1", Frames.FreePort(), "p");
            List<ErrorCode> errors = new List<ErrorCode>();
            bool? onConnect = null;
            client.OnErrorConnect += errors.Add;
            client.OnConnect += result => onConnect = result;

            Assert.False(Frames.Connect(client));
            // A failed connect still raises OnConnect, with false, along with exactly one
            // UnConnect.
            Assert.False(onConnect);
            Assert.Equal(new[] { ErrorCode.UnConnect }, errors);
            Assert.False(client.IsConnected);
        }

        [Fact]
        public void Request_GetsTheEchoedReplyWithCode200()
        {
            INDGameClient client = Client();
            Assert.True(Frames.Connect(client));
            SendResponse reply = null;
            new ChatHandlerService(client).SendRequestSend(new SendRequest { from = "a", toName = "b", content = "hello", scope = 6 }, response => reply = response);

            Assert.True(Frames.Until(() => reply != null));
            Assert.Equal(200, reply.code);
            Assert.Equal("hello", reply.content);
            // Scope comes back unsigned, hence 6u.
            Assert.Equal(6u, reply.scope);
        }

        [Fact]
        public void Pushes_ReachSubscribersUntilTheyUnsubscribe()
        {
            INDGameClient client = Client();
            Assert.True(Frames.Connect(client));
            HeroService hero = new HeroService(client);
            List<OnHeroPush> pushes = new List<OnHeroPush>();
            Action<OnHeroPush> handler = pushes.Add;
            // Subscribed without a route; the notifies below use "api.hero.OnHero", the route this
            // default subscription must listen on.
            hero.SubscribeOnHero(handler);
            hero.SendNotify(new Notify("api.hero.OnHero", new OnHeroPush { arrHeroInfo = "h1", ucAmount = new List<double> { 1.1 } }));
            Assert.True(Frames.Until(() => pushes.Count == 1));
            Assert.Equal("h1", pushes[0].arrHeroInfo);
            Assert.Equal(1.1, pushes[0].ucAmount[0]);

            hero.UnSubscribeOnHero(handler);
            hero.SendNotify(new Notify("api.hero.OnHero", new OnHeroPush { arrHeroInfo = "h2" }));
            Frames.For(300);
            Assert.Single(pushes);
        }

        [Fact]
        public void ServerCloseOrDrop_ReportsCloseAndConnectWorksAgain_DisConnectRaisesOnDisconnect()
        {
            INDGameClient client = Client();
            List<ErrorCode> errors = new List<ErrorCode>();
            int disconnects = 0;
            client.OnErrorConnect += errors.Add;
            client.OnDisconnect += () => disconnects++;
            Assert.True(Frames.Connect(client));

            // A clean close from the server reports one Close and leaves the client disconnected.
            server.CloseClients();
            Assert.True(Frames.Until(() => errors.Count > 0));
            Assert.Equal(new[] { ErrorCode.Close }, errors);
            Assert.False(client.IsConnected);

            Assert.True(Frames.Connect(client));
            // An abort also reports Close. The errors list is never cleared, so it now holds two
            // entries.
            server.AbortClients();
            Assert.True(Frames.Until(() => errors.Count > 1));
            Assert.Equal(new[] { ErrorCode.Close, ErrorCode.Close }, errors);
            Assert.False(client.IsConnected);

            Assert.True(Frames.Connect(client));
            Assert.True(client.IsConnected);
            client.DisConnect();
            // The count stays at 1: neither the server close nor the abort raised OnDisconnect,
            // only the DisConnect call did.
            Assert.Equal(1, disconnects);
            Assert.False(client.IsConnected);
        }
    }
}
