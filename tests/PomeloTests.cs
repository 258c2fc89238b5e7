/*
 * Tests the Pomelo client type against a server that each test starts on a free port. The tests
 * cover connect results and events, matching replies to requests, push subscriptions, protobuf
 * bodies driven by a route's proto description, reply timeouts, and connecting again after the
 * server closes the link. ProtoMessage maps its flat fields to the nested JSON shape that its
 * proto description expects. Most tests use the NDGameClient made by the factory; one drives
 * NDPomeloClient directly to see the raw Response.
 */
using System;
using System.Collections.Generic;
using api.hero;
using chat.chatHandler;
using LitJson;
using ServerMsg.Push;
using Servers;
using Xunit;
using TaskInst = ServerMsg.Push.TaskInst;

namespace GameNetClient.Tests
{
    /// <summary>
    /// A request and its reply on a route with protobuf bodies.
    /// </summary>
    public class ProtoMessage : MsgBaseResponse
    {
        public const string Route = "area.heroHandler.echo";
        /// <summary>
        /// This is the proto description for Route: an optional int32 code, a Hero sub-message
        /// holding a name and a double power, repeated sInt32 levels and repeated string names. The
        /// __messages entry defines the Hero type that the hero field uses.
        /// </summary>
        public const string Protos = "{\"" + Route + "\":{" +
            "\"code\":{\"option\":\"optional\",\"type\":\"int32\",\"tag\":1}," +
            "\"request_id\":{\"option\":\"required\",\"type\":\"string\",\"tag\":2}," +
            "\"hero\":{\"option\":\"optional\",\"type\":\"Hero\",\"tag\":3}," +
            "\"levels\":{\"option\":\"repeated\",\"type\":\"sInt32\",\"tag\":4}," +
            "\"names\":{\"option\":\"repeated\",\"type\":\"string\",\"tag\":5}," +
            "\"__messages\":{\"Hero\":{\"name\":{\"option\":\"required\",\"type\":\"string\",\"tag\":1},\"power\":{\"option\":\"optional\",\"type\":\"double\",\"tag\":2}}}}}";

        /// <summary>
        /// heroName and power live inside the nested hero object on the wire, not at the top level.
        /// </summary>
        public string heroName;
        public double power;
        public List<int> levels;
        public List<string> names;

        /// <summary>
        /// Reads the name and power from the nested hero object and the other fields from the top
        /// level, the same layout that Serialize writes.
        /// </summary>
        public override void DeSerialize(JsonData json)
        {
            code = JsonHelper.ReadBaseType<int>(json, "code");
            heroName = JsonHelper.ReadBaseType<string>(json["hero"], "name");
            power = JsonHelper.ReadBaseType<double>(json["hero"], "power");
            levels = JsonHelper.ReadArrayBaseType<int>(json, "levels");
            names = JsonHelper.ReadArrayBaseType<string>(json, "names");
        }

        /// <summary>
        /// Builds the hero sub-object first and then attaches it under "hero", matching the Hero
        /// message in Protos.
        /// </summary>
        public override void Serialize(JsonData json)
        {
            JsonData hero = new JsonData();
            JsonHelper.WriteBaseType(hero, "name", heroName);
            JsonHelper.WriteBaseType(hero, "power", power);
            JsonHelper.WriteJsonData(json, "hero", hero);
            JsonHelper.WriteArrayBaseType(json, "levels", levels);
            JsonHelper.WriteArrayBaseType(json, "names", names);
            JsonHelper.WriteBaseType(json, "code", code);
        }
    }

    public class PomeloTests : IDisposable
    {
        private readonly int port = Frames.FreePort();
        private readonly PomeloServer server;
        private readonly List<INDGameClient> clients = new List<INDGameClient>();

        public PomeloTests()
        {
            server = new PomeloServer(port, 2);
        }

        /// <summary>
        /// Clients are disconnected before the server goes, so no close reaches a later test.
        /// </summary>
        public void Dispose()
        {
            foreach (INDGameClient client in clients)
            {
                client.DisConnect();
            }
            server.Dispose();
        }

        /// <summary>
        /// The cast to the concrete NDGameClient gives tests SetCompressionConfig; only host and
        /// port are passed for this client type.
        /// </summary>
        private NDGameClient Client()
        {
            NDGameClient client = (NDGameClient)NDClientFactory.CreateNDClient(ClientType.Pomelo, "127.0.0.1", port);
            clients.Add(client);
            return client;
        }

        [Fact]
        public void Connect_RaisesOnConnectThenTheCallback()
        {
            NDGameClient client = Client();
            List<string> events = new List<string>();
            client.OnConnect += result => events.Add("OnConnect " + result);
            // The order of the recorded events shows that OnConnect fires before the callback
            // passed to Connect, both with True.
            client.Connect(result => events.Add("callback " + result));

            Assert.True(Frames.Until(() => events.Count == 2));
            Assert.Equal(new[] { "OnConnect True", "callback True" }, events);
            Assert.True(client.IsConnected);
        }

