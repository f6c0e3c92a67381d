namespace vmcMoteAddin
{
    /// <summary>
    /// Constants shared by the connection to the server, the logging link and the add-in.
    /// </summary>
    static class Globals
    {
        // Size of the reception buffers; one Receive is one message.
        public const int BUFFER_SIZE = 4096;
        // How long sendData waits for an ack by default, and below which a missing ack is not logged.
        public const int WAIT_FOR_ACK_MAX_BLOCK_TIME_IN_MS = 1000;
        public const int WAIT_FOR_ACK_MIN_BLOCK_TIME_IN_MS = 100;
        // Results of sendData, apart from -1 and -2.
        public const int ACKNOWLEDGED = 1;
        public const int NOT_ACKNOWLEDGED = 0;
        public const int ACKNOWLEDGED_BUT_NO_PROCESSING_SUCCESS = 2;
        // The port of the logging server on 127.0.0.1.
        public const int LOGGING_PORT = 4712;
    }
}
