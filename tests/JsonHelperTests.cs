/*
 * Tests the JSON layer in three groups. The first is hand-written Serialize/DeSerialize on push
 * and chat messages, each round-tripped through JSON text. The second is JsonHelper's readers and
 * Vector3 writers on nested text, nullables, large numbers and missing keys. The third is
 * attribute-driven AutoSerialize/AutoDeSerialize: how Get, Post, Path and Body attributes and
 * field names set the method, route, query and body keys. ItemQuery and TagList are local request
 * types for the GET path-and-query case and for a list renamed by Body.
 */
using System.Collections.Generic;
using api.hero;
using chat.chatHandler;
using HTTPModule;
using LitJson;
using ServerMsg.Push;
using uc.ucuser;
using TaskInst = ServerMsg.Push.TaskInst;
using UnityEngine;
using UserServer.Net;
using Xunit;

namespace GameNetClient.Tests
{
    /// <summary>
    /// The {id} in the route is filled from the field marked Path("id"). On GET the plain field
    /// page goes into the query, so id 7 and page 2 give "/items/7?page=2" with an empty body.
    /// </summary>
    [Get("/items/{id}")]
    public class ItemQuery : HttpMsgRequest
    {
        [Path("id")]
        public string id;
        public int page;
    }

    /// <summary>
    /// Body("tags") renames the list's key, so the default one-item list is sent as {"tags":["a"]}.
    /// </summary>
    [Post("/tags")]
    public class TagList : HttpMsgRequest
    {
        [Body("tags")]
        public List<string> tagList = new List<string> { "a" };
    }

    public class JsonHelperTests
    {
        /// <summary>
        /// Serialize, write as JSON text, read back and DeSerialize into a fresh T.
        /// </summary>
        private static T RoundTrip<T>(MsgBase message) where T : MsgBase, new()
        {
            // Going through ToJson and ToObject means the copy is read from parsed text, not from
            // the JsonData objects that Serialize built.
            JsonData json = new JsonData();
            message.Serialize(json);
            T copy = new T();
            copy.DeSerialize(JsonMapper.ToObject(json.ToJson()));
            return copy;
        }

        [Fact]
        public void MessageClasses_RoundTripThroughJsonText()
        {
            TaskInst task = new TaskInst { id = 1, roleId = 2, taskId = "t-1", finish = 1, taskNodeId = "n-1", taskNodeStatus = 3, taskNodeStartTime = 4 };
            TaskInstListPush list = RoundTrip<TaskInstListPush>(new TaskInstListPush { list = new List<TaskInst> { task }, route = "r" });
            Assert.Equal("t-1", list.list[0].taskId);
            Assert.Equal(4, list.list[0].taskNodeStartTime);
            Assert.Equal("r", list.route);

            UnlockTaskListPush unlock = RoundTrip<UnlockTaskListPush>(new UnlockTaskListPush { arrTaskId = new List<string> { "a", "b" }, arrTaskInstId = new List<int> { 5 } });
            Assert.Equal(new[] { "a", "b" }, unlock.arrTaskId);
            Assert.Equal(new[] { 5 }, unlock.arrTaskInstId);

            Assert.Equal("n-1", RoundTrip<TaskInstUpdatePush>(new TaskInstUpdatePush { inst = task }).inst.taskNodeId);

            ContentInfo content = RoundTrip<ContentInfo>(new ContentInfo { content = "hi", targetId = new List<int> { 7, 8 }, imageId = new List<string> { "i" }, messageId = 9, templetId = 10 });
            Assert.Equal(new[] { 7, 8 }, content.targetId);
            Assert.Equal(10, content.templetId);

            // The values cover a negative double, 200 in the uint-style field auint and 0.5 in the
            // field bbool.
            OnHeroPush hero = RoundTrip<OnHeroPush>(new OnHeroPush { ucAmount = new List<double> { 1.1, -2.5 }, arrHeroInfo = "h", auint = 200, bbool = 0.5f });
            Assert.Equal(new[] { 1.1, -2.5 }, hero.ucAmount);
            Assert.Equal(200, hero.auint);
            Assert.Equal(0.5f, hero.bbool);

            // 3000000000 is beyond int's range, so playerId must round-trip as an unsigned value.
            SendResponse response = RoundTrip<SendResponse>(new SendResponse { playerId = 3000000000, scope = 2, toName = "to", content = "c", from = "f" });
            Assert.Equal(3000000000u, response.playerId);
            Assert.Equal(2u, response.scope);
            Assert.Equal("f", response.from);

            SendRequest send = new SendRequest { from = "f" };
            // The type is spelled out because plain TaskInst means the push type through the alias
            // above.
            send.list.Add(new chat.chatHandler.TaskInst { taskId = "c-1", finish = 1 });
            SendRequest sendCopy = RoundTrip<SendRequest>(send);
            Assert.Equal("c-1", Assert.Single(sendCopy.list).taskId);
            Assert.Equal("f", sendCopy.from);
        }

