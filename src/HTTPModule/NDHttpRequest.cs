using System;
using System.Collections.Generic;

namespace HTTPModule
{
    public enum HTTPMethods
    {
        Get,
        Head,
        Post,
        Put,
        Delete,
        Patch
    }

    /// <summary>
    /// One HTTP request; NDHttpManager sends it and hands the answer to callback.
    /// </summary>
    public class NDHttpRequest
    {
        public Uri uri;
        public HTTPMethods MethodType;
        /// <summary>
        /// The body bytes, or null for none.
        /// </summary>
        public byte[] RawData;
        public bool IsKeepAlive;
        public bool DisableCache;
        /// <summary>
        /// Runs on the main loop; rep is null when no response came.
        /// </summary>
        public Action<NDHttpRequest, NDHttpResponse> callback;
        internal Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public NDHttpRequest(Uri uri)
        {
            this.uri = uri;
        }

        /// <summary>
        /// A later value for the same name replaces the earlier one.
        /// </summary>
        public void SetHeader(string name, string value)
        {
            headers[name] = value;
        }
    }

    /// <summary>
    /// Any status, 200 or not, gives a response.
    /// </summary>
    public class NDHttpResponse
    {
        public int StatusCode;
        public string DataAsText;
    }
}
