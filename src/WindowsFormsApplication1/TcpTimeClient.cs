/*
 * Connects to port 6340 on the local machine, writes 16-bit commands in big-endian order and, in
 * ClMain, drains incoming bytes until the connection ends. Open must run first, because Send,
 * ClMain and Close all use the client and stream it creates. ClMain names the current thread and
 * loops, so it blocks its caller until the connection closes.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;

namespace WindowsFormsApplication1
{
    public class TcpTimeClient
    {
        private const Int32 portNum = 6340;
        private const String hostName = "localhost";

        private TcpClient client;
        private NetworkStream ns;


        public void Open()
        {
                client = new TcpClient(hostName, portNum);
                ns = client.GetStream();
                ns.ReadTimeout = 10;
        }

        public void Send(  short iCommand)
        {
            // GetBytes returns host order, and swapping the two bytes gives big-endian on a
            // little-endian host: 0x0102 is written as bytes 01 02.
            Byte[] bigEndian = new Byte[2];
            byte[] hostOrder = BitConverter.GetBytes(iCommand);
            
            bigEndian[1] = hostOrder[0];
            bigEndian[0] = hostOrder[1];
            ns.Write(bigEndian, 0, 2);
        }

        public void Close()
        {
            ns.Close();
            client.Close();            
        }

        public void ClMain()
        {
            Thread.CurrentThread.Name = "Client";
            try
            {
                Debug.WriteLine("Client Started");

                Byte[] received = new Byte[constants.ClientBufferSize];
                while(client.Connected)
                {
                    while (ns.DataAvailable)
                        ns.Read(received, 0, constants.ClientBufferSize);
                    // Readable with nothing to read means the server closed the connection.
                    if (client.Client.Poll(0, SelectMode.SelectRead) && !ns.DataAvailable)
                        break;
                    // Yields instead of sleeping, so the loop keeps polling for as long as the
                    // client is connected.
                    Thread.Yield();
                }              
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
            }

        }
    }
}
