/*
 * Sends HTTP requests on the thread pool through one shared HttpClient and hands their results
 * back on the engine's main loop. SendRequest turns an NDHttpRequest into an HttpRequestMessage
 * and starts send without waiting for it. send awaits the reply and builds an NDHttpResponse, or
 * leaves it null when the request throws, then queues the request's callback. Update runs on the
 * component each frame, drains that queue and runs each callback, logging any exception so that
 * the remaining callbacks still run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using UnityEngine;

namespace HTTPModule
{
    /// <summary>
    /// Sends requests without blocking the caller; each frame, Update runs the callbacks of the
    /// requests that finished.
    /// </summary>
    public class NDHttpManager : MonoBehaviour
    {
        /// <summary>
        /// A single HttpClient serves every request the manager sends.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Thread-pool continuations write to this queue and Update reads from it on the main
        /// thread; the concurrent queue is what connects the two threads.
        /// </summary>
        private readonly ConcurrentQueue<Action> finished = new ConcurrentQueue<Action>();

        private static NDHttpManager m_instance;
        /// <summary>
        /// Lazily creates a hidden object, as PomeloTimerManager.Instance does. It must first be
        /// touched on the main thread.
        /// </summary>
        public static NDHttpManager Instance
        {
            get
            {
                if (m_instance == null)
                {
                    GameObject obj = new GameObject("NDHttpManager Update Delegator");
                    obj.hideFlags = HideFlags.HideInHierarchy | HideFlags.HideInInspector;
                    GameObject.DontDestroyOnLoad(obj);
                    m_instance = obj.AddComponent<NDHttpManager>();
                }
                return m_instance;
            }
        }

        public void SendRequest(NDHttpRequest request)
        {
            // The enum name upper-cased gives the method token; for example, Patch becomes
            // "PATCH".
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(request.MethodType.ToString().ToUpperInvariant()), request.uri);
            if (request.RawData != null)
            {
                message.Content = new ByteArrayContent(request.RawData);
            }
            foreach (KeyValuePair<string, string> header in request.headers)
            {
                // Content-Type and the other content headers belong to the body.
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            // A request with IsKeepAlive false is sent with a Connection: close header.
            message.Headers.ConnectionClose = !request.IsKeepAlive;
            if (request.DisableCache)
            {
                message.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            }
            // On the thread pool, so that no caller's synchronization context holds the send.
            Task.Run(() => send(request, message));
        }

        private async Task send(NDHttpRequest request, HttpRequestMessage message)
        {
            // Stays null when SendAsync or reading the body throws; any HTTP status, including an
            // error status, still produces a response.
            NDHttpResponse response = null;
            try
            {
                using (HttpResponseMessage reply = await client.SendAsync(message))
                {
                    response = new NDHttpResponse();
                    response.StatusCode = (int)reply.StatusCode;
                    response.DataAsText = await reply.Content.ReadAsStringAsync();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("HTTP request failed: " + e.Message);
            }
            // The callback is queued on both the success path and the failure path, so it runs on
            // the main loop even after a failure.
            finished.Enqueue(() =>
            {
                request.callback?.Invoke(request, response);
            });
        }

        private void Update()
        {
            // Drains everything in the queue, including entries added while the loop is running.
            while (finished.TryDequeue(out Action act))
            {
                try
                {
                    act();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
        }
    }
}
