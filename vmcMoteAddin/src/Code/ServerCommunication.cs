/*
 * Connects the generic client to InOutCenter by enabling dispatch and forwarding every received
 * message to it, always reporting success as return code 1.
 */
namespace vmcMoteAddin.Code
{
    class ServerCommunication : NetClient
    {
		#region members_and_locks
		private InOutCenter in_out_center; 
		#endregion members_and_locks
		#region constructors
		/*-------------------------------------------------------------------------
		 * Constructor
		 *-------------------------------------------------------------------------*/
		public ServerCommunication(vmcAddin vmc_addin, InOutCenter in_out)
        {
			dispatcherEnabled = true;
            in_out_center = in_out;
        }
		#endregion constructors


		public override int dispatch_reception(byte[] data, int recv_len)
        {
			// Any exception from dispatchReception propagates into the reception loop, which then
			// acks with -1.
			in_out_center.dispatchReception(data, recv_len);
			return 1;
        }
    }
}
