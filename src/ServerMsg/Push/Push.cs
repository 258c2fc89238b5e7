/*
 * Defines the task-related server push messages and a service that attaches typed handlers for
 * them to a game client or removes them. Each push class sets a default route in its constructor.
 * Each one maps its fields to and from JsonData through JsonHelper, under keys with the same names
 * as the fields. TaskInst is the record nested inside the list and update pushes. PushService
 * keeps no state beyond its client and hands every handler and route straight to the client's
 * generic Subscribe or UnSubscribe.
 */
using GameNetClient;
using LitJson;
using System.Collections.Generic;

namespace ServerMsg.Push
{
	public class PushService
	{
        /// <summary>
        /// Client given at construction; every method below calls through it, so it must be
        /// non-null before any of them is used.
        /// </summary>
        private INDGameClient client;

        public PushService(INDGameClient client)
        {
            this.client = client;
        }
		
		/// <summary>
		/// Handler and route reach the client unchanged; the explicit type argument ties the call
		/// to TaskInstListPush.
		/// </summary>
		public void UnSubscribeTaskInstList(System.Action<TaskInstListPush> handler,string route)
        {
            client.UnSubscribe<TaskInstListPush>(handler,route);
        }

        public void SubscribeTaskInstList(System.Action<TaskInstListPush> handler, string route)
        {
            client.Subscribe<TaskInstListPush>(handler,route);
        }
		
		public void UnSubscribeUnlockTaskList(System.Action<UnlockTaskListPush> handler,string route)
        {
            client.UnSubscribe<UnlockTaskListPush>(handler,route);
        }

        public void SubscribeUnlockTaskList(System.Action<UnlockTaskListPush> handler, string route)
        {
            client.Subscribe<UnlockTaskListPush>(handler,route);
        }
		
		public void UnSubscribeLockTaskList(System.Action<LockTaskListPush> handler,string route)
        {
            client.UnSubscribe<LockTaskListPush>(handler,route);
        }

        public void SubscribeLockTaskList(System.Action<LockTaskListPush> handler, string route)
        {
            client.Subscribe<LockTaskListPush>(handler,route);
        }
		
		public void UnSubscribeTaskInstUpdate(System.Action<TaskInstUpdatePush> handler,string route)
        {
            client.UnSubscribe<TaskInstUpdatePush>(handler,route);
        }

        public void SubscribeTaskInstUpdate(System.Action<TaskInstUpdatePush> handler, string route)
        {
            client.Subscribe<TaskInstUpdatePush>(handler,route);
        }
	}

	
	/// <summary>
	/// One task instance as carried in pushes; its ints and strings are read and written under keys
	/// identical to the field names.
	/// </summary>
	public class TaskInst : MsgBase
	{
		