        [Fact]
        public void Readers_HandleNestedText_Nullables_Vectors_AndMissingKeys()
        {
            // "inner" is JSON stored as a string with escaped quotes and \r\n, and ReadJsonData
            // must parse it into an object. "big" is beyond int's range.
            JsonData json = JsonMapper.ToObject("{\"inner\":\"{\\\"a\\\":1,\\r\\n\\\"b\\\":[2]}\",\"n\":1.1,\"big\":5000000000,\"flag\":true,\"text\":\"x\",\"list\":[1,2]}");
            JsonData inner = JsonHelper.ReadJsonData(json, "inner");
            Assert.Equal(1, inner["a"].AsInt);
            Assert.Equal(2, JsonHelper.ReadArrayBaseType<int>(inner, "b")[0]);
            Assert.Null(JsonHelper.ReadJsonData(json, "missing"));

            // The missing-key cases differ by reader. The nullable reader gives null. ReadBaseType
            // gives the default passed in (9) or the type's default (0). ReadArrayBaseType gives
            // null on a non-array, while ReadArrayClass gives an empty list on a missing key.
            Assert.Equal(1.1, JsonHelper.ReadNullableBaseType<double>(json, "n"));
            Assert.Null(JsonHelper.ReadNullableBaseType<int>(json, "missing"));
            Assert.Equal(5000000000L, JsonHelper.ReadBaseType<long>(json, "big"));
            Assert.True(JsonHelper.ReadBaseType<bool>(json, "flag"));
            Assert.Equal(9, JsonHelper.ReadBaseType(json, "missing", 9));
            Assert.Equal(0, JsonHelper.ReadBaseType<int>(json, "missing"));
            Assert.Null(JsonHelper.ReadArrayBaseType<int>(json, "text"));
            Assert.Empty(JsonHelper.ReadArrayClass<TaskInst>(json, "missing"));

            // The Vector3 writers are read back from text. For a missing key, ReadVector3 returns
            // the default it was given, so x is 7.
            JsonData vectors = new JsonData();
            JsonHelper.WriteVector3(vectors, "pos", new Vector3(1.5f, -2f, 3f));
            JsonHelper.WriteArrayVector3(vectors, "path", new List<Vector3> { new Vector3(1, 2, 3), new Vector3(4, 5, 6) });
            JsonData read = JsonMapper.ToObject(vectors.ToJson());
            Assert.Equal(-2f, JsonHelper.ReadVector3(read, "pos").y);
            Assert.Equal(6f, JsonHelper.ReadArrayVector3(read, "path")[1].z);
            Assert.Equal(7f, JsonHelper.ReadVector3(read, "missing", new Vector3(7, 7, 7)).x);
        }

        [Fact]
        public void AutoSerialize_ChatRequest_MethodRouteQueryBodyAndPath()
        {
            // from is query-encoded, so "me & you" becomes me%20%26%20you, and content "v1"
            // becomes the route's first segment. Neither goes into the body. toName is written as
            // "abc", and teanId and scope keep their names.
            SendRequest request = new SendRequest { from = "me & you", toName = "you", content = "v1", teanId = "team", scope = 3 };
            JsonData body = new JsonData();
            request.AutoSerialize(body);

            Assert.Equal(HTTPMethods.Post, request.method);
            Assert.Equal("/v1/api/user/user/actions/get_user?from=me%20%26%20you", request.route);
            JsonData sent = JsonMapper.ToObject(body.ToJson());
            Assert.Equal("you", sent["abc"].AsString);
            Assert.Equal("team", sent["teanId"].AsString);
            Assert.Equal(3, sent["scope"].AsInt);
            Assert.False(sent.ContainsKey("from"));
            Assert.False(sent.ContainsKey("content"));
            Assert.False(sent.ContainsKey("toName"));
        }

