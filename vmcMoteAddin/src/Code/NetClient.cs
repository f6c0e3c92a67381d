/*
 * Keeps one TCP connection to a remote peer and exchanges length-free binary messages over it,
 * each acknowledged by a fixed 10-byte reply. Connect opens the socket and then runs the reception
 * loop on the same thread. The loop hands incoming messages to the subclass's dispatch_reception
 * and answers each with an ack. It also records acks that arrive for this side's own sends.
 * sendData writes a message and then polls the ack state that the loop fills in, so both paths
 * share the socket under connection_lock and the ack fields under ack_lock.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections;
namespace vmcMoteAddin.Code
{

    /// <summary>
    /// Subclasses supply dispatch_reception and set dispatcherEnabled; without that flag, received
    /// data is read and dropped, and no ack is sent or recorded.
    /// </summary>
    abstract class NetClient
    {

        #region members_and_locks
        public bool is_connected;
        private Socket conn_socket;
        /// <summary>
        /// Holds the sockets the reception loop watches; it holds only conn_socket while connected
        /// and becomes empty when the peer closes.
        /// </summary>
        private ArrayList sockList;
        /// <summary>
        /// Scratch copy handed to Socket.Select, which removes every socket that is not readable,
        /// so sockList itself must not be passed.
        /// </summary>
        private ArrayList copyList;
		/// <summary>
		/// Serialises every Receive and Send on conn_socket between the reception loop and sendData
		/// callers.
		/// </summary>
		private object connection_lock = new object();
        /// <summary>
        /// ack_received, ack_expected_id and ack_return_code form one record: sendData resets it
        /// and the reception loop fills it when an ack with the expected id arrives, both under
        /// ack_lock.
        /// </summary>
        private bool ack_received;
        private uint ack_expected_id;
        private uint ack_return_code;
		private object ack_lock = new object();
        public bool dispatcherEnabled;
		/// <summary>
		/// Held for the whole of a sendData call, so only one message awaits an ack at a time and
		/// the single ack record is never shared.
		/// </summary>
		private object transmit_lock = new object();
        #endregion members_and_locks
        #region constructors
        /*-------------------------------------------------------------------------
         * Constructor
         *-------------------------------------------------------------------------*/
        public NetClient()
        {
            sockList = new ArrayList(2);
            copyList = new ArrayList(2);
            is_connected = false;
        }
        #endregion constructors

        #region connect_methods
        /*-------------------------------------------------------------------------
         * Connect
         * Input:   String ip         xxx.xxx.xxx.xxx format Ip
         *          Integer port 
         * Output:  bool conn_success
         *-------------------------------------------------------------------------*/
        public bool Connect(string ip_address, int port)
        {

            // A second Connect while connected only logs and still returns true.
            if (is_connected == false)
            {
                try
                {
					vmcAddin.log("NetClient:Connect() - Begin");
                    conn_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    IPAddress ip_parsed = IPAddress.Parse(ip_address);
                    // Socket.Connect throws on refusal or timeout, which the catch below turns
                    // into a false return.
                    conn_socket.Connect(ip_parsed, port);
                    if (conn_socket.Connected)
                    {
                        is_connected = true;
                        sockList.Add(conn_socket);
                        vmcAddin.log("NetClient: Connect() -> Connected to " + ip_address + ":" + port);
                        // The loop runs on this calling thread, so Connect does not reach the
                        // following lines until the connection ends.
                        startReceptionThread();
                        sockList.Clear();
                    }
                    else
                    {
                        vmcAddin.log("NetClient: Connect() -> Was not able to connect to " + ip_address + ":" + port);
                    }
                }

                catch (Exception e)
                {
                    e.ToString();
                    is_connected = false;
                    // conn_socket may still be null if the Socket constructor or IPAddress.Parse
                    // threw first.
                    conn_socket?.Close();
					vmcAddin.log("NetClient: Connect() -> Exception while connect");
                    return false;
                }
            }
            else
            {
                vmcAddin.log("NetClient: Connect() -> Error, you are already connected");
            }
            return true;
        }
        /*-------------------------------------------------------------------------
         * startReceptionThread
         * Receives data on the connection, dispatches it and sends an ack,
         * runs until the connection is closed
         * Input:   none
         * Output:  none
         *-------------------------------------------------------------------------*/
        public void startReceptionThread()
        {
			vmcAddin.log("startReceptionThread(), sockList length is " + sockList.Count);
            // An acknowledge message which is send after reception of data
            byte[] ack = new byte[10];
            // The ack header is the low two bytes of 999, which the reader below compares as a
            // UInt16 at offset 0.
            byte[] ack_b = BitConverter.GetBytes(999);
            Array.Copy(ack_b,0,ack,0,2);
            int recv_len = 0;
            byte[] bytes = new byte[Globals.BUFFER_SIZE];
            int dispatch_return_value = 0;
            int loopnr = 0;
            while (true)
            {
                // Rebuilt on every pass because Select trims the list it is given.
                copyList = new ArrayList(sockList);
                try
                {
                    // The timeout is in microseconds, so 10000000 waits up to 10 seconds; on
                    // timeout copyList comes back empty and the pass does nothing but count.
                    Socket.Select(copyList, null, null, 10000000/* wait s.u. for each connection for data */);
					loopnr++;
					// Resets the pass counter before it can overflow.
					if (loopnr > Int32.MaxValue - 10)
					{
						loopnr = 0;
					}
					// With a 10-second timeout and an idle line, this logs about every 100
					// seconds.
					if (loopnr % 10 == 0)
					{
				       vmcAddin.log("Select triggered 10th time, Monitoring " + sockList.Count + " sockets, in select: " + copyList.Count);
					}
                    foreach (Socket s in copyList)
                    {
                        if (s == conn_socket)
                        {
                            lock (connection_lock)
                            {
                                try
                                {
                                    recv_len = s.Receive(bytes);
                                }
                                catch (Exception e)
                                {
                                    vmcAddin.log("On Reception: " + e.ToString());
                                    recv_len = 0;
                                }
                            }
                            // Receive returns 0 when the peer closes; a receive exception is
                            // treated the same way.
                            if (recv_len == 0)
                            {
                                // We have received data none.  Connection has been closed.
                                is_connected = false;
                                sockList.Remove(conn_socket);
                                vmcAddin.log("NetClient -> Connection Thread ends, recv_len is 0");
                                // This leaves only the foreach; the next pass calls Select with an
                                // empty list, which throws, and the outer catch then exits the
                                // while loop.
                                break;
                            }
                            else
                            {
                                if (dispatcherEnabled)
                                {
                                    // If dispatch_reception throws, the ack still goes out and
                                    // carries -1.
                                    dispatch_return_value = -1;
                                    //Check for Ack
                                    ushort message_type = BitConverter.ToUInt16(bytes, 0);
                                    // An incoming ack is only recorded and is never itself
                                    // acknowledged, which keeps the two sides from acking each
                                    // other's acks.
                                    if (message_type == 999)
                                    {
                                        lock (ack_lock)
                                        {
                                            // Ack layout is type at 0–1, return code at 2–5 and
                                            // the acknowledged message id at 6–9; shorter packets
                                            // and acks for any other id are ignored.
                                            if (recv_len >= 10)
                                            {
                                                uint received_id = BitConverter.ToUInt32(bytes, 6);
                                                uint return_code = BitConverter.ToUInt32(bytes, 2);
                                                if (ack_expected_id == received_id)
                                                {
                                                    ack_return_code = return_code;
                                                    ack_received = true;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            dispatch_return_value = dispatch_reception(bytes, recv_len);
                                        }
                                        catch (Exception e)
                                        {
                                            vmcAddin.log("Exeption on message handling: " + e.ToString());
                                        }
                                        //Acknowledge the received data

                                        lock (connection_lock)
                                        {
                                            try
                                            {
                                                byte[] dispatch_return_value_bytes = BitConverter.GetBytes(dispatch_return_value);
                                                // The ack buffer is reused, so bytes 2–9 are
                                                // rewritten for every message while bytes 0–1 keep
                                                // the 999 header.
                                                Array.Copy(dispatch_return_value_bytes, 0, ack, 2, 4);
                                                uint message_id = 0;
                                                // The incoming message id is read from bytes 2-5.
                                                // With fewer than 6 bytes, the ack carries id 0.
                                                if (recv_len >= 6)
                                                {
                                                    message_id = BitConverter.ToUInt32(bytes, 2);
                                                }
                                                byte[] message_id_bytes = BitConverter.GetBytes(message_id);
                                                Array.Copy(message_id_bytes, 0, ack, 6, message_id_bytes.Length);
                                                vmcAddin.log("    Sending Ack: For Msg with id " + message_id + " disp_ret:" + dispatch_return_value);
                                                // Sent under connection_lock so it cannot interleave
                                                // with a message being written by sendData on
                                                // another thread.
                                                s.Send(ack, 10, SocketFlags.None);
                                            }
                                            catch (Exception e)
                                            {
                                                vmcAddin.log("NonBlockingServer -> on ack transmission: " + e.ToString());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    {
                        try
                        {
                            // Any exception from Select or the loop body ends the loop, and with
                            // it the Connect call.
                            sockList.Remove(conn_socket);
                        }
                        catch (Exception e)
                        {
                            e.ToString();
                        }
                        vmcAddin.log("NetClient: Global Exception in Listener Loop");
                        break;
                    }
                }
            }
            // Also reached after the outer catch, so is_connected is false whenever the loop has
            // ended.
            is_connected = false;
			vmcAddin.log("Connection Thread ends");
        }

        #endregion connect_methods


        #region send_methods
        /// <summary>
        /// Called on the reception thread with the shared buffer and the byte count of one Receive;
        /// the int returned goes back to the sender in the ack's return-code field.
        /// </summary>
        public abstract int dispatch_reception(byte[] data, int recv_len); //caller message_handler

        /*-------------------------------------------------------------------------
         * sendData
         * Input:   byte[] data : This paramter is to send at defined connection.
         * Output:  int send_ret : Acknowledge state of the transmission.
         *-------------------------------------------------------------------------*/
        public int sendData(byte[] data, int message_size, uint message_id)
        {
            // Uses the default ack timeout from Globals.
            return sendData(data, message_size, message_id, Globals.WAIT_FOR_ACK_MAX_BLOCK_TIME_IN_MS);
        }

        /// <summary>
        /// Returns -1 when not connected or on an unexpected error, and -2 when the send fails or
        /// sends no bytes. Otherwise it returns one of the Globals acknowledgement codes.
        /// </summary>
        public int sendData(byte[] data, int message_size, uint message_id, int ms_to_wait)
        {
            int  send_bytes = 0;
			int  send_ret = 0;
            if (is_connected)
            {
                try
                {
                    lock (transmit_lock)
                    {
                        lock (ack_lock)
                        {
                            // The expected id is armed before the send, so an ack that arrives at
                            // once is not discarded as unexpected.
                            ack_expected_id = message_id;
                            ack_received = false;
                            ack_return_code = 0;
                        }
                        lock (connection_lock)
                        {
                            try
                            {
                                send_bytes = conn_socket.Send(data, message_size, SocketFlags.None);
                            }
                            catch (Exception e)
                            {
                                vmcAddin.log("sendData() -> " + e.ToString());
                                // Returning here releases all three locks on the way out.
                                return -2;
                            }
                        }
                        bool got_ack = false;
						// This stays the result when ms_to_wait is 0 or negative, since no polling
						// is done.
						send_ret = Globals.NOT_ACKNOWLEDGED;
                        if (ms_to_wait > 0)
                        {
                            // Polls once per millisecond-sleep, so ms_to_wait counts polls; the
                            // real wait can be longer, since Sleep(1) may oversleep.
                            for (int i = 0; i < ms_to_wait; i++) // Wait maximum ms for ack
                            {
                                Thread.Sleep(1);
                                bool copy_ack_received = false;
                                uint copy_ack_return_code = 0;
                                lock (ack_lock)
                                {
                                    copy_ack_return_code = ack_return_code;
                                    copy_ack_received = ack_received;
                                }
                                if (copy_ack_received)
                                {
									// Return codes of 1000000 or more are reported as
									// acknowledged-but-failed.
									if (copy_ack_return_code >= 1000000u)
									{
										send_ret = Globals.ACKNOWLEDGED_BUT_NO_PROCESSING_SUCCESS;
									}
									else
									{
										// For example, an ack with return code 1 (what
										// ServerCommunication's dispatcher returns) gives
										// ACKNOWLEDGED, while 1000000 gives
										// ACKNOWLEDGED_BUT_NO_PROCESSING_SUCCESS.
										send_ret = Globals.ACKNOWLEDGED;
									}
                                    got_ack = true; //leave loop here
                                    break;
                                }
                            }
                            if (!got_ack)
                            {
								// Short waits that time out are expected and are not logged.
								if (ms_to_wait > Globals.WAIT_FOR_ACK_MIN_BLOCK_TIME_IN_MS)
								{
									vmcAddin.log("_____+++ Received No Ack, waited full " + ms_to_wait + " ms +++____");
								}
                            }
                        }
                    }
                }
				catch (Exception e)
                {
                    vmcAddin.log("sendData() -> " + e.ToString());
					return -1; 
                }
				// A send of no bytes yields -2 after the full wait; a failed send returns -2 at once.
				if (send_bytes < 1)
				{
					return -2;
				}
				return send_ret;
            }
            return -1;
        }
        #endregion send_methods

    }

}
