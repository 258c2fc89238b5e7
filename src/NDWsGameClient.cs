/*
 * Wraps a WebSocket as an INDGameClient. Connect opens the socket and, on open, sends a
 * bindClientId request carrying the user id; requests, notifies and subscriptions all pass through
 * wsRequest, which either sends a route/type/content envelope or registers or removes a callback.
 * receiveMessage looks callbacks up in the responses table, by route for pushes and by request id
 * for replies. Replies are attached to the pending Request held in the shared PomeloTimerManager
 * table under this client's SocketType, and push payloads are queued on the manager's
 * AllPushsInvokes. The send paths throw unless the socket is open, so Connect must succeed first.
 */
using GameNetClient;
using LitJson;
using System;
using System.Collections.Generic;
using UnityEngine;
using WebScoketModule;
//手动创建，Ws的封装类，实现INDGameClient接口，具体实现了Http的请求与回调
internal class NDWsGameClient : INDGameClient
{
    WebScoketModule.NDWebSocket ws;
    PomeloTimerManager timerMgr;
    /// <summary>
    /// Callback table shared by pushes and replies: push entries are keyed by route and hold every
    /// subscriber combined into one delegate; reply entries are keyed by the request id as a
    /// decimal string, such as "5", and are removed after their one call.
    /// </summary>
    Dictionary<string, Action<JsonData>> responses = new Dictionary<string, Action<JsonData>>();
    /// <summary>
    /// Per route, maps each subscribed handler to the wrapper action built for it, so UnSubscribe
    /// can remove that exact delegate instance from the combined push delegate.
    /// </summary>
    Dictionary<string, Dictionary<object, Action<JsonData>>> handlerCache = new Dictionary<string, Dictionary<object, Action<JsonData>>>();
    /// <summary>
    /// Stays -1 until the first successful open, then takes a number from the shared
    /// NDPomeloClient.SocketTypeCount counter; it keys this client's table in timerMgr.ALLRequests
    /// and is kept across reconnects.
    /// </summary>
    public int SocketType = -1;
    /// <summary>
    /// Incremented before use, so the first request id is 1; it is never reset, so ids keep rising
    /// across reconnects.
    /// </summary>
    internal ulong currentRequestId = 0;
    private Action<ErrorCode> errorHandler;

    string userId;
    string uri;
    public NDWsGameClient(string WsServerIP, int WsServerPort, string userId)
    {
        // Registers this client with the timer manager singleton, which also holds the
        // pending-request table and the push queue used below.
        timerMgr = PomeloTimerManager.Instance;
        timerMgr.gamelists.Add(this);

        ConnectServerIp = WsServerIP;
        ConnectServerport = WsServerPort;

        // The uri is built once here, so a later change to ConnectServerIp or ConnectServerport
        // does not affect Connect.
        uri = string.Format("ws://{0}:{1}",ConnectServerIp,ConnectServerport);
        this.userId = userId;
    }

    public string ConnectServerIp
    {
        get; internal set;
    }

    public int ConnectServerport
    {
        get; internal set;
    }

    public bool IsConnected
    {
        get; internal set;
    }

    public event Action OnDisconnect;

    public event Action<ErrorCode> OnErrorConnect;
    public event Action<bool> OnConnect;

    public void Connect(Action<bool> callback)
    {
        // A second Connect while connected returns without calling callback.
        if (IsConnected)
        {
            Debug.LogWarning("The server has been connected.");
            return;
        }
        ws = new WebScoketModule.NDWebSocket(new Uri(uri));
        ws.OnMessage = receiveMessage;

        // Before the socket opens, an error counts as a failed connect: OnConnect(false), then the
        // callback with false, then OnErrorConnect(UnConnect).
        OnNDWebSocketErrorDelegate err = (NDWebSocket websocket, Exception ex) =>
        {
            OnConnect?.Invoke(false);
            Debug.LogError("WEBSOCKET连接失败");
            callback?.Invoke(false);
            OnErrorConnect?.Invoke(ErrorCode.UnConnect);
        };
        // Any close marks the client disconnected and reports ErrorCode.Close; DisConnect detaches
        // this handler first, so a deliberate close does not report it.
        OnNDWebSocketClosedDelegate closeDe = (NDWebSocket websocket, ushort code, string reason) =>
        {
            IsConnected = false;
            OnErrorConnect?.Invoke(ErrorCode.Close);
        };
        ws.OnError = err;
        ws.OnClosed = closeDe;
        ws.OnOpen = (NDWebSocket websocket) =>
        {
            // Only the first open assigns SocketType, so requests still pending in ALLRequests
            // keep the same table after a reconnect.
            if (SocketType == -1)
            {
                SocketType = System.Threading.Interlocked.Increment(ref NDPomeloClient.SocketTypeCount);
            }
            // A later error, such as a dropped connection, is raised as a close, not as a failed connect.
            ws.OnError = (NDWebSocket socket, Exception ex) => socket.OnClosed?.Invoke(socket, 0, ex.Message);
            //发送绑定信息,向后台传值
            var request = new BindClientIdRequest() { clientId = userId };
            // IsConnected is set before the bind request and before OnConnect and callback run, so
            // those handlers see a connected client; the bind reply is ignored by the empty
            // handler.
            IsConnected = true;
            SendRequest<BindClientIdResponse>(request, (response) => { });
            OnConnect?.Invoke(true);
            Debug.Log("WEBSOCKET连接成功");
            callback?.Invoke(true);
        };
        ws.Open();
    }

