/*
 * Implements INDGameClient over two transports. An MQTT connection handles pushes (Subscribe and
 * UnSubscribe) and fire-and-forget notifies (SendNotify), and HTTP through NDHttpManager handles
 * request/response calls (SendRequest). MQTT callbacks arrive on other threads, so connect
 * results, connection loss and pushes are enqueued on PomeloTimerManager queues rather than run
 * directly. Connect itself resolves the host name and starts the MQTT connect on a new thread.
 * HTTP requests can carry a MAC Authorization header from AuthorizationTool, which signs a nonce,
 * the method, the path-and-query and the host with the mac key, shifting the nonce timestamp by an
 * offset derived from the ucTime argument.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LitJson;
using UnityEngine;
using System.Net;
using System.Threading;
using MqttModule;
using HTTPModule;

namespace GameNetClient
{
    public class NDMqGameClient : INDGameClient
    {
        PomeloTimerManager timerMgr;
        /// <summary>
        /// Created once per instance in InitData; Connect and DisConnect reuse the same connection
        /// object.
        /// </summary>
        internal MqttConnection conn;
        private string _AccessToken;
        private string _MacKey;
        public string _TenantId;
        public string _UcTime;
        /// <summary>
        /// Local clock minus the parsed ucTime, taken once at construction; it stays TimeSpan.Zero
        /// when no ucTime is given.
        /// </summary>
        public TimeSpan _span;

        public event Action OnDisconnect;
        public event Action<ErrorCode> OnErrorConnect;
        public event Action<bool> OnConnect;

        private Action<ErrorCode> errorHandler;
        /// <summary>
        /// Maps each topic to a multicast delegate of every wrapper subscribed on it, and the MQTT
        /// receive callback dispatches through this map. A key is added the first time Subscribe
        /// calls conn.Subscribe for that topic.
        /// </summary>
        private Dictionary<string, Action<string>> pushHandlers = new Dictionary<string, Action<string>>();
        /// <summary>
        /// Maps topic to (caller's handler to wrapper). It is used to reject duplicate
        /// subscriptions and to find the exact wrapper to remove in UnSubscribe.
        /// </summary>
        private Dictionary<string, Dictionary<object, Action<string>>> handlerCache
                    = new Dictionary<string, Dictionary<object, Action<string>>>();

        /// <summary>
        /// Every constructor forwards to InitData. Omitted arguments become null credentials, an
        /// empty tenant and an empty ucTime, which the later checks treat as absent.
        /// </summary>
        public NDMqGameClient(string MqttServerIP, int MqttServerPort, string HttpServerIp, int HttpServerPort)
        {
            InitData(MqttServerIP, MqttServerPort, HttpServerIp, HttpServerPort);
        }

        public NDMqGameClient(string MqttServerIP, int MqttServerPort, string HttpServerIp, int HttpServerPort, string accessToken, string macKey)
        {
         
            InitData(MqttServerIP, MqttServerPort, HttpServerIp, HttpServerPort, accessToken, macKey);
        }

        public NDMqGameClient(string MqttServerIP, int MqttServerPort, string HttpServerIp, int HttpServerPort, string accessToken, string macKey, string MqttUserName, string MqttPassword)
        {

            InitData(MqttServerIP, MqttServerPort, HttpServerIp, HttpServerPort, accessToken, macKey, MqttUserName,MqttPassword);
        }

        public NDMqGameClient(string MqttServerIP, int MqttServerPort, string HttpServerIp, int HttpServerPort, string accessToken, string macKey, string MqttUserName, string MqttPassword,string TenantId)
        {
         
              InitData(MqttServerIP, MqttServerPort, HttpServerIp, HttpServerPort, accessToken, macKey, MqttUserName, MqttPassword, TenantId); 
        }

        public NDMqGameClient(string MqttServerIP, int MqttServerPort, string HttpServerIp, int HttpServerPort, string accessToken, string macKey, string MqttUserName, string MqttPassword, string TenantId,string ucTime)
        {
         
            InitData(MqttServerIP, MqttServerPort, HttpServerIp, HttpServerPort, accessToken, macKey, MqttUserName, MqttPassword, TenantId, ucTime);
        }


        private void InitData(string MqttServerIP, int MqttServerPort, string HttpServerIp, int HttpServerPort, string accessToken=null, string macKey = null, string MqttUserName = null, string MqttPassword = null, string TenantId = "", string ucTime = "")
        {
            timerMgr = PomeloTimerManager.Instance;
            // Registers this client with the shared timer manager, whose AllPushsInvokes and
            // AllConnectInvokes queues are used below.
            timerMgr.gamelists.Add(this);
            ConnectServerIp = MqttServerIP;
            ConnectServerport = MqttServerPort;
            // A new GUID per instance gives each client its own MQTT client id; the keepalive is
            // 10 seconds.
            var connectArgs = new MqttConnectionArgs
            {
                ClientId = Guid.NewGuid().ToString(),
                Hostname = MqttServerIP,
                Port = MqttServerPort,
                Username = MqttUserName,
                Password = MqttPassword,
                Keepalive = TimeSpan.FromSeconds(10)
            };
            conn = new MqttModule.MqttConnection(connectArgs, null, null); 
            // Runs on the MQTT thread. Messages on topics with no handler are dropped here; the
            // UTF-8 decode happens on this thread, and only the dispatch is queued.
            conn.PublishReceived += (sender, e) =>
            {  
                if (pushHandlers.ContainsKey(e.Topic))
                {
                    string json = System.Text.Encoding.UTF8.GetString(e.Message);
                    lock (PomeloTimerManager.Instance.AllPushsInvokes)
                    {
                        // The handler is looked up again when the queued action runs. An
                        // UnSubscribe between receipt and dispatch may have removed the topic, and
                        // in that case the message is dropped.
                        PomeloTimerManager.Instance.AllPushsInvokes.Enqueue(() =>
                        {
                            GameTool.Log("MQTT:SUBSCRIBE:Topic====" + e.Topic + "content ==="+json);
                            Action<string> pushHandler;
                            if (pushHandlers.TryGetValue(e.Topic, out pushHandler))
                            {
                                pushHandler?.Invoke(json);
                            }
                        });
                    }
                }
            };
            //此事件回调线程是处于异步状态的在unity中不可直接调用unity的instance属性相关的任何字段，所以加入了队列，在unity主线程中进行消费
            conn.ConnectionClosed += (obj, e) =>
            {
                // IsConnected is checked when the queued action runs. A DisConnect that already
                // cleared IsConnected, or a second close event, therefore raises no Close error.
                timerMgr.AllConnectInvokes.Enqueue(() =>
                { 
                    if (IsConnected) { 
                        OnErrorConnect?.Invoke(ErrorCode.Close);
                        IsConnected = false;
                    }
                }); 
            };
            this.HttpServerIp = HttpServerIp;
            this.HttpServerPort = HttpServerPort;

            this._AccessToken = accessToken;
            this._MacKey = macKey;
            this._TenantId = TenantId;
            this._UcTime = ucTime;
            if (!string.IsNullOrEmpty(this._UcTime)) {
                // Example: a local clock of 12:00:05 and a ucTime of 12:00:00 give _span = 5 s,
                // which CreateNonce later subtracts. DateTime.Parse throws FormatException on text
                // it cannot parse, which makes the constructor fail.
                _span = DateTime.Now - DateTime.Parse(_UcTime);
            }
        }

        public string HttpServerIp { get; internal set; }

        public int HttpServerPort { get; internal set; }

        public string ConnectServerIp { get; internal set; }

        public int ConnectServerport { get; internal set; }

        /// <summary>
        /// Set from the MQTT connect callback thread, and cleared by DisConnect, by the close
        /// handler and by failed MQTT calls.
        /// </summary>
        public bool IsConnected { get; internal set; }

        public  void Connect(Action<bool> callback)
        {
            // A second Connect while connected only logs a warning; its callback is never invoked.
            if (IsConnected)
            {
                Debug.LogWarning("The Mqtt server has been connected.");
                return;
            }
            // Runs on a new thread so the synchronous DNS lookup and the connect call do not run
            // on the caller's thread.
            new Thread(new ThreadStart(() => { 
           
            #region dns parse 
            IPAddress ip = null;
            try
            {
                // A literal IP address skips the DNS step. Parse throws on host names, and the
                // empty catch turns that into ip == null.
                ip = IPAddress.Parse(ConnectServerIp);
            }
            catch
            {
            }
            if (ip == null)
            {
                try
                {
                    // The lookup result is discarded. It only checks that the name resolves, and
                    // conn.Connect still uses the host name held in the connection args.
                    Dns.GetHostEntry(ConnectServerIp);
                }
                catch (Exception e)
                {
                    // A resolution failure queues UnConnect and then false, in the same order as a
                    // failed connect below, and returns without attempting MQTT.
                    timerMgr.AllConnectInvokes.Enqueue(() =>
                    {
                        OnErrorConnect?.Invoke(ErrorCode.UnConnect);
                        OnConnect?.Invoke(false);
                        Debug.LogError("mqtt连接失败");
                        callback?.Invoke(false);
                    });
                    return;
                }
            }
            #endregion
                conn.Connect((result) =>
                {
                    // IsConnected changes immediately on this thread, before the queued events
                    // run.
                    IsConnected = result; 
                    //eg:由于网络原因没有取得唯一结果，但结果判定为断开就造成了事件顺序性的问题，故放在 OnConnect 执行
                    timerMgr.AllConnectInvokes.Enqueue(() =>
                    {
                        if (!result)
                        {
                            OnErrorConnect?.Invoke(ErrorCode.UnConnect);
                        }
                        OnConnect?.Invoke(result);
                        if (!result)
                        {
                            Debug.LogError("mqtt连接失败");
                        }
                        else {
                            Debug.Log("mqtt连接成功");
                        }
                        callback?.Invoke(result);
                    });     
                });
            })).Start();
        }

        public  void DisConnect()
        {
            // Not connected means only a warning, so OnDisconnect is not raised twice in a row.
            if (!IsConnected)
            {
                Debug.LogWarning("The Mqtt server has not been connected.");
                return;
            }
            try
            {
                // A throwing Disconnect is only logged; the client is still treated as
                // disconnected afterwards.
                conn.Disconnect();
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
            }
            // OnDisconnect runs synchronously on the caller's thread, unlike the queued connection
            // events, and IsConnected is still true while it runs.
            OnDisconnect?.Invoke();
            IsConnected = false;
        }

        public  void Subscribe<T>(Action<T> handler, string route = null) where T : MsgBaseResponse, new()
        {
            if (handler == null)
            {
                Debug.LogWarning("Subscribe failure,The callback is null");
                return;
            }
            // Subscribing requires IsConnected and throws otherwise; UnSubscribe makes no such
            // check.
            if (!IsConnected) {
                throw new Exception("mqtt connection status is unConnect");
            }
            T defaultEntity = new T();
            string innerroute = null;
            if (!string.IsNullOrEmpty(route))
            {
                innerroute = route;
            }
            else
            {
                innerroute = defaultEntity.route;
            }

            if (string.IsNullOrEmpty(innerroute))
            {
                Debug.LogWarning("Subscribe failure,topic is null");
                return;
            }

            // code is preset to 200 because MQTT pushes carry no status, and DeSerialize may still
            // overwrite it. The wrapper runs when the AllPushsInvokes queue is drained.
            Action<string> handlerWrapper = (resp) =>
            {
                JsonData serverMangerResponseJd = JsonMapper.ToObject(resp);
                T t = new T();
                t.code = 200;
                t.DeSerialize(serverMangerResponseJd);
                handler?.Invoke(t);
            };
            Dictionary<object, Action<string>> dic = null;
            if (handlerCache.ContainsKey(innerroute))
            {
                dic = handlerCache[innerroute];
                if (!dic.ContainsKey(handler))
                {
                    dic.Add(handler, handlerWrapper);
                }
                else
                {
                    // The same handler on the same topic is ignored, so it is not invoked twice
                    // per message.
                    return;
                }
            }
            else
            {
                dic = new Dictionary<object, Action<string>>();
                handlerCache.Add(innerroute, dic);
                dic.Add(handler, handlerWrapper);
            }
            // The broker subscription (at-least-once) is made only for the first handler on a
            // topic; later handlers are chained onto the existing delegate.
            if (!pushHandlers.ContainsKey(innerroute))
            {
                try{
                    conn.Subscribe(innerroute, MqttQos.AtLeastOnce);
                }catch (System.Exception ex){
                    // A failed subscribe marks the client disconnected without raising any event,
                    // and the wrapper is still recorded in pushHandlers below.
                    IsConnected = false;
                }
                pushHandlers.Add(innerroute, handlerWrapper);
            }
            else
            {
                pushHandlers[innerroute] += handlerWrapper;
            }
        }

        [Obsolete]
        public void OnError(Action<ErrorCode> callback)
        {   
        }

        public  void SendNotify(MsgBaseRequest request)
        {   
            // Throws like Subscribe when not connected; an empty route only logs a warning and
            // sends nothing.
            if (!IsConnected) {
                throw new Exception("mqtt connection status is unConnect");
            }
            string topic = request.route;
            if (string.IsNullOrEmpty(topic))
            {
                Debug.LogWarning("request.route is null or empty");
                return;
            }
            JsonData jd = new JsonData();
            request.Serialize(ref jd);            
            try{
                // Publishes the UTF-8 JSON text at-least-once to a topic equal to request.route; a
                // failure only clears IsConnected.
                conn.Publish(topic, System.Text.Encoding.UTF8.GetBytes(jd.ToJson()), MqttQos.AtLeastOnce, false);
            }catch (System.Exception ex){
               IsConnected = false;
            }
        }

        void SendAutoRequest<T>(HttpMsgRequest request){
        }

        public  void SendRequest<T>(MsgBaseRequest request, Action<T> handler) where T : MsgBaseResponse, new()
        {
            // Request types marked with HttpAttribute use AutoSerialize and AutoDeSerialize and
            // put the route into the query string. All other request types put the route into the
            // path and use Serialize and DeSerialize.
            object[] attrs = request.GetType().GetCustomAttributes(typeof(HttpAttribute), false);
            if (attrs.Length != 0){
                HttpMsgRequest httpRequest = request as HttpMsgRequest;
                if (httpRequest == null){
                    Debug.LogWarning("HTTP protocol requester must inherit BaseClass(HttpMsgRequest)");
                }
                JsonData jd = new JsonData();
                httpRequest.AutoSerialize(jd);
                NDHttpRequest cusRequest = null;
                string method = null;
                string url = null;
                if (HttpServerIp.ToLower().StartsWith("http"))
                {
                    url = string.Format("{0}:{1}/?{2}", HttpServerIp, HttpServerPort, request.route);
                }
                else
                {
                    url = string.Format("http://{0}:{1}/?{2}", HttpServerIp, HttpServerPort, request.route);
                }
                // These blocks test the method one after another. GET and HEAD send no body, and
                // method holds the verb text that goes into the signature.
                if (httpRequest.method == HTTPMethods.Post){
                    cusRequest = new NDHttpRequest(new Uri(url));
                    cusRequest.MethodType = HTTPMethods.Post;
                    cusRequest.SetHeader("Content-Type", "application/json;charset=UTF-8");
                    cusRequest.RawData = Encoding.UTF8.GetBytes(jd.ToJson());
                    method = "POST";
                }
                if (httpRequest.method == HTTPMethods.Delete){
                    cusRequest = new NDHttpRequest(new Uri(url));
                    cusRequest.MethodType = HTTPMethods.Delete;
                    cusRequest.SetHeader("Content-Type", "application/json;charset=UTF-8");
                    cusRequest.RawData = System.Text.Encoding.UTF8.GetBytes(jd.ToJson());
                    method = "DELETE";
                }
                if (httpRequest.method == HTTPMethods.Put){
                    cusRequest = new NDHttpRequest(new Uri(url));
                    cusRequest.MethodType = HTTPMethods.Put;
                    cusRequest.SetHeader("Content-Type", "application/json;charset=UTF-8");
                    cusRequest.RawData = System.Text.Encoding.UTF8.GetBytes(jd.ToJson());
                    method = "PUT";
                }
                if (httpRequest.method == HTTPMethods.Get){
                    cusRequest = new NDHttpRequest(new Uri(url));
                    cusRequest.MethodType = HTTPMethods.Get;
                    method = "GET";
                }
                if (httpRequest.method == HTTPMethods.Patch){
                    cusRequest = new NDHttpRequest(new Uri(url));
                    cusRequest.SetHeader("Content-Type", "application/json;charset=UTF-8");
                    cusRequest.MethodType = HTTPMethods.Patch;
                    cusRequest.RawData = System.Text.Encoding.UTF8.GetBytes(jd.ToJson());
                    method = "PATCH";
                }
                if (httpRequest.method == HTTPMethods.Head){
                    cusRequest = new NDHttpRequest(new Uri(url));
                    cusRequest.SetHeader("Content-Type", "application/json;charset=UTF-8");
                    cusRequest.MethodType = HTTPMethods.Head;
                    method = "HEAD";
                }
                Debug.LogFormat("Request requestID url:{0}", url);
                Debug.LogFormat("body:{0}", jd.ToJson());
                // With both a token and a mac key the header is a signed MAC value. With a token
                // alone the token is sent as is, and with no token no Authorization header is set.
                if (!string.IsNullOrEmpty(_AccessToken) && !string.IsNullOrEmpty(_MacKey)){
                    string authtoken;
                    if (string.IsNullOrEmpty(_UcTime))
                    {
                        // The signature covers only the method, PathAndQuery and Host, not the
                        // body or other headers. TimeSpan.Zero means the nonce uses the local
                        // clock unchanged.
                        authtoken = AuthorizationTool.GetAuthorization(method, new Uri(url).PathAndQuery, new Uri(url).Host, _AccessToken, _MacKey, TimeSpan.Zero);
                    }
                    else {
                        authtoken = AuthorizationTool.GetAuthorization(method, new Uri(url).PathAndQuery, new Uri(url).Host, _AccessToken, _MacKey, _span);
                    }
                    cusRequest.SetHeader("Authorization", authtoken);
                }
                else{
                    if (!string.IsNullOrEmpty(_AccessToken)){
                        cusRequest.SetHeader("Authorization", _AccessToken);
                    }
                }
                // The TenantId header is added only when a non-empty tenant was given.
                if (!string.IsNullOrEmpty(_TenantId)){
                    cusRequest.SetHeader("TenantId", _TenantId);
                }

                cusRequest.IsKeepAlive = true;                        
                cusRequest.DisableCache = true;                       
                // Runs when NDHttpManager completes the request. A fresh T is filled, and handler
                // is invoked whether the response is missing, non-200 or unparsable.
                cusRequest.callback = (NDHttpRequest req, NDHttpResponse rep) =>{
                    T t = new T();
                    HttpMsgResponse htResponse = t as HttpMsgResponse;
                    if (htResponse == null)
                    {
                        Debug.LogWarning("HTTP protocol responseer must inherit BaseClass(HttpMsgResponse)");
                    }
                    // A null response means no HTTP reply arrived; in that case only
                    // HttpServerErrorMsg is set.
                    if (rep != null)
                    {
                        GameTool.Log("HTTP:RESPONSE uri ==== " + req.uri?.ToString() + "content === " + rep.DataAsText);
                        htResponse.HttpCode = rep.StatusCode;
                        string str = rep.DataAsText;
                        try{
                            if (!string.IsNullOrEmpty(str)){
                                JsonData serverMangerResponseJd = JsonMapper.ToObject(str);
                                // For non-200 statuses both the raw body and the parsed error
                                // fields are kept, and the body is still passed to AutoDeSerialize
                                // afterwards.
                                if (rep.StatusCode != (int)HttpStatusCode.OK){
                                    htResponse.HttpServerErrorMsg = str;
                                    HttpErrorInfo httpErrorInfo = new HttpErrorInfo();
                                    httpErrorInfo.DeSerialize(serverMangerResponseJd);
                                    htResponse.HttpErrorInfo = httpErrorInfo;
                                }
                                htResponse.AutoDeSerialize(serverMangerResponseJd);
                            }
                        }
                        catch{
                            // Parse or deserialization errors are only logged. The handler still
                            // receives t with whatever was set before the failure, including
                            // HttpCode.
                            Debug.LogWarning("json解析失败");
                        }
                        handler?.Invoke(t);
                    }
                    else
                    {
                        htResponse.HttpServerErrorMsg = "can not found the server!!";
                        handler?.Invoke(t);
                    }
                };
                // The request's own headers are set last, after Content-Type, Authorization and
                // TenantId.
                foreach (KeyValuePair<string, string> kv in httpRequest.headers){
                    cusRequest.SetHeader(kv.Key, kv.Value);
                }
                NDHttpManager.Instance.SendRequest(cusRequest);
            }
            else{
                string url = null;
                if (HttpServerIp.ToLower().StartsWith("http")){
                    url = string.Format("{0}:{1}/{2}", HttpServerIp, HttpServerPort, request.route);
                }
                else{
                    url = string.Format("http://{0}:{1}/{2}", HttpServerIp, HttpServerPort, request.route);
                }
                NDHttpRequest cusRequest = null;    
                JsonData jd = new JsonData();
                request.Serialize(ref jd);            
                // An explicit cast: a request that is not an HttpMsgRequest throws
                // InvalidCastException here.
                HttpMsgRequest httpRequest = (HttpMsgRequest)request;
                if (httpRequest == null){
                    Debug.LogWarning("HTTP protocol requester must inherit BaseClass(HttpMsgRequest)");
                }
                string method = null;
                if (httpRequest.method == HTTPMethods.Post){
                    cusRequest = new NDHttpRequest(new Uri(url)); 
                    cusRequest.MethodType = HTTPMethods.Post;  
                    cusRequest.SetHeader("Content-Type", "application/json; charset=UTF-8");
                    cusRequest.RawData= Encoding.UTF8.GetBytes(jd.ToJson());
                    method = "POST"; 
                }
                if (httpRequest.method == HTTPMethods.Delete){
                    cusRequest = new NDHttpRequest(new Uri(url)); 
                    cusRequest.MethodType = HTTPMethods.Delete;  
                    cusRequest.SetHeader("Content-Type", "application/json;charset=UTF-8");
                    cusRequest.RawData = System.Text.Encoding.UTF8.GetBytes(jd.ToJson()); 
                    method = "DELETE";
                }
                if (httpRequest.method == HTTPMethods.Put){
                    cusRequest = new NDHttpRequest(new Uri(url)); 
                    cusRequest.MethodType = HTTPMethods.Put;  
                    cusRequest.SetHeader("Content-Type", "application/json;charset=UTF-8");
                    cusRequest.RawData = System.Text.Encoding.UTF8.GetBytes(jd.ToJson());
                    method = "PUT";
                }
                if (httpRequest.method == HTTPMethods.Get){
                    // GET sends the serialized fields as a query string, with values URL-escaped.
                    // For example, {a:1,b:2} appends ?a=1&b=2. This happens before signing, so
                    // the query is part of the MAC.
                    IDictionary objDict = jd as IDictionary;
                    // index tracks whether ? or & starts the next pair.
                    int index = 0;
                    foreach (var key in objDict.Keys){
                        string startChar = index == 0 ? "?" : "&";
                        index++;
                        url = url + startChar + key + "=" + Uri.EscapeDataString(objDict[key].ToString());
                    }
                    cusRequest = new NDHttpRequest(new Uri(url)); 
                    cusRequest.MethodType = HTTPMethods.Get; 
                    method = "GET";
                }
                if (httpRequest.method == HTTPMethods.Patch){
                    cusRequest = new NDHttpRequest(new Uri(url)); 
                    cusRequest.SetHeader("Content-Type","application/json;charset=UTF-8");
                    cusRequest.MethodType = HTTPMethods.Patch;  
                    cusRequest.RawData = System.Text.Encoding.UTF8.GetBytes(jd.ToJson());
                    method = "PATCH";
                }
                if (httpRequest.method == HTTPMethods.Head){
                    cusRequest = new NDHttpRequest(new Uri(url)); 
                    cusRequest.SetHeader("Content-Type", "application/json;charset=UTF-8");
                    cusRequest.MethodType = HTTPMethods.Head;  
                    method = "HEAD";
                } 
                Debug.LogFormat("Request requestID url:{0}", url);
                Debug.LogFormat("body:{0}",jd.ToJson());
                if (!string.IsNullOrEmpty(_AccessToken) && !string.IsNullOrEmpty(_MacKey)){
                    string authtoken;
                    if (string.IsNullOrEmpty(_UcTime))
                    {
                        authtoken = AuthorizationTool.GetAuthorization(method, new Uri(url).PathAndQuery, new Uri(url).Host, _AccessToken, _MacKey, TimeSpan.Zero);
                    }
                    else{
                        authtoken = AuthorizationTool.GetAuthorization(method, new Uri(url).PathAndQuery, new Uri(url).Host, _AccessToken, _MacKey, _span);
                    }
                    cusRequest.SetHeader("Authorization", authtoken);
                }
                else{
                    if (!string.IsNullOrEmpty(_AccessToken)){
                        cusRequest.SetHeader("Authorization",_AccessToken);
                    }
                }
                if (!string.IsNullOrEmpty(_TenantId)){
                    cusRequest.SetHeader("TenantId", _TenantId);
                }

                cusRequest.IsKeepAlive = true;                        
                cusRequest.DisableCache = true;                       
                // Same completion rules as the HttpAttribute branch, except that the body is read
                // by the response's own DeSerialize.
                cusRequest.callback = (NDHttpRequest req, NDHttpResponse rep) =>{
                    T t = new T();
                    HttpMsgResponse htResponse = t as HttpMsgResponse;
                    if (htResponse ==null){
                        Debug.LogWarning("HTTP protocol responseer must inherit BaseClass(HttpMsgResponse)");
                    }
                    if (rep != null){
                        GameTool.Log("HTTP:RESPONSE uri ==== " + req.uri?.ToString() + "content === " + rep.DataAsText);
                        htResponse.HttpCode = rep.StatusCode;
                        string str = rep.DataAsText;
                        try{
                            if (!string.IsNullOrEmpty(str)){
                                JsonData serverMangerResponseJd = JsonMapper.ToObject(str);
                                if (rep.StatusCode != (int)HttpStatusCode.OK){
                                    htResponse.HttpServerErrorMsg = str;
                                    HttpErrorInfo httpErrorInfo = new HttpErrorInfo();
                                    httpErrorInfo.DeSerialize(serverMangerResponseJd);
                                    htResponse.HttpErrorInfo = httpErrorInfo;
                                }
                                htResponse.DeSerialize(serverMangerResponseJd);
                            }
                        }
                        catch{
                            Debug.LogWarning("json解析失败");
                        }
                        handler?.Invoke(t);
                    }else{
                      htResponse.HttpServerErrorMsg="can not found the server!!";
                      handler?.Invoke(t);
                    }
                };
                foreach (KeyValuePair<string, string> kv in httpRequest.headers){
                    cusRequest.SetHeader(kv.Key, kv.Value);
                }
                GameTool.Log("HTTP:REQUEST uri ==== " + cusRequest.uri?.ToString());
                NDHttpManager.Instance.SendRequest(cusRequest);
           }
        }

        public ClientType GetClientType(){
            return ClientType.MqttAndHttp;
        }

        public  void UnSubscribe<T>(Action<T> handler, string route = null) where T : MsgBaseResponse, new()
        {
            if (handler == null)
            {
                Debug.LogWarning("UnSubscribe failure,The callback is null");
                return;
            }
            string innerroute;
            if (!string.IsNullOrEmpty(route))
            {
                innerroute = route;
            }
            else
            {
                T defaultEntity = new T();
                innerroute = defaultEntity.route;
            }
            if (string.IsNullOrEmpty(innerroute))
            {
                Debug.LogWarning("UnSubscribe failure,topic is null");
                return;
            }

           Dictionary<object, Action<string>> dic = null;
            if (handlerCache.ContainsKey(innerroute))
            {
                dic = handlerCache[innerroute];
                if (dic.ContainsKey(handler))
                {
                    // Removes this handler's wrapper from the topic's multicast delegate; the
                    // result is null once the last wrapper is gone.
                    pushHandlers[innerroute] -= dic[handler];
                    // Only when the last wrapper is gone is the topic dropped from dispatch and
                    // unsubscribed on the broker, so other handlers on the topic keep receiving.
                    if (pushHandlers[innerroute] == null)
                    {
                        pushHandlers.Remove(innerroute);
                        try
                        {
                            conn.Unsubscribe(innerroute);
                        }
                        catch (System.Exception ex)
                        {
                            // A failed unsubscribe only marks the client disconnected; the local
                            // maps are already updated.
                            IsConnected = false;
                        }
                    }
                    // The topic's inner map stays in handlerCache even when emptied, and a later
                    // Subscribe reuses it.
                    dic.Remove(handler);
                }
            }
        }
    }

    /// <summary>
    /// Builds the MAC Authorization header value for HTTP requests from a timestamped random nonce
    /// and an HMAC-SHA256 over the request line data.
    /// </summary>
    internal class AuthorizationTool
    {
        #region 签名采用的参数
        /// <summary>
        /// r and nonceCount are not used by the signing code here. The random part comes from rng.
        /// </summary>
        public static System.Random r = new System.Random();
        public static int nonceCount = 0;
        /// <summary>
        /// Shared by all calls; GetRandomStr locks on it while drawing bytes.
        /// </summary>
        private static readonly System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create();
        #endregion

        static string CreateNonce(TimeSpan span)
        {
            // Parsing a string with Z yields the epoch converted to local time, so subtracting it
            // from the local DateTime.Now gives milliseconds since the Unix epoch.
            DateTime ndpStartTime = DateTime.Parse("1970-01-01T00:00:00Z");
            // The clock offset is removed before formatting. Example: with a 5 s span the
            // timestamp is 5000 ms lower than the local clock's, and the result has the form
            // milliseconds, colon, then 8 random letters or digits.
            string nonce = ((long)(DateTime.Now - span - ndpStartTime).TotalMilliseconds).ToString() + ":" + GetRandomStr(8);
            return nonce;
        }

        static string GetRandomStr(int num)
        {
            string str = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            int len = str.Length;
            StringBuilder sb = new StringBuilder(num);
            byte[] buffer = new byte[1];
            // With 62 symbols, limit = 256 - 256 % 62 = 248. Bytes 248 to 255 are discarded, so
            // every symbol is reached by exactly four accepted byte values and none is favoured.
            int limit = 256 - (256 % len);
            lock (rng)
            {
                while (sb.Length < num)
                {
                    rng.GetBytes(buffer);
                    if (buffer[0] < limit)
                    {
                        sb.Append(str[buffer[0] % len]);
                    }
                }
            }
            return sb.ToString();
        }

        static string Hmac(string key, string content)
        {
            // Key and content are converted one byte per char with ISO-8859-1; the 32-byte
            // HMAC-SHA256 digest is returned as 44 Base64 characters.
            var encoder = Encoding.GetEncoding("ISO-8859-1");
            var hmac = new System.Security.Cryptography.HMACSHA256(encoder.GetBytes(key));

            byte[] digest = hmac.ComputeHash(encoder.GetBytes(content));
            return System.Convert.ToBase64String(digest);
        }

        static string Hmac(string key, string nonce, string httpMethod, string url, string host)
        {
            // The signed text is the nonce, the upper-cased method, the path-and-query and the
            // host, each followed by a newline, including the last one.
            string content = string.Format("{0}\n{1}\n{2}\n{3}\n", nonce, httpMethod.ToUpper(), url, host);
            return Hmac(key, content);
        }

        /// <summary>
        /// 此秘钥用来对请求者的身份进行安全的校验。
        /// </summary>
        /// <param name="httpMethod"></param>
        /// <param name="url"></param>
        /// <param name="host"></param>
        /// <param name="AccessToken"></param>
        /// <param name="mackey"></param>
        /// <param name="timeSpan">客户端与服务端时间差span</param>
        /// <returns></returns>
        public static string GetAuthorization(string httpMethod, string url, string host, string AccessToken, string mackey, TimeSpan timeSpan)
        {
            string nonce = CreateNonce(timeSpan);
            string mac = Hmac(mackey, nonce, httpMethod, url, host);
            // id is the access token; the nonce is sent unchanged next to the Base64 mac computed
            // over it.
            string authorization = string.Format("MAC id=\"{0}\",nonce=\"{1}\",mac=\"{2}\"", AccessToken, nonce, mac);
            return authorization;
        }
    }
}
