/*
 * Declares the enums the POS library shares: outcomes of a frame exchange, frame control bytes,
 * packet check errors and multi-merchant split modes.
 */
namespace PcPosDll
{
    // Numbered as PcPosCommand.ErrorMessage reads them.
    public enum FrameExchangeResponse
    {
        NoResponse = 0,
        MaxRetry = 1,
        CanceledByClient = 2,
        CanceleByRemote = 3,
        Success = 4,
        SocketError = 5
    }

    public enum PacketType : byte
    {
        /// <summary>
        /// Stx, Etx, Eot, Ack and Nack carry their ASCII control-code values.
        /// </summary>
        Stx = 0x02,
        Etx = 0x03,
        Eot = 0x04,
        Inm = 0x05,
        Ack = 0x06,
        Nack = 0x15,
        Request = 0x11,
        Response = 0x12,
        Unkonwn = 0xFF
    }

    public enum PacketError
    {
        MsgSuccessError,
        MsgSyncError,
        MsgLenError,
        MsgFooterError,
        MsgLrcError
    }

    public enum MultiMerchantMode
    {
        Amoumt,
        Percent
    }

    public enum PcPosOperationMode
    {
    }
}
