/*
 * ChatHandlerService forwards a typed SendRequest through any INDGameClient and hands back a
 * SendResponse. SendRequest and SendResponse share the route chat.chatHandler.send, and
 * SendRequest also carries HTTP attributes for a Post URL. SendRequest, TaskInst and SendResponse
 * each copy their fields to and from JsonData through JsonHelper, using the field names as keys.
 */
using System;
using System.Collections.Generic;
using LitJson;
using GameNetClient;
namespace chat.chatHandler
{
    public class ChatHandlerService
    {
        private INDGameClient client;

        public ChatHandlerService(INDGameClient client)
        {
            this.client = client;
        }

        public void SendRequestSend(SendRequest request, Action<SendResponse> handler)
        {
            // The transport used depends only on the client passed to the constructor. The
            // response type is fixed to SendResponse.
            client.SendRequest<SendResponse>(request, handler);
        }
    }

    /// <summary>
    /// The {version} placeholder shares its name with Path("version") on content.
    /// </summary>
    [Post("/{version}/api/user/user/actions/get_user")]
    public class SendRequest : HttpMsgRequest
    {
        [Query("from")]
        public string from;
        /// <summary>
        /// Serialize and DeSerialize ignore these attribute keys: toName is still written and read
        /// under "toName", not "abc".
        /// </summary>
        [Body("abc")]
        public string toName;
        [Path("version")]
        public string content;
        public string teanId;
        public int scope;
        /// <summary>
        /// Starts as an empty list rather than null. DeSerialize replaces it with whatever
        /// JsonHelper.ReadArrayClass returns.
        /// </summary>
        public List<TaskInst> list = new List<TaskInst>();

        public SendRequest()
        {
            // route is inherited, and setting it here gives every new SendRequest the same Pomelo
            // route.
            route = "chat.chatHandler.send";
        }

        public override void DeSerialize(JsonData json)
        {
            list = JsonHelper.ReadArrayClass<TaskInst>(json, "list");
            from = JsonHelper.ReadBaseType<string>(json, "from");
            toName = JsonHelper.ReadBaseType<string>(json, "toName");
            content = JsonHelper.ReadBaseType<string>(json, "content");
            teanId = JsonHelper.ReadBaseType<string>(json, "teanId");
            scope = JsonHelper.ReadBaseType<int>(json, "scope");
        }

        /// <summary>
        /// Writes the same six keys, under the same names, that DeSerialize reads.
        /// </summary>
        public override void Serialize(JsonData json)
        {
            JsonHelper.WriteArrayClass(json, "list", list);
            JsonHelper.WriteBaseType(json, "from", from);
            JsonHelper.WriteBaseType(json, "toName", toName);
            JsonHelper.WriteBaseType(json, "content", content);
            JsonHelper.WriteBaseType(json, "teanId", teanId);
            JsonHelper.WriteBaseType(json, "scope", scope);
        }
    }

    /// <summary>
    /// Element type of SendRequest.list. Its seven fields map one to one onto JSON keys with the
    /// same names.
    /// </summary>
    public class TaskInst : MsgBase
    {
        public int id;
        public int roleId;
        public string taskId;
        public int finish;
        public string taskNodeId;
        public int taskNodeStatus;
        public int taskNodeStartTime;

        public override void DeSerialize(JsonData json)
        {
            id = JsonHelper.ReadBaseType<int>(json, "id");
            roleId = JsonHelper.ReadBaseType<int>(json, "roleId");
            taskId = JsonHelper.ReadBaseType<string>(json, "taskId");
            finish = JsonHelper.ReadBaseType<int>(json, "finish");
            taskNodeId = JsonHelper.ReadBaseType<string>(json, "taskNodeId");
            taskNodeStatus = JsonHelper.ReadBaseType<int>(json, "taskNodeStatus");
            taskNodeStartTime = JsonHelper.ReadBaseType<int>(json, "taskNodeStartTime");
        }

        public override void Serialize(JsonData json)
        {
            JsonHelper.WriteBaseType(json, "id", id);
            JsonHelper.WriteBaseType(json, "roleId", roleId);
            JsonHelper.WriteBaseType(json, "taskId", taskId);
            JsonHelper.WriteBaseType(json, "finish", finish);
            JsonHelper.WriteBaseType(json, "taskNodeId", taskNodeId);
            JsonHelper.WriteBaseType(json, "taskNodeStatus", taskNodeStatus);
            JsonHelper.WriteBaseType(json, "taskNodeStartTime", taskNodeStartTime);
        }
    }

    public class SendResponse : HttpMsgResponse
    {
        public uint playerId;
        /// <summary>
        /// Read as uint, whereas SendRequest.scope is an int.
        /// </summary>
        public uint scope;
        public string toName;
        public string content;
        public string from;

        public SendResponse()
        {
            // Uses the same route string as SendRequest.
            route = "chat.chatHandler.send";
        }

        /// <summary>
        /// Reads five fields, each under its own name as the key.
        /// </summary>
        public override void DeSerialize(JsonData json)
        {
            playerId = JsonHelper.ReadBaseType<uint>(json, "playerId");
            scope = JsonHelper.ReadBaseType<uint>(json, "scope");
            toName = JsonHelper.ReadBaseType<string>(json, "toName");
            content = JsonHelper.ReadBaseType<string>(json, "content");
            from = JsonHelper.ReadBaseType<string>(json, "from");
        }

        public override void Serialize(JsonData json)
        {
            JsonHelper.WriteBaseType(json, "playerId", playerId);
            JsonHelper.WriteBaseType(json, "scope", scope);
            JsonHelper.WriteBaseType(json, "toName", toName);
            JsonHelper.WriteBaseType(json, "content", content);
            JsonHelper.WriteBaseType(json, "from", from);
        }
    }
}
