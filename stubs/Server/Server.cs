// Stand-in for the add-in's server, which does not run here. It listens on 127.0.0.1 at the port
// given first, accepts the add-in, sends it each further argument as a message and prints the ack
// that comes back, then closes the connection.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ServerStandIn
{
    class Server
    {
        const ushort MESSAGE_TYPE = 1;

        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, Convert.ToInt32(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
            Socket addin = listener.AcceptSocket();
            listener.Stop();
            for (uint id = 1; id < args.Length; id++)
            {
                // Bytes 0-1 the message type, bytes 2-5 the id, then the text.
                byte[] text = Encoding.UTF8.GetBytes(args[id]);
                byte[] message = new byte[6 + text.Length];
                BitConverter.GetBytes(MESSAGE_TYPE).CopyTo(message, 0);
                BitConverter.GetBytes(id).CopyTo(message, 2);
                text.CopyTo(message, 6);
                addin.Send(message);

                // The ack: bytes 0-1 the marker, bytes 2-5 the return code, bytes 6-9 the id.
                byte[] ack = new byte[10];
                int received = 0;
                int n = 1;
                while (received < ack.Length && n > 0)
                {
                    n = addin.Receive(ack, received, ack.Length - received, SocketFlags.None);
                    received += n;
                }
                Console.WriteLine("Ack: marker " + BitConverter.ToUInt16(ack, 0) + ", return code " + BitConverter.ToInt32(ack, 2) + ", id " + BitConverter.ToUInt32(ack, 6));
            }
            addin.Close();
        }
    }
}
