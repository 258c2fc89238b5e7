/*
 * Enumerations for the Pomelo protocol: package kinds, message kinds carried in data packages, and
 * the states of the protocol and the transport.
 */
using UnityEngine;
namespace Pomelo.DotNetClient
{
    /// <summary>
    /// 包类型
    /// </summary>
    public enum PackageType
    {
        /// <summary>
        /// Numbered 1 to 5 in declaration order. These numbers must equal the package type values
        /// sent on the wire.
        /// </summary>
        PKG_HANDSHAKE = 1,
        PKG_HANDSHAKE_ACK,
        PKG_HEARTBEAT,
        PKG_DATA,
        PKG_KICK
    }

    /// <summary>
    /// 消息类型
    /// </summary>
    public enum MessageType
    {
        MSG_REQUEST = 0,
        MSG_NOTIFY,
        MSG_RESPONSE,
        MSG_PUSH,
    }

    /// <summary>
    /// 协议状态
    /// </summary>
    public enum ProtocolState
    {
        start = 1,
        handshaking,
        working,
        closed
    }
    /// <summary>
    /// 传输状态
    /// </summary>
    public enum TransportState
    {
        readHead = 1,
        readBody,
        closed
    }
}
