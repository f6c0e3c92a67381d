using System;
using System.Collections.Generic;
using Microsoft.MediaCenter.Hosting;
using vmcMoteAddin.Code;

namespace vmcMoteAddin
{
    /// <summary>
    /// The add-in class that Windows Media Center loads. It runs the session with the server
    /// and logs through the logging server on 127.0.0.1.
    /// </summary>
    public class vmcAddin : IAddInModule, IAddInEntryPoint
    {
        static Logger logger;
        private string server_ip;
        private int server_port;

        /*-------------------------------------------------------------------------
         * Initialize
         * Reads the server's address "ip:port" from the context attribute of the
         * add-in's entrypoint registration. Media Center allows no network work here.
         *-------------------------------------------------------------------------*/
        public void Initialize(Dictionary<string, object> appInfo, Dictionary<string, object> entryPointInfo)
        {
            string[] address = ((string)entryPointInfo["context"]).Split(':');
            server_ip = address[0];
            server_port = Convert.ToInt32(address[1]);
        }

        public void Uninitialize()
        {
        }

        /*-------------------------------------------------------------------------
         * Launch
         * Runs the session with the server on this thread and returns when the
         * server closes it.
         *-------------------------------------------------------------------------*/
        public void Launch(AddInHost host)
        {
            logger = new Logger(Globals.LOGGING_PORT);
            InOutCenter in_out_center = new InOutCenter();
            ServerCommunication server_communication = new ServerCommunication(this, in_out_center);
            server_communication.Connect(server_ip, server_port);
        }

        /*-------------------------------------------------------------------------
         * log
         * Hands the line to the Logger; does nothing while there is none.
         *-------------------------------------------------------------------------*/
        public static void log(string s)
        {
            if (logger != null)
            {
                logger.logLine(s);
            }
        }
    }
}
