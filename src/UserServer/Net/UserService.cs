/*
 * Defines the messages for getting and creating a user, and a service that hands each typed
 * request, with its handler, to an INDGameClient. Each request sets its route and HTTP method in
 * its constructor, and every message maps a chosen set of fields to JSON keys in Serialize and
 * DeSerialize; attribute tags such as Body, Path and Post mark fields and types for handling
 * outside these methods.
 */
using GameNetClient;
using LitJson;


//手动创建，封装类，与服务器后端具体方法调用服务，可以添加对象
//此文件，需要屏蔽策划文件夹中的H_define中的同名文件
namespace UserServer.Net 
{
    public class UserService 
    {
        /// <summary>
        /// The service keeps no state besides this client, so both calls go out on whichever
        /// connection was passed in.
        /// </summary>
        private INDGameClient client;

        public UserService(INDGameClient client)
        {
            this.client = client;
        }

		
        public void SendRequestGetUser(GetUserRequest request, System.Action<GetUserResponse> handler)
        {
            client.SendRequest(request, handler);
        }

		
        public void SendRequestCreateUser(CreateUserRequest request, System.Action<CreateUserResponse> handler)
        {
            client.SendRequest(request, handler);
        }

    }
	
	
	[GameNetClient.Post("/handler1.ashx")]
	public class  GetUserRequest: GameNetClient.HttpMsgRequest
	{
	    [Path("version")]
        public string v;
        [Body("abc")]
        public int accId;

        public string acc_type;
        public string acc_id;
        public string access_token;
        public string mac_key;


        [Body("dddd")] 
        public inline d;

        [Body("ccc")]
        public System.Collections.Generic.List<inline> ccc = new System.Collections.Generic.List<inline>();

        public GetUserRequest()
        {
            // The route holds a {version} placeholder, and field v is tagged Path("version") with
            // the same name.
            route = "{version}/api/user/user/actions/get_user";
            method = HTTPModule.HTTPMethods.Get;

        }
		



		/// <summary>
		/// Only ccc, access_token, mac_key and acc_type are read here; acc_id, accId, v and d keep
		/// their defaults, and Serialize writes the same four keys.
		/// </summary>
		public override void DeSerialize(JsonData json)
		{
		    ccc  = JsonHelper.ReadArrayClass<inline>(json, "ccc");
            access_token = JsonHelper.ReadBaseType<string>(json, "access_token");
            mac_key = JsonHelper.ReadBaseType<string>(json, "mac_key");
            acc_type = JsonHelper.ReadBaseType<string>(json, "acc_type");


		}

		public override void Serialize(JsonData json)
		{
		    JsonHelper.WriteArrayClass(json, "ccc", ccc);
            JsonHelper.WriteBaseType(json, "access_token", access_token);
            JsonHelper.WriteBaseType(json, "mac_key", mac_key);
            JsonHelper.WriteBaseType(json, "acc_type", acc_type);



        }
		public override void Serialize(ref JsonData json)
		{



		}
	}

    /// <summary>
    /// Element type for the d field and the ccc list on both user messages; its fields have Body
    /// tags whose keys differ from the field names, and it declares no JSON mapping of its own.
    /// </summary>
    public class inline : MsgBase
    {
        [Body("kfc")] 
        public string k;
        [Body("mmm")]
        public string d;

        public inline()
        {
        }


    }
	/// <summary>
	/// Reply to the get-user request; it mirrors the request's fields but makes accId nullable.
	/// </summary>
	public class  GetUserResponse: GameNetClient.HttpMsgResponse
	{
	    [Body("abc")] 
	    public int? accId;

        public string acc_type;
		public string acc_id;
		public string access_token;
		public string mac_key;


	    [Body("dddd")]
	    public inline d;

	    [Body("ccc")]
        public System.Collections.Generic.List<inline> ccc = new System.Collections.Generic.List<inline>();
        public GetUserResponse()
        {

        }



		public override void DeSerialize(JsonData json)
		{
            ccc = JsonHelper.ReadArrayClass<inline>(json, "ccc");
            access_token = JsonHelper.ReadBaseType<string>(json, "access_token");
            mac_key = JsonHelper.ReadBaseType<string>(json, "mac_key");
            acc_type = JsonHelper.ReadBaseType<string>(json, "acc_type");
            // accId is read with the nullable reader, unlike the other fields, and is the only
            // field here outside the request's four-key mapping.
            accId = JsonHelper.ReadNullableBaseType<int>(json, "accId");
        }

		public override void Serialize(JsonData json)
		{
		    JsonHelper.WriteArrayClass(json, "ccc", ccc);
            JsonHelper.WriteBaseType(json, "access_token", access_token);
            JsonHelper.WriteBaseType(json, "mac_key", mac_key);
            JsonHelper.WriteBaseType(json, "acc_type", acc_type);
            JsonHelper.WriteBaseType(json, "accId", accId);
        }
	}	
	/// <summary>
	/// Unlike the get-user request, all four account fields, acc_id included, are mapped both ways,
	/// and the route is fixed with no placeholder.
	/// </summary>
	public class  CreateUserRequest: GameNetClient.HttpMsgRequest
	{
		public string acc_type;
		public string acc_id;
		public string access_token;
		public string mac_key;
		
	    public CreateUserRequest()
        {
		    route = "v0.1/api/user/user/actions/create_user";
            method = HTTPModule.HTTPMethods.Post;

        }


		public override void DeSerialize(JsonData json)
		{
		    access_token = JsonHelper.ReadBaseType<string>(json, "access_token");
		    mac_key = JsonHelper.ReadBaseType<string>(json, "mac_key");
		    acc_type = JsonHelper.ReadBaseType<string>(json, "acc_type");
		    acc_id = JsonHelper.ReadBaseType<string>(json, "acc_id");
        }

		public override void Serialize(JsonData json)
		{
		    JsonHelper.WriteBaseType(json, "access_token", access_token);
		    JsonHelper.WriteBaseType(json, "mac_key", mac_key);
		    JsonHelper.WriteBaseType(json, "acc_type", acc_type);
		    JsonHelper.WriteBaseType(json, "acc_id", acc_id);
		}
	}	
	public class  CreateUserResponse: GameNetClient.HttpMsgResponse
	{

	    public int user_id;
		public string real_name;
		public string nick_name;
	    public CreateUserResponse()
        {
			// The reply sets an empty route and maps user_id, real_name and nick_name both ways.
			route = "";
        }



		public override void DeSerialize(JsonData json)
		{
		    nick_name = JsonHelper.ReadBaseType<string>(json, "nick_name");
		    real_name = JsonHelper.ReadBaseType<string>(json, "real_name");
		    user_id = JsonHelper.ReadBaseType<int>(json, "user_id");
        }

		public override void Serialize(JsonData json)
		{
		    JsonHelper.WriteBaseType(json, "nick_name", nick_name);
		    JsonHelper.WriteBaseType(json, "real_name", real_name);
		    JsonHelper.WriteBaseType(json, "user_id", user_id);
		}
	}	
}