    public void DisConnect()
    {
        if (!IsConnected)
        {
            Debug.LogWarning("The server has not been connected.");
            return;
        }
        // The flag drops and OnClosed is cleared before Close, so closing here raises only
        // OnDisconnect, not OnErrorConnect(Close).
        IsConnected = false;
        ws.OnClosed = null;
        ws.Close();
        OnDisconnect?.Invoke();
    }

    private void receiveMessage(NDWebSocket socket, string msg)
    {
        var json = JsonMapper.ToObject(msg);
        // The type field is read as a string and parsed as an int; a non-numeric value makes
        // int.Parse throw.
        WSMSG_TYPE type = (WSMSG_TYPE)int.Parse(json["type"].AsString);
        JsonData content;
        // content may arrive as a JSON-encoded string, which is parsed a second time, or as an
        // object that is used as is.
        if (json["content"].IsString)
        {
            content = JsonMapper.ToObject(json["content"].AsString);

        }
        else
        {
            content = json["content"];
        }

        // Pushes are matched by route and replies by the request_id inside content; any other type
        // leaves msgId null and the frame is dropped.
        string msgId = null;
        if (type == WSMSG_TYPE.MSG_PUSH)
        {
            msgId = json["route"].AsString;


        }
        else
        {
            if (type == WSMSG_TYPE.MSG_RESPONSE)
            {
                msgId = content["request_id"].AsString;
            }
        }
        // For example, a reply whose content is the string {"request_id":"3",...} is parsed, found
        // under "3", invoked and then removed.
        if (msgId != null && responses.ContainsKey(msgId))
        {
            // ?.Invoke covers a push route whose subscribers have all been removed, because that
            // key stays with a null delegate; push entries are kept for later messages.
            responses[msgId]?.Invoke(content);
            if (type == WSMSG_TYPE.MSG_RESPONSE)
            {
                responses.Remove(msgId);
            }
        }
    }

    public ClientType GetClientType()
    {
        return ClientType.WebSocket;
    }

    public void Subscribe<T>(Action<T> handler, string route = null) where T : MsgBaseResponse, new()
    {
        if (handler == null)
        {
            Debug.LogWarning("Subscribe failure,The callback is null");
            return;
        }
        var tValue = new T();
        string innerroute;
        // An explicit route wins over the default route of T; if both are empty, the subscription
        // is refused.
        if (!string.IsNullOrEmpty(route))
        {
            innerroute = route;
        }
        else
        {
            innerroute = tValue.route;
        }
        if (string.IsNullOrEmpty(innerroute))
        {
            Debug.LogWarning("Subscribe failure,route is null");
            return;
        }
        var onPush = new Action<Response>((Response innerResponse) =>
        {
            var t = new T();
            t.DeSerialize(JsonMapper.ToObject(innerResponse.jsonData));
            handler?.Invoke(t);
        });


        Action<JsonData> action = (JsonData Content) =>
        {
            GameTool.Log("WEBSOCKET:SUBSCRIBE route ==== " + innerroute + "content === " + Content.ToJson());
            // A push without a data field gives onPush an empty JSON text; code and request_id are
            // copied from the push content and the timestamp is zeroed.
            var data = JsonHelper.ReadJsonData(Content, "data");
            var resp = new Response(data == null ? "" : data.ToJson());
            resp.code = JsonHelper.ReadBaseType<int>(Content, "code");
            resp.request_id = JsonHelper.ReadBaseType<ulong>(Content, "request_id");
            resp.requesttimestamp = 0;
            // The typed handler is not called inside receiveMessage; onPush, which builds a fresh
            // T per message, is queued on AllPushsInvokes instead.
            timerMgr.AllPushsInvokes.Enqueue(() => {
                onPush.Invoke(resp);
            });
        };
        // handlerCache keys on the handler delegate, and delegates compare equal by target and
        // method, so subscribing the same method on the same object twice to one route does
        // nothing.
        Dictionary<object, Action<JsonData>> d = null;
        if (handlerCache.ContainsKey(innerroute))
        {
            d = handlerCache[innerroute];
            if (!d.ContainsKey(handler))
            {
                d.Add(handler, action);
            }
            else
            {
                return;
            }
        }
        else
        {
            d = new Dictionary<object, Action<JsonData>>();
            handlerCache.Add(innerroute, d);
            d.Add(handler, action);
        }
        // For MSG_PUSH, wsRequest only adds action to the route's combined delegate in responses;
        // nothing is sent to the server.
        wsRequest(WSMSG_TYPE.MSG_PUSH, innerroute, null, action);

    }

