/*
 * A hidden MonoBehaviour singleton, kept across scene loads, that Pomelo clients share to get work
 * back into Unity's frame loop. Clients write pending requests into ALLRequests and enqueue
 * connect, error and push actions, each under a lock on the collection involved. Each Update first
 * completes or expires pending requests by turning them into queued callbacks, then drains the
 * request, push and connect queues in that order. Start separately loads a JSON config from
 * StreamingAssets.
 */
using System;
using System.Collections.Generic;
using Pomelo.DotNetClient;
using UnityEngine;
using LitJson;
using System.Collections;
namespace GameNetClient
{
    /// <summary>
    /// 每帧分发请求、推送和连接的回调
    /// </summary>
    class PomeloTimerManager:MonoBehaviour
    {
        /// <summary>
        /// Mirror of ALLRequests rebuilt by SameStore. RequestProcess walks this copy so it can
        /// delete from the real dictionary mid-loop.
        /// </summary>
        private List<ListRequest> ALLRequestsCopy = new List<ListRequest>();

        internal List<INDGameClient> gamelists = new List<INDGameClient>();

        public bool needPunctual = false;

        private long lastFrameTime;

        internal LitJson.JsonData config;

        /// <summary>
        /// Maps socket type to request id to Request. Guard every access with lock(ALLRequests) and
        /// call SameStore after each change.
        /// </summary>
        public Dictionary<int, Dictionary<ulong, Request>> ALLRequests = new Dictionary<int, Dictionary<ulong, Request>>();

        public Queue<Action> AllPushsInvokes = new Queue<Action>();

        public Queue<Action> AllConnectInvokes = new Queue<Action>();

        public Queue<Action> AllRequestsInvokes = new Queue<Action>();


        /// <summary>
        /// Rebuilds the snapshot from scratch, so each call costs one entry per pending request.
        /// Callers already hold the ALLRequests lock.
        /// </summary>
        public void SameStore()
        {
            ALLRequestsCopy.Clear();
            foreach (var item in ALLRequests.Keys)
            {
                Dictionary<ulong, Request> request = ALLRequests[item];
                ListRequest lr = new ListRequest();
                lr.socketType = item;
                foreach (var req in request.Keys)
                {
                    RequestCopy cp = new RequestCopy();
                    cp.id = req;
                    cp.request = request[req];
                    lr.requests.Add(cp);
                }
                ALLRequestsCopy.Add(lr);
            }
        }

        IEnumerator Start()
        {
            lastFrameTime = DateTime.Now.Ticks;
            WWW www;
            if (Application.platform == RuntimePlatform.Android)
            {
                www = new WWW(Application.streamingAssetsPath + "/GameNetClient/GameNetClient.json");
            }
            else
            {
                www = new WWW("file:///" + Application.streamingAssetsPath + "/GameNetClient/GameNetClient.json");
            }
            while (!www.isDone)
            {
                yield return null;
            }
            // A read error, like invalid JSON below, is only logged and leaves config null.
            if (!string.IsNullOrEmpty(www.error))
            {
                Debug.LogError(www.error);
                www.Dispose();
                yield break;
            }
            try
            {
                config = JsonMapper.ToObject(www.text);
                www.Dispose();
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
                www.Dispose();
            }

        }


        private static PomeloTimerManager m_instance;
        public static PomeloTimerManager Instance
        {
            get
            {
                if (m_instance == null)
                {
                    GameObject obj = new GameObject("PemoloClient Update Delegator");
                    obj.hideFlags = HideFlags.HideInHierarchy | HideFlags.HideInInspector;
                    GameObject.DontDestroyOnLoad(obj);
                    m_instance = obj.AddComponent<PomeloTimerManager>();
                }
                return m_instance;
            }
        }


        private void OnApplicationQuit()
        {
            // Each client is disconnected inside its own try, so one that throws does not stop the
            // rest.
            int lens = gamelists.Count;
            for (int i = 0; i < lens; i++)
            {
                try
                {
                    gamelists[i].DisConnect();
                }
                catch (Exception)
                {
                }
            }
        }

        public event Action<ErrorCode> OnErrorConnect;


