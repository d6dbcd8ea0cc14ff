using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;

namespace Com.Ralnolor.PrintOrder
{
    /// <summary>
    /// The start: reads the settings and the client id, connects to the order server, announces
    /// this machine's printers and answers commands until the server closes the connection.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            IDictionary<string, string> config = new Dictionary<string, string>();
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                config[key] = ConfigurationManager.AppSettings[key];
            }
            config[Constant.CLIENT_ID] = GetClientId();
            Run(config);
        }

        /// <summary>
        /// The client id is kept in the client_id file in the program's folder, written once with
        /// a new id.
        /// </summary>
        private static string GetClientId()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constant.CLIENT_ID_FILE);
            if (!File.Exists(path))
            {
                File.WriteAllText(path, Guid.NewGuid().ToString("N"));
            }
            return File.ReadAllText(path).Trim();
        }

        public static void Run(IDictionary<string, string> config)
        {
            PrintClient printClient = new PrintClient(config);
            printClient.AddProcess(Constant.HEARTBEAT, new DefaultProcess());
            printClient.AddProcess(Constant.GET_PRINTER_INFO, new GetPrinterInfoProcess());
            printClient.AddProcess(Constant.FIX_TEMPLATE_PRINT, new FixTemplateProcess());
            printClient.AddProcess(Constant.EXIT, new ExitProcess());
            printClient.Connect();
            ThreadPool.QueueUserWorkItem(new UploadPrinterInfoTask(config, printClient).uploadPrinterInfo);
            printClient.Receive();
        }
    }
}