		///<summary>
		///任务实例id
		///</summary>
		public int id;
		
		
		///<summary>
		///角色id
		///</summary>
		public int roleId;
		
		
		///<summary>
		///任务id
		///</summary>
		public string taskId;
		
		
		///<summary>
		///是否完成,0未完成，1完成
		///</summary>
		public int finish;
		
		
		///<summary>
		///当前子任务
		///</summary>
		public string taskNodeId;
		
		
		///<summary>
		///子任务状态
		///</summary>
		public int taskNodeStatus;
		
		
		///<summary>
		///子任务状态时间
		///</summary>
		public int taskNodeStartTime;
		
		
		/// <summary>
		/// Reads each field by its own key; what happens when a key is missing is left to
		/// JsonHelper.ReadBaseType.
		/// </summary>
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
			JsonHelper.WriteBaseType(json,"id",id);
			JsonHelper.WriteBaseType(json,"roleId",roleId);
			JsonHelper.WriteBaseType(json,"taskId",taskId);
			JsonHelper.WriteBaseType(json,"finish",finish);
			JsonHelper.WriteBaseType(json,"taskNodeId",taskNodeId);
			JsonHelper.WriteBaseType(json,"taskNodeStatus",taskNodeStatus);
			JsonHelper.WriteBaseType(json,"taskNodeStartTime",taskNodeStartTime);
        }
	}

	
	public class TaskInstListPush:MsgBaseResponse
	{
		
		///<summary>
		///任务实例
		///</summary>
		public List<TaskInst> list = new List<TaskInst>();

        /// <summary>
        /// Default route for this push; DeSerialize replaces it with whatever route value the
        /// payload holds.
        /// </summary>
        public TaskInstListPush() {
            route = "ServerMsg.Push.taskInstList";
        }

        public override void DeSerialize(JsonData json)
        {
			// Replaces the empty list from the field initialiser with the list JsonHelper builds
			// from the "list" array.
			list = JsonHelper.ReadArrayClass<TaskInst>(json, "list");
            route = JsonHelper.ReadBaseType<string>(json, "route");
        }

        public override void Serialize(JsonData json)
        {
			JsonHelper.WriteArrayClass<TaskInst>(json,"list",list);
            JsonHelper.WriteBaseType(json, "route", route);
        }
	}

	
	public class UnlockTaskListPush:MsgBaseResponse
	{
		
		///<summary>
		///任务id
		///</summary>
		public List<string> arrTaskId = new List<string>();

		/// <summary>
		/// Task instance ids, read and written under their own key next to arrTaskId.
		/// </summary>
		public List<int> arrTaskInstId = new List<int>();

        public UnlockTaskListPush() {
            route = "ServerMsg.Push.unlockTaskList";
        }

        public override void DeSerialize(JsonData json)
        {
            // Writes the raw incoming JSON to the Unity console before any field is read.
            UnityEngine.Debug.Log("Test:" + json);
			arrTaskId = JsonHelper.ReadArrayBaseType<string>(json, "arrTaskId");
			arrTaskInstId = JsonHelper.ReadArrayBaseType<int>(json, "arrTaskInstId");
            route = JsonHelper.ReadBaseType<string>(json, "route");
        }

        public override void Serialize(JsonData json)
        {
            // Logs the target object as it stands before this message's fields are written into
            // it.
            UnityEngine.Debug.Log("Test1:" + json);
			JsonHelper.WriteArrayBaseType<string>(json,"arrTaskId",arrTaskId);
			JsonHelper.WriteArrayBaseType<int>(json,"arrTaskInstId",arrTaskInstId);
            JsonHelper.WriteBaseType(json, "route", route);
        }
	}

	
	public class LockTaskListPush:MsgBaseResponse
	{
		
		///<summary>
		///任务id
		///</summary>
		public List<string> arrTaskId = new List<string>();

		public List<int> arrTaskInstId = new List<int>();

        public LockTaskListPush() {
            route = "ServerMsg.Push.lockTaskList";
        }

        /// <summary>
        /// Same layout as UnlockTaskListPush: two arrays plus the route, each under its field name.
        /// </summary>
        public override void DeSerialize(JsonData json)
        {
			arrTaskId = JsonHelper.ReadArrayBaseType<string>(json, "arrTaskId");
			arrTaskInstId = JsonHelper.ReadArrayBaseType<int>(json, "arrTaskInstId");
            route = JsonHelper.ReadBaseType<string>(json, "route");
        }

        public override void Serialize(JsonData json)
        {
			JsonHelper.WriteArrayBaseType<string>(json,"arrTaskId",arrTaskId);
			JsonHelper.WriteArrayBaseType<int>(json,"arrTaskInstId",arrTaskInstId);
            JsonHelper.WriteBaseType(json, "route", route);
        }
	}

	
	public class TaskInstUpdatePush:MsgBaseResponse
	{
		
		///<summary>
		///任务实例
		///</summary>
		public TaskInst inst;
		

        public TaskInstUpdatePush() {
            route = "ServerMsg.Push.taskInstUpdate";
        }

        /// <summary>
        /// Only inst is read, so route keeps the value the constructor set.
        /// </summary>
        public override void DeSerialize(JsonData json)
        {
			inst = JsonHelper.ReadClass<TaskInst>(json, "inst");

        }

        public override void Serialize(JsonData json)
        {
			// inst is written as a nested object under "inst"; no route key is written.
			JsonHelper.WriteClass<TaskInst>(json,"inst",inst);

        }
	}
}
