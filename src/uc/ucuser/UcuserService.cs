/*
 * Service and messages for fetching user info: UcuserService passes a GetUserInfoRequest and its
 * handler straight to the INDGameClient given at construction.
 */
using GameNetClient;
using LitJson;


//手动创建，封装类，与服务器后端具体方法调用服务，可以添加对象
//此文件，需要屏蔽策划文件夹中的H_define中的同名文件
namespace uc.ucuser 
{
    public class UcuserService 
    {
        private INDGameClient client;

        public UcuserService(INDGameClient client)
        {
            this.client = client;
        }

		
        public void SendRequestGetUserInfo(GetUserInfoRequest request, System.Action<GetUserInfoResponse> handler)
        {
            client.SendRequest(request, handler);
        }

    }
	
	
	/// <summary>
	/// Reply carrying the same four fields as the request, each Body-tagged with its own name; its
	/// route is set empty.
	/// </summary>
	public class  GetUserInfoResponse: GameNetClient.HttpMsgResponse
	{
	    [GameNetClient.Body("app_id")]
        public string app_id;

        [GameNetClient.Body("room_id")]
        public string room_id;

        [GameNetClient.Body("player_id")]
        public int player_id;

        [GameNetClient.Body("icon")]
        public string icon;
        public GetUserInfoResponse()
        {
			route = "";
        }
		



		/// <summary>
		/// Both overrides are empty, so no field is read from or written to JSON here.
		/// </summary>
		public override void DeSerialize(JsonData json)
		{
			
		}

		public override void Serialize(JsonData json)
		{
		    
		}
	}
	
	
	[GameNetClient.Post("handler1.ashx")]
	public class  GetUserInfoRequest: GameNetClient.HttpMsgRequest
	{
	    [GameNetClient.Body("app_id")]
        public string app_id;

        [GameNetClient.Body("room_id")]
        public string room_id;

        [GameNetClient.Body("player_id")]
        public int player_id;

        [GameNetClient.Body("icon")]
        public string icon;
        /// <summary>
        /// The constructor sets no route or method, leaving whatever the base class gives.
        /// </summary>
        public GetUserInfoRequest()
		{
		}
		



		public override void DeSerialize(JsonData json)
		{
			
		}

		public override void Serialize(JsonData json)
		{
		    
		}
	}	
}