        [Fact]
        public void AutoSerialize_GetUserRequest_NestedAndListFields()
        {
            // With v set, the route stays "/handler1.ashx". accId is written as "abc", and an
            // empty ccc list reads back as null or empty.
            GetUserRequest empty = new GetUserRequest { v = "v2", accId = 5, acc_type = "guest" };
            JsonData emptyBody = new JsonData();
            empty.AutoSerialize(emptyBody);
            Assert.Equal(HTTPMethods.Post, empty.method);
            Assert.Equal("/handler1.ashx", empty.route);
            JsonData sent = JsonMapper.ToObject(emptyBody.ToJson());
            Assert.Equal(5, sent["abc"].AsInt);
            Assert.Equal("guest", sent["acc_type"].AsString);
            Assert.True(JsonData.IsNullOrEmpty(sent["ccc"]));

            // The nested fields k and d are written as "kfc" and "mmm". A list item whose d is
            // unset leaves "mmm" out, which gives [{"kfc":"k2"}].
            GetUserRequest full = new GetUserRequest { d = new inline { k = "k1", d = "d1" } };
            full.ccc.Add(new inline { k = "k2" });
            JsonData fullBody = new JsonData();
            full.AutoSerialize(fullBody);
            sent = JsonMapper.ToObject(fullBody.ToJson());
            Assert.Equal("k1", sent["dddd"]["kfc"].AsString);
            Assert.Equal("d1", sent["dddd"]["mmm"].AsString);
            Assert.Equal("[{\"kfc\":\"k2\"}]", sent["ccc"].ToJson());

            JsonData tagsBody = new JsonData();
            new TagList().AutoSerialize(tagsBody);
            Assert.Equal("{\"tags\":[\"a\"]}", tagsBody.ToJson());
        }

        [Fact]
        public void AutoSerialize_GetPutsPlainFieldsInTheQueryAndFillsThePath()
        {
            ItemQuery query = new ItemQuery { id = "7", page = 2 };
            JsonData body = new JsonData();
            query.AutoSerialize(body);
            Assert.Equal(HTTPMethods.Get, query.method);
            Assert.Equal("/items/7?page=2", query.route);
            Assert.True(JsonData.IsNullOrEmpty(body));
        }

        [Fact]
        public void AutoDeSerialize_FillsFieldsByBodyKeysAndNestedTypes()
        {
            // Fields are matched by their body keys, the same renamed keys AutoSerialize writes.
            GetUserInfoResponse info = new GetUserInfoResponse();
            info.AutoDeSerialize(JsonMapper.ToObject("{\"app_id\":\"a\",\"room_id\":\"r\",\"player_id\":5,\"icon\":\"i\"}"));
            Assert.Equal("a", info.app_id);
            Assert.Equal(5, info.player_id);

            GetUserResponse user = new GetUserResponse();
            user.AutoDeSerialize(JsonMapper.ToObject("{\"abc\":5,\"dddd\":{\"kfc\":\"k\",\"mmm\":\"m\"},\"ccc\":[{\"kfc\":\"x\"}],\"acc_type\":\"t\"}"));
            Assert.Equal(5, user.accId);
            Assert.Equal("m", user.d.d);
            Assert.Equal("x", user.ccc[0].k);
            Assert.Equal("t", user.acc_type);

            // Keys missing from the input reset their fields rather than keeping old values: accId
            // 1 and the set d both come back null, while acc_id is filled.
            GetUserResponse sparse = new GetUserResponse { accId = 1, d = new inline() };
            sparse.AutoDeSerialize(JsonMapper.ToObject("{\"acc_id\":\"id\"}"));
            Assert.Null(sparse.accId);
            Assert.Null(sparse.d);
            Assert.Equal("id", sparse.acc_id);
        }
    }
}
