/*
 * Runs Program.Run on a background thread against a StubServer on a free port, types commands into
 * the server with Send and reads what the client sent with Next. StartAnnounced first consumes the
 * printer list that arrives right after connecting, so later Next calls see only replies to the
 * commands sent. Dispose stops the server, which closes the connection, and checks that the
 * program thread ends. One test starts the built executable in its own process instead, so the
 * settings and the client id file are read as Main reads them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Com.Ralnolor.PrintOrder.Tests
{
    /// <summary>
    /// The program against the order server's stand-in: each command typed into the stand-in and
    /// the reply it printed.
    /// </summary>
    public class CommandTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own server and port.
        /// </summary>
        private readonly StubServer server = new StubServer();
        private Thread program;

        private IDictionary<string, string> Config()
        {
            // HTTP_URL points at this test's server; the client id and version are values the
            // replies are checked against.
            return new Dictionary<string, string>
            {
                { Constant.HTTP_URL, "ws://127.0.0.1:" + server.Port + "/" },
                { Constant.HTTP_PORT, "8766" },
                { Constant.CLIENT_ID, "test-client" },
                { Constant.RALNOLOR_VERSION, "9.9.9" },
            };
        }

        private void Start(IDictionary<string, string> config)
        {
            // Run blocks until the connection closes, so it needs its own thread; being a
            // background thread, it cannot keep the test process alive if Join times out.
            program = new Thread(() => Program.Run(config));
            program.IsBackground = true;
            program.Start();
        }

        private void StartAnnounced()
        {
            Start(Config());
            // The announcement always carries requestId "0001" here.
            Assert.Equal("0001", (string)JObject.Parse(server.Next())["requestId"]);
        }

        public void Dispose()
        {
            // Stopping the server closes the connection, which makes Receive and so Run return.
            server.Dispose();
            // The program runs until the server closes the connection.
            Assert.True(program == null || program.Join(10000));
        }

        [Fact]
        public void Start_AnnouncesPrintersWithClientIdAndVersion()
        {
            // Main reads App.config and the client id file next to the executable, so the exe is
            // started rather than Program.Run.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintOrder.exe");
            string idFile = Path.Combine(Path.GetDirectoryName(exe), Constant.CLIENT_ID_FILE);
            // With the file gone, Main writes a new id, which the reply must then carry.
            File.Delete(idFile);
            // A blank port makes the server listen on the port App.config names, the one the
            // executable connects to.
            using (StubServer configured = new StubServer(""))
            using (Process client = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Draining standard output keeps the child from blocking on a full pipe.
                client.StandardOutput.ReadToEndAsync();
                JObject reply = JObject.Parse(configured.Next());
                Assert.Equal(Constant.PRINTER_LIST, (string)reply["type"]);
                Assert.Equal("0001", (string)reply["requestId"]);
                Assert.Equal(File.ReadAllText(idFile), (string)reply["data"]["clientId"]);
                Assert.Equal("1.0.0", (string)reply["data"]["version"]);
                Assert.Contains(reply["data"]["printerInfos"], p => (string)p["printerName"] == "PDF");
                configured.Dispose();
                Assert.True(client.WaitForExit(10000));
            }
        }

        [Fact]
        public void Heartbeat_RepliesHeartCheck()
        {
            StartAnnounced();
            server.Send("{\"type\":\"heartbeat\",\"requestId\":\"7\"}");
            // The heartbeat reply is the plain text "heartCheck", not JSON.
            Assert.Equal("heartCheck", server.Next());
        }

        [Fact]
        public void GetPrinterInfo_RepliesThisMachinesPrinters()
        {
            StartAnnounced();
            server.Send("{\"type\":\"get_printer_info\",\"requestId\":\"42\"}");
            JObject reply = JObject.Parse(server.Next());
            Assert.Equal(Constant.PRINTER_LIST, (string)reply["type"]);
            Assert.Equal("5", (string)reply["messageType"]);
            Assert.Equal("42", (string)reply["requestId"]);
            JToken pdf = Assert.Single(reply["data"]["printerInfos"], p => (string)p["printerName"] == "PDF");
            Assert.True((int)pdf["maxWidth"] > 0);
            Assert.True((int)pdf["dpi"] > 0);
            // dpi and dpiX must agree.
            Assert.Equal((int)pdf["dpi"], (int)pdf["dpiX"]);
            Assert.Equal("8766", (string)reply["data"]["httpPort"]);
            Assert.Equal("test-client", (string)reply["data"]["clientId"]);
            Assert.Equal("9.9.9", (string)reply["data"]["version"]);
            Assert.Equal(Environment.MachineName, (string)reply["data"]["hostName"]);
            Assert.Equal(Environment.UserName, (string)reply["data"]["userName"]);
        }

        [Fact]
        public void Exit_RepliesAndTheProgramGoesOn()
        {
            StartAnnounced();
            server.Send("{\"type\":\"exit\",\"requestId\":\"9\"}");
            // The exit reply echoes the command, and the following heartbeat shows the client
            // still answers.
            Assert.Equal("{\"type\":\"exit\",\"requestId\":\"9\"}", server.Next());
            server.Send("{\"type\":\"heartbeat\",\"requestId\":\"10\"}");
            Assert.Equal("heartCheck", server.Next());
        }

        [Fact]
        public void BlankRequestId_GetsEachReplysDefault()
        {
            StartAnnounced();
            server.Send("{\"type\":\"exit\",\"requestId\":\"\"}");
            // A blank requestId is replaced by each reply's own default: "0002" for exit and,
            // below, "0001" for the printer list.
            Assert.Equal("{\"type\":\"exit\",\"requestId\":\"0002\"}", server.Next());
            server.Send("{\"type\":\"get_printer_info\"}");
            Assert.Equal("0001", (string)JObject.Parse(server.Next())["requestId"]);
        }

        [Fact]
        public void CommandWithNoHandler_IsSkippedAndTheNextIsAnswered()
        {
            StartAnnounced();
            server.Send("{\"type\":\"template_print\",\"requestId\":\"1\"}");
            server.Send("{\"type\":\"upgrade_upgradeservice\",\"requestId\":\"2\"}");
            server.Send("{\"type\":\"no_such_type\",\"requestId\":\"3\"}");
            server.Send("not json");
            server.Send("{\"type\":\"heartbeat\",\"requestId\":\"4\"}");
            // Next returns the first message the server got, so any reply to the four earlier
            // messages would fail this.
            Assert.Equal("heartCheck", server.Next());
        }

        [Fact]
        public void MissingConfigKey_SendsNoPrinterList()
        {
            IDictionary<string, string> config = Config();
            config.Remove(Constant.CLIENT_ID);
            Start(config);
            server.Send("{\"type\":\"heartbeat\",\"requestId\":\"1\"}");
            // The first message received is the heartbeat reply, so no printer list came before
            // it.
            Assert.Equal("heartCheck", server.Next());
        }
    }
}
