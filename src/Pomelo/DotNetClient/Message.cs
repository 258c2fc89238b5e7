/*
 * Plain message holder: the constructor stores the type, numeric id, route and JSON payload
 * exactly as given, with no checks or conversion.
 */
using LitJson;

namespace Pomelo.DotNetClient
{
    //封装消息类
    public class Message
    {
        public MessageType type;
        public string route;
        public uint id;
        public JsonData data;


        public Message(MessageType type, uint id, string route, JsonData data)
        {
            this.type = type;
            this.id = id;
            this.route = route;
            this.data = data;
        }
    }
}
