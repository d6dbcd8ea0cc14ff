/*
 * Keeps one ClientWebSocket to the URL found in config under Constant.HTTP_URL. Connect must
 * finish before Receive, which reads messages on the calling thread, joins their fragments into
 * one UTF-8 string and hands it to Dispatch. Dispatch parses the JSON and calls the CommandProcess
 * registered for its "type" on that same thread. Other threads may call SendMessage at the same
 * time, and the socket object is the lock that orders their sends. Receive disposes the socket
 * when it ends, so an instance serves a single connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Com.Ralnolor.Common;
using Common.Logging;
using Newtonsoft.Json.Linq;

namespace Com.Ralnolor.PrintOrder
{
    /// <summary>
    /// The WebSocket connection to the order server at config's http_url. Each text message it
    /// receives is handed to the process registered for its "type".
    /// </summary>
    public class PrintClient
    {
        private static readonly ILog LOG = LogManager.GetLogger<PrintClient>();
        /// <summary>
        /// Shared by Receive and every sender, and also the monitor that SendMessage locks on.
        /// </summary>
        private readonly ClientWebSocket socket = new ClientWebSocket();
        /// <summary>
        /// Dispatch reads this without a lock, so processes are registered before Receive starts;
        /// AddProcess with a type already present replaces its process.
        /// </summary>
        private readonly Dictionary<string, CommandProcess> processes = new Dictionary<string, CommandProcess>();
        private readonly IDictionary<string, string> config;

        public PrintClient(IDictionary<string, string> config)
        {
            this.config = config;
        }

        public void AddProcess(string type, CommandProcess process)
        {
            processes[type] = process;
        }

        public void Connect()
        {
            // The indexer throws if config has no such key, and Connect then fails before any
            // socket call.
            string url = config[Constant.HTTP_URL];
            LOG.InfoFormat("Connect to {0}", url);
            socket.ConnectAsync(new Uri(url), CancellationToken.None).Wait();
        }

        /// <summary>
        /// Sends one text message. Thread pool tasks call this at the same time, and a WebSocket
        /// allows only one send at a time, so sends are serialised.
        /// </summary>
        public void SendMessage(string message)
        {
            lock (socket)
            {
                // The whole message goes out as one frame, with endOfMessage set to true.
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
        }

        /// <summary>
        /// Reads and dispatches messages until the server closes the connection.
        /// </summary>
        public void Receive()
        {
            // A message longer than the buffer arrives over several reads that the MemoryStream
            // joins: 20000 bytes come as 8192, 8192 and 3616.
            byte[] buffer = new byte[8192];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                            ms.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait();
                            break;
                        }
                        // Decoded only after the last fragment, so a multi-byte character split
                        // across reads stays whole; the process runs on this thread, so the next
                        // message waits until it returns.
                        Dispatch(Encoding.UTF8.GetString(ms.ToArray()));
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error("Connection lost", e);
            }
            // Reached after a Close frame or a failed read, so Receive returns in both cases.
            socket.Dispose();
            LOG.Info("Connection closed");
        }

        private void Dispatch(string message)
        {
            try
            {
                JObject json = JObject.Parse(message);
                string type = (string)json["type"];
                string requestId = (string)json["requestId"];
                CommandProcess process;
                // The null check matters because TryGetValue throws on a null key; a message
                // without "type" is logged and skipped.
                if (type != null && processes.TryGetValue(type, out process))
                {
                    process.Exec(this, config, type, requestId, message);
                }
                else
                {
                    LOG.WarnFormat("No process for type {0}, skipped", type);
                }
            }
            catch (Exception e)
            {
                // Catching here keeps one bad message, such as text that is not JSON, from ending
                // Receive.
                LOG.ErrorFormat("Bad message {0}: {1}", Util.prefix(message), e.Message);
            }
        }
    }
}
