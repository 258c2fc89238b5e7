/*
 * Drives the HTTP side of the MqttAndHttp client against a stub HttpUserServer, checking what the
 * client sends and what it parses back. xUnit builds a new instance for each test, so each test
 * gets its own server on a free port, and Dispose stops it. The tests cover hand-serialized and
 * attribute-driven requests, routes, methods, headers, MAC signing with its nonce, the tenant
 * header and 401 error parsing. The last test checks the message when nothing listens. Every
 * request is sent with a callback, and Wait blocks until that callback has run.
 */
using System;
using System.Text.RegularExpressions;
using chat.chatHandler;
using HTTPModule;
using Servers;
using uc.ucuser;
using UserServer.Net;
using Xunit;

namespace GameNetClient.Tests
{
    /// <summary>
    /// An attribute-driven request whose method is not set by its attribute.
    /// </summary>
    [HttpAttribute]
    public class PatchUser : HttpMsgRequest
    {
        /// <summary>
        /// The attribute gives no method, so the constructor sets Patch. This field comes back in
        /// the echo and is checked as "patched".
        /// </summary>
        public string acc_type = "patched";

        public PatchUser()
        {
            method = HTTPMethods.Patch;
        }
    }

    public class HttpTests : IDisposable
    {
        private const string MacKey = "secret-key";
        private readonly int port = Frames.FreePort();
        private readonly HttpUserServer server;

