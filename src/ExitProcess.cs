/*
 * Answers an exit command by queuing an ExitTask on the thread pool. The task serializes a two-key
 * JSON object whose type is Constant.EXIT and sends it through the PrintClient. Exec returns
 * before the message is sent, and a failure to serialize or send is only logged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using System.Collections;
using Com.Ralnolor.Common;
using Common.Logging;

namespace Com.Ralnolor.PrintOrder
{
    public class ExitProcess : CommandProcess
    {
        public void Exec(PrintClient printClient, IDictionary<string, string> config, string type, string requestId, string message)
        {
            ThreadPool.QueueUserWorkItem(new ExitTask(printClient, requestId).exec);
        }
    }

    public class ExitTask
    {
        private static readonly ILog LOG = LogManager.GetLogger<ExitTask>();
        private readonly PrintClient printClient;
        private readonly string requestId;

        public ExitTask(PrintClient printClient, string requestId)
        {
            this.printClient = printClient;
            this.requestId = requestId;
        }

        public void exec(object obj)
        {
            try
            {
                Dictionary<string, Object> message = new Dictionary<string, Object>();
                message.Add("type", Constant.EXIT);
                // When Util.isNotBlank rejects requestId, the fixed value 0002 is sent instead, so
                // the requestId key is always present; for example requestId r1 gives type exit
                // and requestId r1.
                message.Add("requestId", Util.isNotBlank(requestId) ? requestId : "0002");

                string sendMessage = JsonConvert.SerializeObject(message);
                printClient.SendMessage(sendMessage);
            }
            catch (Exception e)
            {
                LOG.ErrorFormat(e.Message, e);
            }
        }
    }
}
