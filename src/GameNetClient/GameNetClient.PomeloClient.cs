/*
 * Wraps one Pomelo socket and hands every result back through the shared PomeloTimerManager.
 * Connect results, error callbacks and pushes are queued as actions, and request replies are
 * stored in the manager's pending-request table, so all of them reach callers inside the manager's
 * Update. Each request gets a per-client increasing id written into its JSON body, is filed under
 * this client's SocketType, and is matched to its reply by the id the server echoes. A socket
 * exception or close runs OnError, which disconnects this client and drops the pending requests
 * and queued pushes of all clients.
 */
using System;
using System.Collections.Generic;
using Pomelo.DotNetClient;
using UnityEngine;
using LitJson;
namespace GameNetClient
{
    /// <summary>
    /// Pomelo-gameServer客户端
    /// </summary>
    public class NDPomeloClient
    {
        /// <summary>
        /// Shared by all instances. Each client's first OnConnect takes the next value, so the
        /// first client to connect gets 1 and the next gets 2.
        /// </summary>
        internal static int SocketTypeCount = 0;
        public string ConnectServerIp { get; internal set; }
        public int ConnectServerport { get; internal set; }

        public bool isConnected { get; internal set; }

        /// <summary>
        /// Maps a route to a map from the caller's push delegate to the wrapper registered on the
        /// socket. UnListenPush needs that wrapper to call off.
        /// </summary>
        public Dictionary<string, Dictionary<object, Action<JsonData>>> handlerCache = new Dictionary<string, Dictionary<object, Action<JsonData>>>();

        /// <summary>
        /// Key of this client's bucket in the manager's ALLRequests. It stays -1 until the socket
        /// first reports a connection, and then keeps its value across reconnects.
        /// </summary>
        public int SocketType = -1;

        /// <summary>
        /// 消息请求的计数
        /// </summary>
        internal ulong currentRequestId = 0;

        /// <summary>
        /// 断线重连等的错误回调处理
        /// </summary>
        internal event Action<ErrorCode> errorHandler;

        /// <summary>
        /// Set by whichever runs first, the connect callback or the exception handler, so only one
        /// of them queues a result for resultHandler.
        /// </summary>
        internal bool hasConnectResult;
        private Action<bool> resultHandler;

        private PomeloClient pClientSocket;

        private PomeloTimerManager timerMgr;
        /// <summary>
        /// 初始化连接的目标服务器
        /// </summary>
        /// <param name="pszServerIP"></param>
        /// <param name="nServerPort"></param>
        public NDPomeloClient(string pszServerIP, int nServerPort)
        {
            timerMgr = PomeloTimerManager.Instance;

            pClientSocket = new PomeloClient(pszServerIP, nServerPort);
            isConnected = false;
            ConnectServerIp = pszServerIP;
            ConnectServerport = nServerPort;

            pClientSocket.OnException += (string exception) =>
            {
                // A failure before any connect result reports false to the connect callback. Later
                // exceptions skip this block and only take the error path below.
                if (hasConnectResult == false)
                {
                    lock (timerMgr.AllConnectInvokes)
                    {
                        // Queued rather than called here, so the callback runs inside the
                        // manager's Update.
                        timerMgr.AllConnectInvokes.Enqueue(() =>
                        {
                            Debug.LogError("Pomelo连接失败:" + exception.ToString());
                            if (resultHandler != null)
                            {
                                resultHandler(false);
                            }
                        });
                    }
                    hasConnectResult = true;
                }

                // Runs on every exception, connected or not. errorHandler is read at this moment,
                // so handlers added afterwards are not called for this error.
                OnError(errorHandler, ErrorCode.UnConnect);
            };
            pClientSocket.OnConnect += () =>
            {

                // Only the first connection assigns a number. Interlocked keeps two clients that
                // connect at once from getting the same value.
                if (SocketType == -1)
                {
                    SocketType = System.Threading.Interlocked.Increment(ref NDPomeloClient.SocketTypeCount);
                }


            };
        }