        public HttpTests()
        {
            server = new HttpUserServer(port, MacKey);
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// The MQTT side is never connected: requests go over HTTP alone.
        /// </summary>
        private INDGameClient Client(params object[] rest)
        {
            // The first four arguments are the MQTT host, an unused free port, the HTTP host and
            // the stub's port, and the rest follow in order. For example, Client("token-1",
            // MacKey) gives six arguments.
            object[] args = new object[4 + rest.Length];
            new object[] { "127.0.0.1", Frames.FreePort(), "127.0.0.1", port }.CopyTo(args, 0);
            rest.CopyTo(args, 4);
            return NDClientFactory.CreateNDClient(ClientType.MqttAndHttp, args);
        }

        /// <summary>
        /// The callback stores the response, and null means no answer yet, which is why T must be a
        /// class. Until keeps checking, and a timeout fails the test with "no reply".
        /// </summary>
        private static T Wait<T>(Action<Action<T>> send) where T : class
        {
            T reply = null;
            send(response => reply = response);
            Assert.True(Frames.Until(() => reply != null), "no reply");
            return reply;
        }

        [Fact]
        public void CreateUser_PostsTheSerializedBody()
        {
            UserService users = new UserService(Client());
            // The hand-written request must go out as a POST with a JSON content type to the
            // create_user route.
            CreateUserResponse reply = Wait<CreateUserResponse>(done => users.SendRequestCreateUser(new CreateUserRequest { acc_type = "guest", acc_id = "42" }, done));

            Assert.Equal(200, reply.HttpCode);
            Assert.Null(reply.HttpServerErrorMsg);
            Assert.Equal("POST", server.LastMethod);
            Assert.Equal("/v0.1/api/user/user/actions/create_user", server.LastUrl);
            Assert.StartsWith("application/json", server.LastHeaders["Content-Type"]);
        }

        [Fact]
        public void HandSerialized_GetUsesTheQuery_PutDeleteAndPatchTheBody()
        {
            INDGameClient client = Client();
            foreach (HTTPMethods method in new[] { HTTPMethods.Get, HTTPMethods.Put, HTTPMethods.Delete, HTTPMethods.Patch })
            {
                // The " & " plus the method name must come back unchanged in the echoed acc_type.
                // For GET it travels in the query, and for the other methods in the body.
                CreateUserRequest request = new CreateUserRequest { acc_type = "guest & " + method, acc_id = "42" };
                request.method = method;
                GetUserResponse reply = Wait<GetUserResponse>(done => client.SendRequest(request, done));

                Assert.Equal(200, reply.HttpCode);
                Assert.Equal("guest & " + method, reply.acc_type);
                Assert.Equal(method.ToString().ToUpperInvariant(), server.LastMethod);
            }
            // The route does not depend on the method, so the last request still hit create_user.
            Assert.Equal("/v0.1/api/user/user/actions/create_user", server.LastUrl);
        }

        [Fact]
        public void AttributeDriven_RequestsRouteAfterTheQueryMark()
        {
            INDGameClient client = Client();
            GetUserRequest getUser = new GetUserRequest { v = "v1", accId = 5, d = new inline { k = "k1" } };
            getUser.ccc.Add(new inline { k = "k2", d = "d2" });
            GetUserResponse user = Wait<GetUserResponse>(done => new UserService(client).SendRequestGetUser(getUser, done));
            // Attribute routes arrive after "/?". For GetUser that gives "/?/handler1.ashx", while
            // the user-info route gives "/?handler1.ashx", with no slash.
            Assert.Equal("/?/handler1.ashx", server.LastUrl);
            Assert.Equal(5, user.accId);
            Assert.Equal("k1", user.d.k);
            Assert.Equal("d2", user.ccc[0].d);

            GetUserInfoRequest infoRequest = new GetUserInfoRequest { app_id = "app", room_id = "room", player_id = 9, icon = "i.png" };
            GetUserInfoResponse info = Wait<GetUserInfoResponse>(done => new UcuserService(client).SendRequestGetUserInfo(infoRequest, done));
            Assert.Equal("/?handler1.ashx", server.LastUrl);
            Assert.Equal(9, info.player_id);
            Assert.Equal("room", info.room_id);

            SendRequest chatRequest = new SendRequest { from = "me", toName = "you", content = "v2", scope = 4 };
            SendResponse chat = Wait<SendResponse>(done => new ChatHandlerService(client).SendRequestSend(chatRequest, done));
            // The content "v2" becomes the route's first segment and from=me goes into the query.
            // So /v2/api/user/user/actions/get_user?from=me arrives after "/?".
            Assert.Equal("/?/v2/api/user/user/actions/get_user?from=me", server.LastUrl);
            Assert.Equal("me", chat.from);
            Assert.Equal(4u, chat.scope);

            GetUserResponse patched = Wait<GetUserResponse>(done => client.SendRequest(new PatchUser(), done));
            Assert.Equal("PATCH", server.LastMethod);
            Assert.Equal("patched", patched.acc_type);
        }

        /// <summary>
        /// The milliseconds part of the last request's MAC nonce.
        /// </summary>
        private long Nonce()
        {
            // The regex takes the digits before the colon in nonce="digits:xxxxxxxx".
            return long.Parse(Regex.Match(server.LastHeaders["Authorization"], "nonce=\"(\\d+):").Groups[1].Value);
        }

        [Fact]
        public void MacSigning_AcceptedWithTheKey_401WithAnother_NonceOffsetByUcTime()
        {
            CreateUserRequest request = new CreateUserRequest { acc_type = "guest" };
            CreateUserResponse signed = Wait<CreateUserResponse>(done => Client("token-1", MacKey).SendRequest(request, done));
            Assert.Equal(200, signed.HttpCode);
            // The header must carry the token as id, a nonce made of digits, a colon and eight
            // word characters, and a quoted mac.
            Assert.Matches("^MAC id=\"token-1\",nonce=\"\\d+:\\w{8}\",mac=\"[^\"]+\"$", server.LastHeaders["Authorization"]);
            long plainNonce = Nonce();

            // A wrong key makes the server answer 401. Its error body must be parsed into
            // HttpErrorInfo with code, message and request_id, and the message must also appear in
            // HttpServerErrorMsg.
            GetUserInfoResponse refused = Wait<GetUserInfoResponse>(done => new UcuserService(Client("token-1", "wrong-key")).SendRequestGetUserInfo(new GetUserInfoRequest(), done));
            Assert.Equal(401, refused.HttpCode);
            Assert.Contains("mac does not match", refused.HttpServerErrorMsg);
            Assert.Equal("UNAUTHORIZED", refused.HttpErrorInfo.code);
            Assert.Equal("mac does not match", refused.HttpErrorInfo.message);
            Assert.NotNull(refused.HttpErrorInfo.request_id);

            // The tenth argument is a time one hour back. The nonce's milliseconds should then be
            // about 3,600,000 lower than the earlier plain nonce, with a minute of slack either
            // way.
            string hourAgo = DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss");
            INDGameClient offset = Client("token-1", MacKey, "user", "pass", "tenant-1", hourAgo);
            Assert.Equal(200, Wait<CreateUserResponse>(done => offset.SendRequest(request, done)).HttpCode);
            Assert.InRange(plainNonce - Nonce(), 3600000 - 60000, 3600000 + 60000);
        }

        [Fact]
        public void Headers_TokenAloneTenantAndCallerHeadersAreSent()
        {
            CreateUserRequest request = new CreateUserRequest();
            request.headers.Add("X-Caller", "caller-1");
            // With these three extra arguments, Authorization must be the raw token and not a MAC
            // header. Headers added to the request must be forwarded unchanged.
            Wait<CreateUserResponse>(done => Client("raw-token", "user", "pass").SendRequest(request, done));
            Assert.Equal("raw-token", server.LastHeaders["Authorization"]);
            Assert.Equal("caller-1", server.LastHeaders["X-Caller"]);

            Wait<CreateUserResponse>(done => Client("raw-token", MacKey, "user", "pass", "tenant-9").SendRequest(new CreateUserRequest(), done));
            // The ninth argument is sent as the TenantId header.
            Assert.Equal("tenant-9", server.LastHeaders["TenantId"]);
        }

        [Fact]
        public void NoServer_HandlerStillRunsWithTheNotFoundMessage()
        {
            // Both ports come from FreePort and nothing listens on them. Hand-written and
            // attribute-driven requests must both still call their handler, carrying the "can not
            // found the server!!" text.
            INDGameClient client = NDClientFactory.CreateNDClient(ClientType.MqttAndHttp, "127.0.0.1", Frames.FreePort(), "127.0.0.1", Frames.FreePort());
            CreateUserResponse hand = Wait<CreateUserResponse>(done => new UserService(client).SendRequestCreateUser(new CreateUserRequest(), done));
            Assert.Equal("can not found the server!!", hand.HttpServerErrorMsg);
            GetUserInfoResponse auto = Wait<GetUserInfoResponse>(done => new UcuserService(client).SendRequestGetUserInfo(new GetUserInfoRequest(), done));
            Assert.Equal("can not found the server!!", auto.HttpServerErrorMsg);
        }
    }
}