    public void UnSubscribe<T>(Action<T> handler, string route = null) where T : MsgBaseResponse, new()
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
            var tValue = new T();
            innerroute = tValue.route;
        }
        if (string.IsNullOrEmpty(innerroute))
        {
            Debug.LogWarning("UnSubscribe failure,route is null");
            return;
        }


        Dictionary<object, Action<JsonData>> d = null;
        if (handlerCache.ContainsKey(innerroute))
        {
            d = handlerCache[innerroute];
            if (d.ContainsKey(handler))
            {



                // The action stored at subscribe time is passed back so that -= in wsRequest
                // removes exactly that delegate; a handler never subscribed on this route does
                // nothing, and the emptied inner dictionary stays in handlerCache.
                wsRequest(WSMSG_TYPE.MSG_UNPUSH, innerroute, "", d[handler]);
                d.Remove(handler);


            }

        }




    }
[Obsolete]
    public void OnError(Action<ErrorCode> callback)
    {
    }
    private Request getRequest(MsgBaseRequest request)
    {
        JsonData jd = new JsonData();
        // Serializes through the ref overload of Serialize and pairs the route with the resulting
        // JSON text.
        request.Serialize(ref jd);
        var innerRequest = new Request(request.route, jd.ToJson());
        return innerRequest;
    }
    public void SendNotify(MsgBaseRequest request)
    {
        SendNotify(getRequest(request));
    }

    public void SendRequest<T>(MsgBaseRequest requestArg, Action<T> handler) where T : MsgBaseResponse, new()
    {

        // The typed handler runs when this wrapped Response callback is invoked; its JSON is the
        // whole reply content, including request_id and code.
        SendRequest(getRequest(requestArg), (inlineResponse) =>
        {
            //这是从后端发回来的数据
            var tValue = new T();
            GameTool.Log("WEBSOCKET:RESPONSEroute ==== " + requestArg.route + "content === " + inlineResponse.jsonData);
            tValue.DeSerialize(JsonMapper.ToObject(inlineResponse.jsonData));
            // code is set after DeSerialize, so the value parsed by the reply callback overrides
            // any code field that T read.
            tValue.code = inlineResponse.code;
            handler?.Invoke(tValue);
        });
    }



    public void SendNotify(Request request)
    {
        if (!ws.isOpen)
        {
            throw new Exception("connection status is unConnect");
        }
        // The JSON is parsed only as a check; malformed text is logged and nothing is sent, while
        // the original text is what goes out.
        try
        {
            JsonData sendMsg = JsonMapper.ToObject(request.jsonData);
        }
        catch (Exception)
        {
            Debug.LogError(string.Format("Error, request failed,request Json format error.route:{0}", request.route));
            return;
        }
        // Notifies get no request id and register no callback.
        wsRequest(WSMSG_TYPE.MSG_NOTIFY, request.route, request.jsonData, null);
    }

    private void SendRequest(Request requestArg, Action<Response> handler)
    {
        // A fresh Request is built, so the id, timestamp and callback are set on it and not on the
        // caller's object.
        var request = new Request(requestArg.route, requestArg.jsonData);

        if (!ws.isOpen)
        {
            throw new Exception("connection status is unConnect");
        }

        JsonData sendMsg = null;
        try
        {
            sendMsg = JsonMapper.ToObject(request.jsonData);
        }
        catch (Exception)
        {
            // A malformed payload is logged and dropped before an id is taken, and handler is
            // never called.
            Debug.LogError(string.Format("Error, request failed,request Json format error.Route:{0}", request.route));
            return;
        }


        // Example: after two earlier requests the next id is 3, written into the payload as the
        // string "3"; wsRequest registers the reply callback under that same string.
        currentRequestId++;
        request.request_id = currentRequestId;
        sendMsg.Add("request_id", currentRequestId.ToString());
        // ALLRequests is shared through timerMgr with the reply callback below, hence the lock;
        // Add throws if the id is already in this SocketType's table.
        lock (timerMgr.ALLRequests)
        {

            if (!timerMgr.ALLRequests.ContainsKey(SocketType))
            {

                timerMgr.ALLRequests.Add(SocketType, new Dictionary<ulong, Request>());
            }
            timerMgr.ALLRequests[SocketType].Add(request.request_id, request);
            timerMgr.SameStore();

        }
        // The timestamp and callback are set after the entry is in the table; the stored Request
        // carries handler in its callback field.
        request.requesttimestamp = DateTime.Now.Ticks;
        request.callback = handler;
        wsRequest(WSMSG_TYPE.MSG_REQUEST, request.route, sendMsg.ToJson(), (Content) =>
        {

            // request_id and code are both required and parsed from strings; a reply missing
            // either is logged and dropped, leaving the pending entry without a response.
            ulong request_Id = 0;
            if (Content.ContainsKey("request_id"))
            {
                request_Id = ulong.Parse(Content["request_id"].AsString);
            }
            else
            {
                Debug.LogError(string.Format("Error,The server must return the message with the 'request_id' field.route:{0}",request.route));
                return;
            }
            int code = 0;
            if (Content.ContainsKey("code"))
            {
                code = int.Parse(Content["code"].AsString);
            }
            else
            {
                Debug.LogError(string.Format("Error,The server must return the message with the 'code' field.route:{0}", request.route));
                return;
            }

            // The Response keeps the full content JSON, which SendRequest<T> deserializes.
            Response response = new Response(Content.ToJson());
            response.request_id = request_Id;
            response.code = code;
            lock (timerMgr.ALLRequests)
            {
                Dictionary<ulong, Request> socketRequestsCache;
                // A reply whose id or table is no longer there is dropped.
                if (timerMgr.ALLRequests.TryGetValue(SocketType, out socketRequestsCache) && socketRequestsCache.ContainsKey(request_Id))
                {
                    // Only the original send timestamp is copied and the response attached; this
                    // code neither removes the entry nor invokes the handler.
                    response.requesttimestamp = socketRequestsCache[request_Id].requesttimestamp;
                    socketRequestsCache[request_Id].response = response;
                }

                timerMgr.SameStore();
            }           


        });
    }

    private void wsRequest(WSMSG_TYPE type, string route, string content, Action<JsonData> callback)
    {
        if (type == WSMSG_TYPE.MSG_PUSH)
        {
            // Pushes are combined with +=, so several subscribers share one route key.
            if (!responses.ContainsKey(route))
            {
                responses.Add(route, callback);
            }
            else
            {
                responses[route] += callback;
            }
        }
        if (type == WSMSG_TYPE.MSG_REQUEST)
        {
            // The id is read back from the serialized payload; a second request with the same id
            // replaces the earlier callback.
            var c = JsonMapper.ToObject(content);
            var id = c["request_id"].AsString;
            if (!responses.ContainsKey(id))
            {
                responses.Add(id, callback);
            }
            else
            {
                responses[id] = callback;
            }

        }
        // Notifies and requests send an envelope with route, the type number under "request", and
        // content as a JSON string; other types send nothing.
        if (type == WSMSG_TYPE.MSG_NOTIFY || type == WSMSG_TYPE.MSG_REQUEST)
        {
            var Json = new JsonData();
            Json["route"] = route;
            Json["request"] = (int)type;
            Json["content"] = content;
            ws.Send(Json.ToJson());
            return;
        }
        if (type == WSMSG_TYPE.MSG_UNPUSH)
        {
            if (responses.ContainsKey(route))
            {
                // -= leaves the key in place even when the result is null.
                responses[route] -= callback;
            }

        }

    }

}
