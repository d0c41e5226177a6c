namespace ALLAVIK
{
    /// <summary>
    /// States of FR_TCP_YModem.FastSend.
    /// </summary>
    internal enum FR_TCP_YM_SEND_FSM
    {
        GET_SOT,
        SEND_FIRST_PACKET,
        SEND_PACKET,
        WAIT_ACK,
        SEND_LAST_PACKET
    }

    /// <summary>
    /// States of FR_TCP_YModem.FastGet.
    /// </summary>
    internal enum FR_TCP_YM_GET_FSM
    {
        SEND_SOT,
        GET_FIRST_PACKET,
        GET_PACKET,
        GET_LAST_PACKET,
        ABORT_RECEIVE
    }
}