        List<ulong> deleteRequests = new List<ulong>();
        void RequestProcess()
        {
            // Holding the lock for the whole pass keeps socket callbacks from adding requests or
            // storing responses while entries are being removed.
            lock (ALLRequests)
            {
                for (int i = 0; i < ALLRequestsCopy.Count; i++)
                {
                    ListRequest ls = ALLRequestsCopy[i];

                    deleteRequests.Clear();
                    for (int j = 0; j < ls.requests.Count; j++)
                    {
                        RequestCopy cp = ls.requests[j];
                        Request request = cp.request;

                        // A request leaves only when it has a callback. With a null callback it is
                        // never removed here, and stays until its socket's bucket is cleared.
                        if (request.response != null)
                        {
                            if (request.callback != null)
                            {
                                ls.requests.Remove(cp);
                                deleteRequests.Add(cp.id);
                                // Stepping back after Remove keeps the next entry, which has
                                // shifted into this index, from being skipped.
                                j--;
                                continue;
                            }

                        }

                        // Expires once the send time plus the timeout has passed. For example, a
                        // request sent at tick T with a 30000 ms timeout expires at the first pass
                        // after T + 300,000,000.
                        if (DateTime.Now.Ticks - request.timeout.Ticks > request.requesttimestamp)
                        {
                            if (request.callback != null)
                            {
                                // Callbacks receive an ordinary Response with code -999 and body
                                // {"code":-999,"request_id":"<id>"}.
                                Response response = new Response(null);
                                response.code = -999;
                                response.request_id = request.request_id;
                                response.requesttimestamp = request.requesttimestamp;
                                JsonData temp = new JsonData();
                                temp.Add("code", -999);
                                temp.Add("request_id", response.request_id.ToString());
                                response.jsonData = temp.ToJson();
                                request.response = response;
                                ls.requests.Remove(cp);
                                deleteRequests.Add(cp.id);
                                j--;
                            }
                        }
                    }

                    for (int j = 0; j < deleteRequests.Count; j++)
                    {
                        // Looked up in the real dictionary, which still holds the entry because
                        // its removal comes after this enqueue.
                        Request delete = ALLRequests[ls.socketType][deleteRequests[j]];
                        // The callback is queued rather than run, so it executes outside this lock
                        // during Update's drain of AllRequestsInvokes. Its exceptions are logged
                        // with their stack trace.
                        AllRequestsInvokes.Enqueue(() =>
                        {
                            try
                            {
                                if (delete.callback != null)
                                {
                                    delete.callback(delete.response);
                                }
                            }
                            catch (Exception e)
                            {
                                Debug.LogError(e.StackTrace);
                            }
                        });
                        ALLRequests[ls.socketType].Remove(deleteRequests[j]);
                    }

                }
            }
        }



        public void Update()
        {
            // 50000*1000 ticks is 5 s since the last frame.
            if (DateTime.Now.Ticks-lastFrameTime>50000*1000f)
            {
                needPunctual = true;
            }
            else
            {
                needPunctual = false;
            }
            lastFrameTime = DateTime.Now.Ticks;

            // Runs before the drains, so responses found this frame reach their callbacks in the
            // same Update.
            RequestProcess();

            // Monitor locks are re-entrant, so an action that enqueues onto the queue being
            // drained runs later in this same loop.
            lock (AllRequestsInvokes)
            {
                while (AllRequestsInvokes.Count != 0)
                {
                    Action act = AllRequestsInvokes.Dequeue();
                    try
                    {
                        act();
                    }
                    catch (Exception e)
                    {
                        Debug.Log(e);
                    }
                }
            }


            // Within one frame, request replies are delivered before pushes, and pushes before
            // connect and error callbacks.
            lock (AllPushsInvokes)
            {
                while (AllPushsInvokes.Count != 0)
                {
                    Action act = AllPushsInvokes.Dequeue();
                    try
                    {
                        act();
                    }
                    catch (Exception e)
                    {
                        Debug.Log(e);
                    }
                }
            }

            lock (AllConnectInvokes)
            {
                while (AllConnectInvokes.Count != 0)
                {
                    Action act = AllConnectInvokes.Dequeue();
                    try
                    {
                        act();
                    }
                    catch (Exception e)
                    {
                        Debug.Log(e);
                    }
                }
            }

        }
    }
}