        [Fact]
        public void Connect_NothingListening_CallbackFalseAndUnConnect_RetryConnectsAndCloseReportsOnce()
        {
            // The port is reserved but nothing listens on it until a server is started there
            // further down.
            int laterPort = Frames.FreePort();
            INDGameClient client = NDClientFactory.CreateNDClient(ClientType.Pomelo, "127.0.0.1", laterPort);
            List<ErrorCode> errors = new List<ErrorCode>();
            client.OnErrorConnect += errors.Add;

            Assert.False(Frames.Connect(client));
            Assert.True(Frames.Until(() => errors.Count > 0));
            Assert.Equal(ErrorCode.UnConnect, errors[0]);
            Assert.False(client.IsConnected);
            // A second attempt after a failure again returns false rather than throwing.
            Assert.False(Frames.Connect(client));

            using (PomeloServer later = new PomeloServer(laterPort, 2))
            {
                // The same client instance connects once a server listens, so an earlier failure
                // does not leave it unusable.
                Assert.True(Frames.Connect(client));
                // Errors are cleared so that only those caused by the close below are counted.
                errors.Clear();
                later.CloseClients();
                Assert.True(Frames.Until(() => errors.Count > 0));
                // 300 ms more of frames check that the close is reported only once.
                Frames.For(300);
                Assert.Equal(new[] { ErrorCode.Close }, errors);
            }
        }

        [Fact]
        public void Requests_EachGetTheirOwnReply()
        {
            NDGameClient client = Client();
            Assert.True(Frames.Connect(client));
            ChatHandlerService chat = new ChatHandlerService(client);
            SendResponse first = null, second = null;
            // Two requests are in flight at once; their differing content, toName and scope show
            // that each callback got its own reply. Scope comes back unsigned, hence 1u and 2u.
            chat.SendRequestSend(new SendRequest { from = "a", toName = "b", content = "one", scope = 1 }, response => first = response);
            chat.SendRequestSend(new SendRequest { from = "a", toName = "c", content = "two", scope = 2 }, response => second = response);

            Assert.True(Frames.Until(() => first != null && second != null));
            Assert.Equal(200, first.code);
            Assert.Equal("one", first.content);
            Assert.Equal(1u, first.scope);
            Assert.Equal("c", second.toName);
            Assert.Equal(2u, second.scope);
        }

        [Fact]
        public void Pushes_ReachSubscribersUntilTheyUnsubscribe()
        {
            NDGameClient client = Client();
            Assert.True(Frames.Connect(client));
            HeroService hero = new HeroService(client);
            List<OnHeroPush> pushes = new List<OnHeroPush>();
            Action<OnHeroPush> handler = pushes.Add;
            hero.SubscribeOnHero(handler, "area.hero.onHero");
            hero.SendNotify(new Notify("area.hero.onHero", new OnHeroPush { ucAmount = new List<double> { 1.1 }, arrHeroInfo = "h1" }));
            Assert.True(Frames.Until(() => pushes.Count == 1));
            Assert.Equal("h1", pushes[0].arrHeroInfo);
            Assert.Equal(1.1, pushes[0].ucAmount[0]);

            // After the handler is removed, h2 must not reach it, so the list keeps a single
            // entry.
            hero.UnSubscribeOnHero(handler, "area.hero.onHero");
            hero.SendNotify(new Notify("area.hero.onHero", new OnHeroPush { arrHeroInfo = "h2" }));
            Frames.For(300);
            Assert.Single(pushes);

            // The push classes' own default routes: a null route subscribes on them.
            PushService push = new PushService(client);
            TaskInstListPush tasks = null;
            push.SubscribeTaskInstList(received => tasks = received, null);
            TaskInst task = new TaskInst { taskId = "t-9" };
            // The notify goes to the namespace-qualified class route, which the null-route
            // subscription above must have picked up.
            client.SendNotify(new Notify("ServerMsg.Push.taskInstList", new TaskInstListPush { list = new List<TaskInst> { task } }));
            Assert.True(Frames.Until(() => tasks != null));
            Assert.Equal("t-9", tasks.list[0].taskId);
        }

        [Fact]
        public void CompressionConfig_SendsProtobufAndDecodesTheReply()
        {
            NDGameClient client = Client();
            Assert.True(Frames.Connect(client));
            JsonData protos = JsonMapper.ToObject(ProtoMessage.Protos);
            // The same description serves both directions, for encoding requests and decoding
            // replies.
            client.SetCompressionConfig(protos, protos);
            ProtoMessage reply = null;
            // The stand-in adds "code":200 only to JSON bodies, so the code 7 sent here comes back
            // only if the body went out as protobuf.
            ProtoMessage sent = new ProtoMessage { code = 7, heroName = "héros", power = 2.5, levels = new List<int> { -5, 300 }, names = new List<string> { "x", "y" } };
            client.SendRequest<ProtoMessage>(new Notify(ProtoMessage.Route, sent), response => reply = response);

            Assert.True(Frames.Until(() => reply != null));
            Assert.Equal(7, reply.code);
            Assert.Equal("héros", reply.heroName);
            Assert.Equal(2.5, reply.power);
            Assert.Equal(new[] { -5, 300 }, reply.levels);
            Assert.Equal(new[] { "x", "y" }, reply.names);
        }

