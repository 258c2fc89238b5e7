/*
 * Adapts the Pomelo connection to the INDGameClient interface. Requests and notifies are turned
 * into a route plus a JSON string by getRequest. Replies and pushes are rebuilt into typed
 * responses by creating a fresh T and running its DeSerialize on the JSON. Push subscriptions keep
 * a per-route map from the caller's handler to the wrapper registered with the Pomelo client,
 * because UnListenPush needs that same wrapper instance. The instance adds itself to
 * PomeloTimerManager.Instance.gamelists when constructed.
 */
using System;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

namespace GameNetClient
{
    public class NDGameClient : INDGameClient
    {
        private NDPomeloClient pomeloClient;

        public event Action OnDisconnect;
        public event Action<bool> OnConnect;

        /// <summary>
        /// There is no backing field: adding or removing a handler here changes
        /// pomeloClient.errorHandler directly.
        /// </summary>
        public event Action<ErrorCode> OnErrorConnect
        {
            add
            {
                pomeloClient.errorHandler += value;
            }

            remove
            {
                pomeloClient.errorHandler -= value;
            }
        }

        /// <summary>
        /// Maps route to (original handler to wrapper). Keying by the caller's delegate means the
        /// same handler subscribed twice on one route is registered only once.
        /// </summary>
        public Dictionary<string, Dictionary<object, Action<Response>>> handlerCache
                    = new Dictionary<string, Dictionary<object, Action<Response>>>();

        public NDGameClient(string serverip, int port)
        {
            PomeloTimerManager.Instance.gamelists.Add(this);
            pomeloClient = new NDPomeloClient(serverip, port);
            ConnectServerIp = serverip;
            ConnectServerport = port;
        }

        public string ConnectServerIp { get; internal set; }

        public int ConnectServerport { get; internal set; }

        public bool IsConnected
        {
            get
            {
                return pomeloClient.isConnected;
            }
        }

        public void Connect(Action<bool> callback)
        {
            // OnConnect subscribers run before the per-call callback, and both receive the same
            // result.
            pomeloClient.connect((result) =>
            {
                OnConnect?.Invoke(result);
                callback?.Invoke(result);
            });
        }

        public void DisConnect()
        {
            // OnDisconnect fires only if the link was up, but the Pomelo client is told to
            // disconnect in every case.
            if (IsConnected)
            {
                OnDisconnect?.Invoke();
            }
            pomeloClient.DisConnect();
        }


        [Obsolete]
        public void OnError(Action<ErrorCode> callback)
        {          
        }

        public void SendRequest<T>(MsgBaseRequest request, Action<T> handler) where T : MsgBaseResponse, new()
        {
            pomeloClient.SendRequest(getRequest(request), (inlineResponse) =>
            {
                T t = new T();
                // code is assigned after DeSerialize, so the value from the Pomelo response
                // replaces anything DeSerialize wrote to code.
                t.DeSerialize(JsonMapper.ToObject(inlineResponse.jsonData));
                t.code = inlineResponse.code;
                handler?.Invoke(t);
            });
        }

        public void SendNotify(MsgBaseRequest request)
        {
            pomeloClient.SendNotify(getRequest(request));
        }


        public void Subscribe<T>(Action<T> handler, string route = null) where T : MsgBaseResponse, new()
        {
            if (handler == null)
            {
                Debug.LogWarning("Subscribe failure,The callback is null");
                return;
            }

            // When no route argument is given, the route is read from a default T, so T's
            // parameterless construction must set route.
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
                Debug.LogWarning("Subscribe failure,route is null");
                return;
            }

            // Unlike SendRequest replies, pushes get no code from the Pomelo response; code keeps
            // whatever T and its DeSerialize set.
            Action<Response> handlerWrapper = (inlineResponse) =>
             {
                 T t = new T();
                 t.DeSerialize(JsonMapper.ToObject(inlineResponse.jsonData));
                 handler?.Invoke(t);
             };
            Dictionary<object, Action<Response>> dic = null;
            if (handlerCache.ContainsKey(innerroute))
            {
                dic = handlerCache[innerroute];
                // A handler already present for this route returns before ListenPush, so its
                // wrapper is never attached twice.
                if (!dic.ContainsKey(handler))
                {
                    dic.Add(handler, handlerWrapper);
                }
                else return;

            }
            else
            {
                dic = new Dictionary<object, Action<Response>>();
                handlerCache.Add(innerroute, dic);
                dic.Add(handler, handlerWrapper);
            }
            // Reached only for a new handler; each wrapper becomes a separate listener on the
            // route.
            pomeloClient.ListenPush(innerroute, handlerWrapper);
        }

        public void UnSubscribe<T>(Action<T> handler, string route = null) where T : MsgBaseResponse, new()
        {
            if (handler == null)
            {
                Debug.LogWarning("UnSubscribe failure,The callback is null");
                return;
            }

            string innerroute = null;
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
                Debug.LogWarning("UnSubscribe failure,route is null");
                return;
            }

            Dictionary<object, Action<Response>> dic = null;
            if (handlerCache.ContainsKey(innerroute))
            {
                dic = handlerCache[innerroute];
                if (dic.ContainsKey(handler))
                {
                    // ListenPush received the stored wrapper, not the caller's handler, so the
                    // wrapper is looked up here. The route's inner map stays in handlerCache even
                    // when it becomes empty.
                    pomeloClient.UnListenPush(innerroute, dic[handler]);
                    dic.Remove(handler);
                }
            }
        }

        private Request getRequest(MsgBaseRequest request)
        {
            JsonData jd = new JsonData();
            // Goes through the ref overload; the resulting JSON text is what the Pomelo Request
            // carries alongside request.route.
            request.Serialize(ref jd);
            Request req = new Request(request.route, jd.ToJson());
            return req;
        }

        public ClientType GetClientType()
        {
            return ClientType.Pomelo;
        }

        public void SetCompressionConfig(JsonData serverProtos, JsonData clientProtos)
        {
            if (pomeloClient == null)
            {
                return;
            }

            pomeloClient.SetCompressionConfig(serverProtos, clientProtos);
        }
    }
}