        public void SetCompressionConfig(JsonData serverProtos, JsonData clientProtos)
        {
            if (pClientSocket == null)
            {
                return;
            }
            pClientSocket.SetCompressionConfig(serverProtos, clientProtos);
        }


        /// <summary>
        /// 连接pomelo服务器
        /// </summary>
        /// <param name="callback"></param>
        public void connect(Action<bool> callback)
        {
            if (isConnected && SocketType != -1)
            {
                Debug.LogWarning("The server has been connected.");
                return;
            }
            hasConnectResult = false;
            // This handler is removed again in DisConnect. It is taken off first, so a connect
            // retried after a failure holds it once.
            Transporter.OnSocketClosedEvent -= SocketClosedHandler;
            Transporter.OnSocketClosedEvent += SocketClosedHandler;
            // Both the success path below and the exception handler report through this field, so
            // a later connect replaces the callback of an earlier one.
            resultHandler = callback;
            pClientSocket.connect((msg) =>
            {
                if (hasConnectResult == false)
                {
                    lock (timerMgr.AllConnectInvokes)
                    {
                        timerMgr.AllConnectInvokes.Enqueue(() =>
                        {
                            // isConnected turns true only when this queued action runs. Until the
                            // manager's next Update after the connect callback, SendRequest and
                            // SendNotify still throw.
                            isConnected = true;
                            Debug.Log("Pomelo连接成功");
                            if (resultHandler != null)
                            {
                                resultHandler(true);
                            }
                            // Subscribed after each successful connect. DisConnect removes it
                            // before closing the socket, so a requested close is not reported as
                            // an error.
                            pClientSocket.OnDisconnect += OnDisconnectHandler;
                        });
                    }
                    hasConnectResult = true;
                }
            });

        }

        private void OnDisconnectHandler()
        {
            Debug.LogError("OnDisconnectHandler");
            OnError(errorHandler, ErrorCode.Close);
        }

        /// <summary>
        /// 向 pomelo服务器 发送 请求
        ///  
        /// PackageType.PKG_DATA（请求响应）类型包体之后是Message。
        /// Message类型的包体结构如下表所示：
        /// flag    --->|1字节|无符号整型；此flag分为entity和字段
        /// id      --->|1~5字节|无符号整型    ---请求响应时使用此id
        /// route   --->|1个或2个字节|无符号整型；如果使用压缩的路由表，则可以通过协商来设置为2个字节。
        /// body    --->合法的json(包体非Byte编码)
        /// request_id:是GameClient与服务器维护的递增
        /// </summary>
        /// <param name="requestArg"></param>
        /// <param name="handler"></param>
        public void SendRequest(Request requestArg, Action<Response> handler)
        {
            // Works on a copy, so the caller's Request object can be reused. The copy keeps the
            // caller's timeout.
            Request request = new Request(requestArg.route, requestArg.jsonData, requestArg.timeOut);

            // Throws instead of calling handler, so the handler is never invoked on this path.
            if (!isConnected || SocketType == -1)
            {
                throw new Exception("connection status is unConnect");
            }

            JsonData jsonData = null;
            try
            {
                jsonData = JsonMapper.ToObject(request.jsonData);
            }
            catch (Exception)
            {
                Debug.LogError(string.Format("Error, request failed,request Json format error.Route:{0}", request.route));
                // An invalid JSON body is logged and dropped. The handler is never called and no
                // id is used up.
                return;
            }

            // Ids are per client and start at 1. Two clients can both use id 1, which is why the
            // manager keys requests by SocketType first.
            currentRequestId++;
            request.request_id = currentRequestId;
            // Sent as a string inside the body. The reply must carry it back, because replies are
            // matched by this value and not by the captured callback.
            jsonData.Add("request_id", currentRequestId.ToString());
            lock (timerMgr.ALLRequests)
            {
                if (!timerMgr.ALLRequests.ContainsKey(SocketType))
                {
                    timerMgr.ALLRequests.Add(SocketType, new Dictionary<ulong, Request>());
                }
                // Every change to ALLRequests is followed by SameStore under the same lock,
                // because the manager walks the snapshot rather than this dictionary.
                timerMgr.ALLRequests[SocketType].Add(request.request_id, request);
                timerMgr.SameStore();
            }

            request.requesttimestamp = DateTime.Now.Ticks;
            request.callback = handler;
            pClientSocket.request(request.route, jsonData, (Content) =>
            {
                ulong request_id = 0;
                if (Content.ContainsKey("request_id"))
                {
                    request_id = ulong.Parse(Content["request_id"].AsString);
                }
                else
                {
                    // A missing id leaves request_id at 0, which matches no pending request since
                    // ids start at 1. The reply is lost and the request later times out.
                    Debug.LogError(string.Format("Error,The server must return the message with the 'request_id' field.route:{0}", request.route));
                }

                int code = 0;
                if (Content.ContainsKey("code"))
                {
                    code = int.Parse(Content["code"].AsString);
                }
                else
                {
                    Debug.LogError(string.Format("Error,The server must return the message with the 'code' field.route:{0}", request.route));
                    // Without a code the reply is dropped here, and the request ends by timeout.
                    return;
                }
                GameTool.Log("POMELO:RESPONSE" + "route ==== " + request.route + "content === " + Content.ToJson());

                Response response = new Response(Content.ToJson());
                response.request_id = request_id;
                response.code = code;
                lock (timerMgr.ALLRequests)
                {
                    // A reply whose bucket was removed by a disconnect while it was in flight is
                    // dropped.
                    Dictionary<ulong, Request> requests;
                    if (timerMgr.ALLRequests.TryGetValue(SocketType, out requests) && requests.ContainsKey(request_id))
                    {
                        response.requesttimestamp = requests[request_id].requesttimestamp;
                        // Only the response is stored here. The manager's next RequestProcess
                        // finds it and queues the callback.
                        requests[request_id].response = response;
                    }
                    timerMgr.SameStore();
                }

            });
        }

