/// <summary>
/// WebSocket消息类型
/// </summary>
internal enum WSMSG_TYPE
{
    /// <summary>
    /// Same order and values as MessageType, with an extra MSG_UNPUSH at 4.
    /// </summary>
    MSG_REQUEST = 0,
    MSG_NOTIFY,
    MSG_RESPONSE,
    MSG_PUSH,
    MSG_UNPUSH
}
