/*
 * Handles a command by queuing a DefaultTask on the thread pool, so Exec returns at once and the
 * send happens on a pool thread. The task sends the fixed text heartCheck through the PrintClient,
 * and any exception from that send is caught and logged so it cannot escape the pool thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Common.Logging;

namespace Com.Ralnolor.PrintOrder
{
    public class DefaultProcess : CommandProcess
    {
        public void Exec(PrintClient printClient, IDictionary<string, string> config, string type, string requestId, string message)
        {
            ThreadPool.QueueUserWorkItem(new DefaultTask(type, requestId, printClient).exec);
        }
    }

    public class DefaultTask
    {
        private static readonly ILog LOG = LogManager.GetLogger<DefaultTask>();
        private readonly string type;
        private readonly string requestId;
        private readonly PrintClient printClient;

        public DefaultTask(string type, string requestId, PrintClient printClient)
        {
            this.type = type;
            this.requestId = requestId;
            this.printClient = printClient;
        }

        public void exec(object state)
        {
            try
            {
                printClient.SendMessage("heartCheck");
            }
            catch (Exception e)
            {
                LOG.ErrorFormat(e.Message, e);
            }
        }
    }
}