        /// <summary>
        /// 向 pomelo服务器 发送 通知(无返回数据)，也可用于向gameServer授权
        /// PackageType.PKG_DATA（请求响应）类型包体之后是Message。
        /// Message类型的包体结构如下表所示：
        /// flag    --->|1字节|无符号整型；此flag分为entity和字段
        /// route   --->|1个或2个字节|无符号整型；如果使用压缩的路由表，则可以通过协商来设置为2个字节。
        /// body    --->合法的json(包体非Byte编码)
        /// request_id    --->预留为0，请求数组 
        /// </summary>
        /// <param name="request"></param>
        public void SendNotify(Request request)
        {
            // Notifies get no id and are not tracked, so nothing times out and no reply is
            // expected.
            if (!isConnected || SocketType == -1)
            {
                throw new Exception("connection status is unConnect");
            }

            JsonData jsonData;
            try
            {
                jsonData = JsonMapper.ToObject(request.jsonData);
            }
            catch (Exception)
            {
                Debug.LogError(string.Format("Error, request failed,request Json format error.route:{0}", request.route));
                return;
            }

            pClientSocket.notify(request.route, jsonData);
        }

        /// <summary>
        /// 监听服务器推送过来的Route,需要主动释放
        /// 
        /// PackageType.PKG_DATA（请求响应）类型包体之后是Message。
        /// Message类型的包体结构如下表所示：
        /// flag    --->|1字节|无符号整型；此flag分为entity和字段
        /// route   --->|1个或2个字节|无符号整型；如果使用压缩的路由表，则可以通过协商来设置为2个字节。
        /// body    --->合法的json(包体非Byte编码)
        /// request_id    --->服务器push方式的请求 为0；其余为Client的请求
        /// </summary>
        /// <param name="route"></param>
        /// <param name="onPush"></param>
        public void ListenPush(string route, Action<Response> onPush)
        {
            if (onPush == null)
                return;

            // Each push is turned into a Response with code 200 and id 0, then queued so that
            // onPush runs in the manager's Update.
            Action<JsonData> pushHandler = (JsonData Content) =>
            {
                GameTool.Log("POMELO:SUBSCRIBE," + "route====" + route + "content===" + Content.ToJson());
                Response resp = new Response(Content.ToJson());
                resp.request_id = 0;
                resp.code = 200;
                resp.requesttimestamp = 0;

                lock (timerMgr.AllPushsInvokes)
                {
                    timerMgr.AllPushsInvokes.Enqueue(() =>
                    {
                        onPush(resp);
                    });
                }


            };

            Dictionary<object, Action<JsonData>> list = null;
            // Registering the same delegate twice for one route is ignored. Delegate equality
            // compares target and method, so a new lambda counts as a different handler.
            if (handlerCache.ContainsKey(route))
            {
                list = handlerCache[route];
                if (!list.ContainsKey(onPush))
                {
                    list.Add(onPush, pushHandler);
                }
                else
                {
                    return;
                }

            }
            else
            {
                list = new Dictionary<object, Action<JsonData>>();
                handlerCache.Add(route, list);
                list.Add(onPush, pushHandler);

            }
            // Registered only after the cache entry exists, so UnListenPush can find the wrapper
            // it must pass to off.
            pClientSocket.on(route, pushHandler);
        }

