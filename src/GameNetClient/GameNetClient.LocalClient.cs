/*
 * Request and Response are the plain records exchanged with the Pomelo client. A caller fills in a
 * Request's route and JSON body. When the request is sent, the client adds an id, a send time and
 * a callback, and later the Response, which holds the server's code and raw JSON.
 */
using System;
namespace GameNetClient
{
    #region Model
    /// <summary>
    /// 请求，如果Request已经直接Response结果则CallBack已经不适用。
    /// </summary>
    public class Request
    {
        /// <summary>
        /// 请求路由名
        /// </summary>
        public string route;
        /// <summary>
        /// 请求Json格式字符串
        /// </summary>
        public string jsonData;
        /// <summary>
        /// Stored as a TimeSpan, and the timeOut property converts it to and from milliseconds. For
        /// example, 30000 ms becomes 300,000,000 ticks.
        /// </summary>
        internal TimeSpan timeout;
        internal long requesttimestamp;
        internal ulong request_id;
        internal Response response;
        internal Action<Response> callback;

        public Request(string route, string jsonData, long timeOut)
        {
            this.route = route;
            this.jsonData = jsonData;
            this.timeOut = timeOut;
        }
        /// <summary>
        /// 默认初始化超时时间为30*1000（ms）
        /// </summary>
        /// <param name="route"></param>
        /// <param name="jsonData"></param>
        public Request(string route, string jsonData)
        {
            this.route = route;
            this.jsonData = jsonData;
            this.timeOut = 30 * 1000;
        }

        /// <summary>
        /// Leaves jsonData null and the timeout at zero. With a zero timeout, a sent request counts
        /// as expired at the first check after its send time.
        /// </summary>
        public Request(string route)
        {
            this.route = route;
        }

        /// <summary>
        /// 单位ms
        /// </summary>
        public long timeOut
        {
            get
            {
                return timeout.Ticks / TimeSpan.TicksPerMillisecond;
            }
            set
            {
                timeout = new TimeSpan(value * TimeSpan.TicksPerMillisecond);
            }
        }
    }
    /// <summary>
    /// 响应
    /// </summary>
    public class Response
    {
        public int code;
        public string jsonData;
        internal ulong request_id;
        internal long requesttimestamp;
        public Response(string jsonData){
            this.jsonData = jsonData;
        }
    }
    #endregion
}
