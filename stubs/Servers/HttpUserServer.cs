// Stand-in for the HTTP user server (a game's server is not rebuilt): HTTP on 127.0.0.1. It
// answers every request with 200 and a JSON object of the request's JSON body fields and query
// parameters (the query after "?" holds an attribute-driven request's route, then its own query).
// A request with a MAC Authorization header whose HMAC-SHA256 does not match the mac key gets 401
// and an error object.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Servers
{
    public class HttpUserServer : IDisposable
    {
        /// <summary>
        /// The method, request target and headers of the last request.
        /// </summary>
        public string LastMethod;
        public string LastUrl;
        public NameValueCollection LastHeaders;

        private readonly HttpListener listener = new HttpListener();
        private readonly string macKey;

        public HttpUserServer(int port, string macKey)
        {
            this.macKey = macKey;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(Accept);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Accept()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            LastMethod = request.HttpMethod;
            LastUrl = request.RawUrl;
            LastHeaders = request.Headers;
            string body = new StreamReader(request.InputStream).ReadToEnd();
            string authorization = request.Headers["Authorization"] ?? "";
            JsonObject reply;
            if (authorization.StartsWith("MAC ") && !Verify(authorization, request))
            {
                context.Response.StatusCode = 401;
                reply = new JsonObject
                {
                    ["code"] = "UNAUTHORIZED",
                    ["message"] = "mac does not match",
                    ["request_id"] = Guid.NewGuid().ToString(),
                    ["server_time"] = DateTime.UtcNow.ToString("o")
                };
            }
            else
            {
                reply = new JsonObject();
                try
                {
                    reply = JsonNode.Parse(body).AsObject();
                }
                catch (Exception)
                {
                }
                int query = LastUrl.IndexOf('?');
                foreach (string pair in query < 0 ? new string[0] : LastUrl.Substring(query + 1).Split('?', '&'))
                {
                    string[] parts = pair.Split('=', 2);
                    if (parts.Length == 2)
                    {
                        reply[Uri.UnescapeDataString(parts[0])] = Uri.UnescapeDataString(parts[1]);
                    }
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        /// <summary>
        /// MAC id="token",nonce="…",mac="…": the mac is Base64 HMAC-SHA256, keyed by the mac key, of
        /// nonce, upper-case method, path and query, and host, each followed by a line feed.
        /// </summary>
        private bool Verify(string authorization, HttpListenerRequest request)
        {
            Dictionary<string, string> parts = new Dictionary<string, string>();
            foreach (Match match in Regex.Matches(authorization, "(\\w+)=\"([^\"]*)\""))
            {
                parts[match.Groups[1].Value] = match.Groups[2].Value;
            }
            if (!parts.ContainsKey("nonce") || !parts.ContainsKey("mac"))
            {
                return false;
            }
            string text = parts["nonce"] + "\n" + request.HttpMethod.ToUpperInvariant() + "\n" + request.RawUrl + "\n" + request.Url.Host + "\n";
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.Latin1.GetBytes(macKey)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.Latin1.GetBytes(text))) == parts["mac"];
            }
        }
    }
}
