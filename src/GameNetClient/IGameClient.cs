using System;
using UnityEngine;
namespace GameNetClient
{
    public enum ClientType
    {
        Pomelo,
        MqttAndHttp,
        WebSocket
    }

    /// <summary>
    /// Common contract for the clients named in ClientType. Managed-mode connect and disconnect are
    /// reported through the OnConnect and OnDisconnect events.
    /// </summary>
    public interface INDGameClient
    {
        string ConnectServerIp { get; }
        int ConnectServerport { get; }
        bool IsConnected { get; }
        /// <summary>
        /// 用于托管掉线监听
        /// </summary>
        event Action OnDisconnect;
        /// <summary>
        /// 用于托管请求连接监听
        /// </summary>
        event Action<bool> OnConnect;
        /// <summary>
        /// 目前仅pomelo可用的错误回调
        /// </summary>
        event Action<ErrorCode> OnErrorConnect;

        /// <summary>
        /// 不托管模式下的连接
        /// </summary>
        /// <param name="callback"></param>
        void Connect(Action<bool> callback);

        /// <summary>
        /// 不托管模式下的断连
        /// </summary>
        void DisConnect();

        /// <summary>
        /// 已过时,请使用OnErrorConnect
        /// </summary>
        [Obsolete]
        void OnError(Action<ErrorCode> callback);
        /// <summary>
        /// 发送请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="request"></param>
        /// <param name="handler"></param>
        void SendRequest<T>(MsgBaseRequest request, Action<T> handler) where T : MsgBaseResponse, new();
        /// <summary>
        /// 发送通知
        /// </summary>
        /// <param name="request"></param>
        void SendNotify(MsgBaseRequest request);
        /// <summary>
        /// 监听路由
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="handler"></param>
        /// <param name="route"></param>
        void Subscribe<T>(Action<T> handler, string route) where T : MsgBaseResponse, new();
        /// <summary>
        /// 取消监听路由
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="handler"></param>
        /// <param name="route"></param>
        void UnSubscribe<T>(Action<T> handler, string route) where T : MsgBaseResponse, new();
        ClientType GetClientType();
    }
    /// <summary>
    /// 错误码
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Close means an established link dropped. UnConnect means the socket reported an
        /// exception, whether or not a connect had finished.
        /// </summary>
        Close,
        UnConnect
    }

    /// <summary>
    /// 托管器内部使用
    /// </summary>
    public interface IGameClientCacheMgr
    {
        void SaveCacheClient(INDGameClient client, string key);
        INDGameClient GetCacheClient(string key);
        INDGameClient DelCacheClient(string key);
    }
}