        [Fact]
        public void Protobuf_WritesTheWireFormatAndSkipsUnknownTags()
        {
            // A minimal description on route "r" that uses four field kinds: uInt32, sInt32,
            // string and repeated int32.
            JsonData protos = JsonMapper.ToObject("{\"r\":{" +
                "\"id\":{\"option\":\"required\",\"type\":\"uInt32\",\"tag\":1}," +
                "\"delta\":{\"option\":\"optional\",\"type\":\"sInt32\",\"tag\":2}," +
                "\"name\":{\"option\":\"optional\",\"type\":\"string\",\"tag\":3}," +
                "\"ids\":{\"option\":\"repeated\",\"type\":\"int32\",\"tag\":4}}}");
            Pomelo.Protobuf.Protobuf protobuf = new Pomelo.Protobuf.Protobuf(protos, protos);

            byte[] bytes = protobuf.encode("r", JsonMapper.ToObject("{\"id\":150,\"delta\":-2,\"name\":\"testing\",\"ids\":[3,270]}"));
            byte[] expected = { 0x08, 0x96, 0x01, 0x10, 0x03, 0x1a, 0x07, 0x74, 0x65, 0x73, 0x74, 0x69, 0x6e, 0x67, 0x22, 0x03, 0x03, 0x8e, 0x02 };
            // The encoded output is compared byte for byte, so any change in field order or
            // encoding fails here.
            Assert.Equal(expected, bytes);
            // Tag 9 (varint) and tag 10 (length-delimited) are not in the proto.
            Assert.Equal("{\"id\":42}", protobuf.decode("r", new byte[] { 0x48, 0x05, 0x52, 0x01, 0x00, 0x08, 0x2a }).ToJson());
        }

        [Fact]
        public void Request_WhoseReplyHasNoCode_EndsWithMinus999AfterItsTimeout()
        {
            // NDPomeloClient is used directly with its lower-case connect so that the raw Response
            // and its code can be checked.
            NDPomeloClient client = new NDPomeloClient("127.0.0.1", port);
            bool? connected = null;
            client.connect(result => connected = result);
            Assert.True(Frames.Until(() => connected == true));
            JsonData protos = JsonMapper.ToObject(ProtoMessage.Protos);
            client.SetCompressionConfig(protos, protos);
            Response response = null;
            DateTime sentAt = DateTime.Now;
            // The body has no code field, and the 300 passed here is what the elapsed-time check
            // below expects as the lower bound before -999 comes back; 4000 ms is the upper slack.
            client.SendRequest(new Request(ProtoMessage.Route, "{\"names\":[\"x\"]}", 300), reply => response = reply);

            Assert.True(Frames.Until(() => response != null));
            Assert.Equal(-999, response.code);
            Assert.InRange((DateTime.Now - sentAt).TotalMilliseconds, 300, 4000);
            client.DisConnect();
        }

        [Fact]
        public void ServerClose_ReportsCloseAndConnectWorksAgain_DisConnectRaisesOnDisconnect()
        {
            NDGameClient client = Client();
            List<ErrorCode> errors = new List<ErrorCode>();
            int disconnects = 0;
            client.OnErrorConnect += errors.Add;
            client.OnDisconnect += () => disconnects++;
            Assert.True(Frames.Connect(client));

            // A close from the server side must report Close and never UnConnect.
            server.CloseClients();
            Assert.True(Frames.Until(() => errors.Contains(ErrorCode.Close)));
            Assert.False(client.IsConnected);
            Assert.DoesNotContain(ErrorCode.UnConnect, errors);

            // Connecting again after the server closed the link works, and a full request round
            // trip shows the client is usable.
            Assert.True(Frames.Connect(client));
            SendResponse reply = null;
            new ChatHandlerService(client).SendRequestSend(new SendRequest { content = "again" }, response => reply = response);
            Assert.True(Frames.Until(() => reply != null));
            Assert.Equal("again", reply.content);

            // Two DisConnect calls give one OnDisconnect, and the earlier server close did not
            // raise it either, since the count covers the whole test.
            client.DisConnect();
            Assert.False(client.IsConnected);
            client.DisConnect();
            Assert.Equal(1, disconnects);

            // A client that was deliberately disconnected can still connect again and send
            // requests.
            Assert.True(Frames.Connect(client));
            reply = null;
            new ChatHandlerService(client).SendRequestSend(new SendRequest { content = "back" }, response => reply = response);
            Assert.True(Frames.Until(() => reply != null));
            Assert.Equal("back", reply.content);
            client.DisConnect();
        }
    }
}
