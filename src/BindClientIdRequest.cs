/*
 * Message sent on route "bindClientId" once the WebSocket opens; it carries the user id as
 * clientId, read and written under the same JSON key.
 */
using GameNetClient;
using LitJson;
using UnityEngine;
//手动创建，绑定ID，websocket专用
internal class BindClientIdRequest : MsgBaseRequest
{
    public string clientId;
	
	public BindClientIdRequest()
    {
        route = "bindClientId";
    }
	



	public override void DeSerialize(JsonData json)
	{
	    clientId = JsonHelper.ReadBaseType<string>(json, "clientId");

    }

	public override void Serialize(JsonData json)
	{
	    JsonHelper.WriteBaseType(json, "clientId", clientId);

    }
}
