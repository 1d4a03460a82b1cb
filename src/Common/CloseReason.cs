/*
 * The causes a session can give for ending, passed to IAppSession.Close and its Closed event.
 */
namespace EVRARO.Network.Common
{
    public enum CloseReason
    {
        Unknown,
        ServerShutdown,
        ClientClose,
        ServerClose,
        ApplicationError,
        SocketError,
        TimeOut,
        ProtocolError,
        InternalError,
        ConnectFailed
    }
}