        /// <summary>
        /// 取消监听服务器推送过来的Route
        /// </summary>
        /// <param name="route"></param>
        /// <param name="onPush"></param>
        public void UnListenPush(string route, Action<Response> onPush)
        {
            if (onPush == null)
                return;

            Dictionary<object, Action<JsonData>> list = null;
            if (handlerCache.ContainsKey(route))
            {
                list = handlerCache[route];
                if (list.ContainsKey(onPush))
                {
                    // Removes the wrapper rather than onPush, because only the wrapper was given
                    // to on. A route entry that becomes empty stays in the cache.
                    pClientSocket.off(route, list[onPush]);
                    list.Remove(onPush);
                }
            }
        }

        /// <summary>
        /// Does nothing unless connected. Clears IsConnected, so connect works again. The pending
        /// requests of this socket are dropped without their callbacks being called. All queued
        /// pushes are cleared, including those of other clients.
        /// </summary>
        public void DisConnect()
        {
            if (!isConnected)
            {
                Debug.LogWarning("The server has not been connected.");
                return;
            }
            isConnected = false;

            // Detaching both handlers first keeps this requested close from re-entering OnError.
            Transporter.OnSocketClosedEvent -= SocketClosedHandler;
            pClientSocket.OnDisconnect -= OnDisconnectHandler;
            try
            {
                pClientSocket.disconnect();
            }
            catch (Exception)
            {
            }

            lock (timerMgr.ALLRequests)
            {
                if (timerMgr.ALLRequests.ContainsKey(SocketType))
                {
                    timerMgr.ALLRequests.Remove(SocketType);
                }
                timerMgr.SameStore();
            }

            lock (timerMgr.AllPushsInvokes)
            {
                timerMgr.AllPushsInvokes.Clear();
            }
        }

        /// <summary>
        /// Subscribed in connect through the Transporter type rather than through this client's
        /// socket. Any close it reports is handled as ErrorCode.Close.
        /// </summary>
        private void SocketClosedHandler(string message)
        {
            Debug.LogError(message);
            OnError(errorHandler, ErrorCode.Close);
        }


        /// <summary>
        /// Called from the socket's exception and close handlers. It disconnects this client,
        /// queues callback with errorCode on the manager's connect queue, then clears the pending
        /// requests of every socket type (not only this client's) along with all queued pushes.
        /// </summary>
        public void OnError(Action<ErrorCode> callback, ErrorCode errorCode)
        {
            // DisConnect returns early when not connected. After a failed connect its cleanup is
            // skipped, and only the clears below run.
            DisConnect();
            lock (timerMgr.AllConnectInvokes)
            {
                timerMgr.AllConnectInvokes.Enqueue(() =>
                {
                    if (callback != null)
                        callback(errorCode);
                });
            }

            isConnected = false;
            lock (timerMgr.ALLRequests)
            {
                timerMgr.ALLRequests.Clear();
                timerMgr.SameStore();
            }
            lock (timerMgr.AllPushsInvokes)
            {
                timerMgr.AllPushsInvokes.Clear();
            }
        }


    }
}
