using System;

namespace vmcMoteAddin.Code
{
    /// <summary>
    /// Receives every non-ack message from ServerCommunication.
    /// </summary>
    class InOutCenter
    {
        /*-------------------------------------------------------------------------
         * dispatchReception
         * Reads the message header (bytes 0-1 the message type, bytes 2-5 the
         * message id when there are at least 6 bytes) and logs it.
         * Input:   byte[] data, int recv_len
         * Output:  none
         *-------------------------------------------------------------------------*/
        public void dispatchReception(byte[] data, int recv_len)
        {
            ushort message_type = BitConverter.ToUInt16(data, 0);
            uint message_id = 0;
            if (recv_len >= 6)
            {
                message_id = BitConverter.ToUInt32(data, 2);
            }
            vmcAddin.log("InOutCenter: Received message type " + message_type + " id " + message_id + " length " + recv_len);
        }
    }
}
