using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Threading;
using System.Text;

namespace vmcMoteAddin
{
    class Logger
    {
        /// <summary>
        /// Static, so every Logger shares one connection, and constructing another Logger replaces
        /// it for all of them.
        /// </summary>
        static LogginClientConnection connection;

        public Logger(int port)
        {
            connection = new LogginClientConnection();
            connection.Connect(port);
        }

        public void logLine(int level, int group, string s)
        {
            // Only levels 0 and 1 (or negative) are sent; group is ignored.
            if (level <= 1)
            {
                logLine(s);
            }
        }

        public void logLine(string s)
        {
            // Each call sends one newline-terminated line; the send result is discarded.
            connection.sendData(s + "\n");
        }
    }

    class LogginClientConnection
    {
        Socket connection_socket;
        public bool is_connected;
        /// <summary>
        /// Holds only the single logging socket, which is removed when the server closes it.
        /// </summary>
        ArrayList sockList;
        ArrayList copyList;
        object connection_lock = new object();

        /*-------------------------------------------------------------------------
         * Constructor
         *-------------------------------------------------------------------------*/
        public LogginClientConnection()
        {
            sockList = new ArrayList(5);
            copyList = new ArrayList(5);
            is_connected = false;
        }
        /*-------------------------------------------------------------------------
         * Methode isConnected
         * Die Methode liefert den Zustand ob eine Verbindung zum Logging Server besteht.
         * besteht bzw. keine aufgebaut werden konnte.
         * Rückgabetyp: boolean
         *-------------------------------------------------------------------------*/
        public bool isConnected()
        {
            return is_connected;
        }
        /*-------------------------------------------------------------------------
         * Methode Connect
         * Die Methode Connect versucht eine VErbindung zum Logging-Client aufzubauen, 
         * wobei der Port als Parameter übergeben wird.
         * Rückgabetyp: boolean, conn_success
         *-------------------------------------------------------------------------*/
        public bool Connect(int port)
        {

            try
            {
                connection_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                {
                    IPAddress ip_parsed = IPAddress.Parse("127.0.0.1");
                    connection_socket.Connect(ip_parsed, port);
                    if (connection_socket.Connected)
                    {
                        is_connected = true;
                        sockList.Add(connection_socket);

                        // Marked as a background thread so it does not keep the process alive at
                        // shutdown.
                        Thread new_thread = new Thread(startListenerThread);
                        new_thread.IsBackground = true;
                        new_thread.Start();
                    }
                }
            }
            catch (Exception e)
            {
                e.ToString();
                is_connected = false;
                connection_socket?.Close();
                return false;
            }
            return true;

        }
        public void startListenerThread()
        {
            int recv_len = 0;
            byte[] bytes = new byte[Globals.BUFFER_SIZE];
            try
            {
                while (true)
                {
                    // Copied each pass because Select removes sockets that have no data.
                    copyList = new ArrayList(sockList);
                    // Waits up to 10 seconds; the microsecond timeout is the same as in NetClient.
                    Socket.Select(copyList, null, null, 10000000);
                    foreach (Socket s in copyList)
                    {
                        lock(connection_lock)
                        {
                            try
                            {
                                recv_len = s.Receive(bytes);
                            }
                            catch 
                            {
                                recv_len = 0;
                            }
                        }                       
                        // Incoming data is not used. A receive error is treated the same as a closed
                        // connection.
                        if (recv_len == 0)
                        {
                            // Once the last socket is gone, is_connected is cleared, so sendData
                            // stops trying to write.
                            s.Close();
                            sockList.Remove(s);
                            if (sockList.Count == 0)
                            {
                                is_connected = false;
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                e.ToString();
                // Reached, for example, if Select throws; the thread then ends without closing the
                // socket.
                is_connected = false;
            }
        }
        public int sendData(string data)
        {
            int send_bytes;
            int send_ret = -1;
            if (is_connected)
            {
                lock(connection_lock)
                {
                    try
                    {
                        // Characters outside ASCII are replaced with '?', so each character is one
                        // byte and data.Length equals the byte count sent.
                        System.Text.ASCIIEncoding asen = new System.Text.ASCIIEncoding();
                        byte[] data_in_bytes = asen.GetBytes(data);

                        send_bytes = connection_socket.Send(data_in_bytes, data.Length, SocketFlags.None);

                        if (send_bytes < 1)
                        {
                            send_ret = -2;
                        }
                        else
                        {
                            send_ret = send_bytes;
                        }
                    }
                    catch (Exception e)
                    {
                        e.ToString();
                        // After one failed send, every later call returns -1 without touching the
                        // socket.
                        is_connected = false;
                        send_ret = -1;
                    }
                }
            }
            else
            {
                // Gives the same -1 as a failed send, so callers cannot tell the two cases apart.
                return -1;
            }
            return send_ret;
        }
    }
}
