/*
 * Defines the message model shared by the game clients: requests and responses carry a route and a
 * code and convert themselves to and from LitJson JsonData. The HTTP subclasses add a method,
 * extra headers, the HTTP status and error details. Subclasses either override Serialize and
 * DeSerialize by hand, or use the Auto* methods that hand the whole object to JsonHelper.
 * NDMqGameClient uses the Auto* path when the request type carries HttpAttribute.
 */
using System.Collections.Generic;
using LitJson;

namespace GameNetClient
{
    /// <summary>
    /// 请求基类
    /// </summary>
    public class MsgBase
    {
        /// <summary>
        /// 将当前对象序列化为json对象
        /// </summary>
        /// <param name="json"></param>
        public virtual void Serialize(JsonData json)
        {
            // Debug.Assert is compiled only in DEBUG builds. An unoverridden Serialize therefore
            // fails loudly while debugging, and in release builds it silently writes nothing into
            // json.
            System.Diagnostics.Debug.Assert(false, "the method serialize must be overrided.");
        }

        /// <summary>
        /// Both clients call this ref overload, which by default forwards to Serialize(JsonData).
        /// An override can replace the instance, because the caller reads json back afterwards.
        /// </summary>
        public virtual void Serialize(ref JsonData json)
        {
            Serialize(json);
        }

        /// <summary>
        /// 将json对象解析为当前对象
        /// </summary>
        /// <param name="json"></param>
        public virtual void DeSerialize(JsonData json)
        {
            // Same guard as Serialize: without an override, a response keeps its default field
            // values in release builds.
            System.Diagnostics.Debug.Assert(false, "the method Deserialize must be overrided.");
        }
    }

    public class MsgBaseRequest : MsgBase
    {
        /// <summary>
        /// 路由方法
        /// </summary>
        public string route;
        /// <summary>
        /// 响应码
        /// </summary>
        public int code;
    }

    /// <summary>
    /// 标记为HTTP的请求应该继承该类型
    /// </summary>
    public class HttpMsgRequest: MsgBaseRequest
    {
        /// <summary>
        /// http method
        /// </summary>
        public HTTPModule.HTTPMethods method;

        /// <summary>
        /// Used instead of Serialize when the request type carries HttpAttribute; it passes this
        /// whole object to JsonHelper.
        /// </summary>
        public virtual void AutoSerialize(JsonData json)
        {
            JsonHelper.AutoSerialize(json, this);
        }
        /// <summary>
        /// 生成请求客户端的请求头
        /// key：请求头名称，value：请求头内容
        /// 添加自己特殊的请求头：如
        /// MsgHttpRequest request = new MsgHttpRequest();
        /// request.headers.Add("request_id", 值);
        /// </summary>
        public Dictionary<string, string> headers = new Dictionary<string, string>();

    }

    /// <summary>
    /// 响应基类
    /// </summary>
    public class MsgBaseResponse : MsgBase
    {
        /// <summary>
        /// 路由方法
        /// </summary>
        public string route;
        /// <summary>
        /// 响应码
        /// </summary>
        public int code;
    }

    /// <summary>
    /// 标记为HTTP的响应应该继承该类型
    /// </summary>
    public class HttpMsgResponse : MsgBaseResponse
    {
        //http协议下response未正确响应消息解析后的http响应码
        public int HttpCode;
        /// <summary>
        /// Holds the raw response body when the status was not 200, or a fixed message when no
        /// response arrived at all.
        /// </summary>
        public string HttpServerErrorMsg;
        /// <summary>
        /// Filled only for non-200 responses whose body is non-empty and parses as JSON.
        /// </summary>
        public HttpErrorInfo HttpErrorInfo;

        public virtual void AutoDeSerialize(JsonData json)
        {
            JsonHelper.AutoDeSerialize(json, this);
        }
    }

    /// <summary>
    /// 请求协议http失败模型包装
    /// </summary>
    public class HttpErrorInfo
    {
        public string code;
        public string message;
        public string request_id;
        public string server_time;
        /// <summary>
        /// Reads the four error fields by name from the top level of the body, each as a string.
        /// </summary>
        public void DeSerialize(JsonData json)
        {
            code = JsonHelper.ReadBaseType<string>(json, "code");
            message = JsonHelper.ReadBaseType<string>(json, "message");
            request_id = JsonHelper.ReadBaseType<string>(json, "request_id");
            server_time = JsonHelper.ReadBaseType<string>(json, "server_time");
        }
    }
}
