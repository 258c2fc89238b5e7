/*
 * Snapshot rows for the timer manager: one ListRequest per socket type, where each RequestCopy
 * pairs a pending Request with its id.
 */
using System.Collections.Generic;
using UnityEngine;
using LitJson;
namespace GameNetClient
{
    class ListRequest
    {
        public int socketType;

        public List<RequestCopy> requests = new List<RequestCopy>();
    }

    class RequestCopy
    {
        public Request request;
        public ulong id;
    }

}
