/*
 * Reports the installed printers and the client's identity to the server. Exec queues an
 * UploadPrinterInfoTask on the thread pool. The task gathers each installed printer's widest paper
 * and highest resolution, adds the port, client id and version from the config dictionary plus the
 * machine and user name, and sends everything as one JSON message of type printer_list through the
 * PrintClient. Any error while gathering or sending is logged and nothing is sent.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using System.Collections;
using System.Drawing.Printing;
using Com.Ralnolor.Common;
using Common.Logging;

namespace Com.Ralnolor.PrintOrder
{
    public class GetPrinterInfoProcess : CommandProcess
    {
        public void Exec(PrintClient printClient, IDictionary<string, string> config, string type, string requestId, string message)
        {
            ThreadPool.QueueUserWorkItem(new UploadPrinterInfoTask(config, printClient, requestId).uploadPrinterInfo);
        }
    }

    public class UploadPrinterInfoTask
    {
        private static readonly ILog LOG = LogManager.GetLogger<UploadPrinterInfoTask>();
        private readonly PrintClient printClient;
        private readonly string requestId;
        private IDictionary<string, string> config;

        public UploadPrinterInfoTask(IDictionary<string, string> config, PrintClient printClient) : this(config, printClient, null) { }

        public UploadPrinterInfoTask(IDictionary<string, string> config, PrintClient printClient, string requestId)
        {
            this.config = config;
            this.printClient = printClient;
            this.requestId = requestId;
        }

        public void uploadPrinterInfo(object state)
        {
            try
            {
                ClientInfo clientInfo = GetClientInfo();
                Dictionary<string, Object> message = new Dictionary<string, Object>();
                message.Add("type", Constant.PRINTER_LIST);
                message.Add("messageType", "5");
                // When Util.isNotBlank rejects requestId, as with the null passed by the
                // two-argument constructor, the fixed value 0001 is used.
                message.Add("requestId", Util.isNotBlank(requestId) ? requestId : "0001");
                // ClientInfo and its PrinterInfo array are serialized from their public fields, so
                // the JSON keys match those field names.
                message.Add("data", clientInfo);

                string sendMessage = JsonConvert.SerializeObject(message);
                printClient.SendMessage(sendMessage);
            }
            catch (Exception e)
            {
                LOG.InfoFormat("Upload printer info error: {0}", e.Message);
                LOG.Error(e.Message, e);
            }
        }

        private ClientInfo GetClientInfo()
        {
            List<PrinterInfo> printerInfos = new List<PrinterInfo>();

            PrinterSettings.StringCollection printers = PrinterSettings.InstalledPrinters;
            if (printers != null && printers.Count > 0)
            {
                foreach (String printerName in printers)
                {
                    PrinterSettings printerSettings = new PrinterSettings();
                    printerSettings.PrinterName = printerName;
                    PrinterInfo printerInfo = new PrinterInfo();
                    printerInfo.printerName = printerName;
                    printerInfo.maxWidth = 0;
                    // The printer is added before its sizes and resolutions are read; the later
                    // assignments still show up because the list holds the same object.
                    printerInfos.Add(printerInfo);

                    PrinterSettings.PaperSizeCollection paperSizes = printerSettings.PaperSizes;
                    if (paperSizes != null && paperSizes.Count > 0)
                    {
                        foreach (PaperSize size in printerSettings.PaperSizes)
                        {
                            // maxWidth is the largest PaperSize.Width, in hundredths of an inch,
                            // starting at 0; for example sizes 827 and 850 wide give 850, and a
                            // printer reporting no sizes stays at 0.
                            if (size.Width > printerInfo.maxWidth)
                            {
                                printerInfo.maxWidth = size.Width;
                            }
                        }
                    }

                    PrinterSettings.PrinterResolutionCollection resolutions = printerSettings.PrinterResolutions;
                    if (resolutions != null && resolutions.Count > 0)
                    {
                        foreach (PrinterResolution resolution in resolutions)
                        {
                            // Picks the entry with the largest X and copies both its X and Y, so
                            // dpiY comes from the same entry; for example 300x300 and 600x1200
                            // give dpi 600, dpiX 600 and dpiY 1200. Entries whose X is 0 or less
                            // never replace the starting 0.
                            if (resolution.X > printerInfo.dpi)
                            {
                                printerInfo.dpi = resolution.X;
                                printerInfo.dpiX = resolution.X;
                                printerInfo.dpiY = resolution.Y;
                            }
                        }
                    }
                }
            }

            ClientInfo clientInfo = new ClientInfo();
            // The indexer throws KeyNotFoundException if http_port, client_id or ralnolor_version
            // is missing from config, and then nothing is sent.
            clientInfo.httpPort = config[Constant.HTTP_PORT];
            clientInfo.printerInfos = printerInfos.ToArray();
            clientInfo.clientId = config[Constant.CLIENT_ID];
            clientInfo.version = config[Constant.RALNOLOR_VERSION];
            // Machine and user name come from the process environment, so they describe the
            // account the client runs under.
            clientInfo.hostName = System.Environment.MachineName;
            clientInfo.userName = System.Environment.UserName;
            return clientInfo;
        }
    }

    public class PrinterInfo
    {
        public string printerName;
        public int maxWidth; // 打印机支持的最大打印纸宽度
        public int dpi; // 打印机分辨率
        public int dpiX; // 打印机横向分辨率
        public int dpiY; // 打印机竖向分辨率
    }

    public class ClientInfo
    {
        public PrinterInfo[] printerInfos;
        public string httpPort;
        public string clientId;
        public string version; // 客户端版本
        public string hostName;
        public string userName;
    }
}
