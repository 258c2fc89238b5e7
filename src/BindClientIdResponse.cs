/*
 * Reply type for the bindClientId route; its only field is the integer code, read and written
 * under the JSON key "code".
 */
using GameNetClient;
using LitJson;
using UnityEngine;
//手动创建，绑定ID，websocket专用
internal class BindClientIdResponse : MsgBaseResponse
{
    public int code;


    public BindClientIdResponse()
    {
        route = "bindClientId";
    }



    public override void DeSerialize(JsonData json)
	{
	    code = JsonHelper.ReadBaseType<int>(json, "code");

    }

	public override void Serialize(JsonData json)
	{
	    JsonHelper.WriteBaseType(json, "code", code);

    }
}
