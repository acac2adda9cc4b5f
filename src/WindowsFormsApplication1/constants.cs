/*
 * Holds the receive buffer size, in bytes, used by TcpTimeClient.ClMain.
 */
namespace WindowsFormsApplication1
{
    class constants
    {
        public const int ClientBufferSize = 1536;
    }
}
