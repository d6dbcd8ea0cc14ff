/*
 * Prints a fixed-layout template received as a JSON message. Exec numbers each request with an
 * atomic counter and queues a FixTemplatePrintTask on the thread pool. The task parses the message
 * into its template field and, if at least one line was parsed, prints one page on the named
 * printer, where the PrintPage handler draws every line. ParseTemplate must run before Print
 * because the handler only reads the template field, and each failure is logged rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Threading;
using Com.Ralnolor.Common;
using Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Com.Ralnolor.PrintOrder
{
    public class FixTemplateProcess : CommandProcess
    {
        /// <summary>
        /// Counter per FixTemplateProcess instance; Interlocked.Increment keeps numbers distinct
        /// when Exec runs on several threads at once, giving task_1, task_2 and so on as print
        /// document names.
        /// </summary>
        private int taskIdx = 0;

        public void Exec(PrintClient printClient, IDictionary<string, string> config, string type, string requestId, string message)
        {
            int idx = Interlocked.Increment(ref taskIdx);
            ThreadPool.QueueUserWorkItem(new FixTemplatePrintTask(message, string.Format("task_{0}", idx)).exec);
        }
    }

    public class FixTemplatePrintTask
    {

        private static readonly ILog LOG = LogManager.GetLogger<FixTemplatePrintTask>();
        private readonly string message;
        private readonly string taskName;
        /// <summary>
        /// Stays null until ParseTemplate succeeds; exec and the page handler both treat null as
        /// nothing to print.
        /// </summary>
        private FixTemplate template;
        public FixTemplatePrintTask(string message, string taskName)
        {
            this.message = message;
            this.taskName = taskName;
        }

        public void ParseTemplate()
        {
            try
            {
                FixTemplate template = new FixTemplate();
                // Expects a root object whose data property holds printerName and a lines array; a
                // missing property or wrong type throws, the catch below logs it, and the field
                // stays null.
                JObject jtemplate = (JObject)((JObject)JsonConvert.DeserializeObject(message))["data"];
                template.PrinterName = jtemplate["printerName"].ToString();
                JArray lines = (JArray)jtemplate["lines"];
                List<FixTemplateLine> templateLines = new List<FixTemplateLine>();
                for (int i = 0; i < lines.Count; i++)
                {
                    JObject line = (JObject)lines[i];
                    String lineType = line["lineType"].ToString();
                    FixTemplateLine lineDTO = null;
                    // lineType values 1 to 4 select the text, image, barcode and separator
                    // classes, and Json.NET fills the chosen class's public fields from the same
                    // object; any other value is logged and dropped, so the rest of the template
                    // still prints.
                    if ("1".Equals(lineType))
                    {
                        lineDTO = line.ToObject<FixTextLine>();
                    }
                    else if ("2".Equals(lineType))
                    {
                        lineDTO = line.ToObject<FixImageLine>();
                    }
                    else if ("3".Equals(lineType))
                    {
                        lineDTO = line.ToObject<FixBarcodeLine>();
                    }
                    else if ("4".Equals(lineType))
                    {
                        lineDTO = line.ToObject<FixSeparatorLine>();
                    }
                    else
                    {
                        LOG.WarnFormat("不支持的lineType {0}", lineType);
                    }
                    if (lineDTO != null)
                    {
                        templateLines.Add(lineDTO);
                    }
                }
                template.Lines = templateLines.ToArray();
                // Assigned only after every line has been parsed, so a failure partway through
                // leaves no partial template.
                this.template = template;
            }
            catch (Exception e)
            {
                LOG.ErrorFormat("FixTemplate print order error: {0}", e.Message);
                LOG.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Runs on a thread pool thread, so an error while printing (such as an unknown printer) is
        /// caught and logged here.
        /// </summary>
        public void exec(object param)
        {
            LOG.InfoFormat("1.解析模板");
            ParseTemplate();

            // An empty lines array, or one holding only unsupported types, ends here without
            // opening a print job.
            if (template == null || template.Lines == null || template.Lines.Length == 0)
            {
                LOG.InfoFormat("2.没有打印内容不打印");
                return;
            }

            try
            {
                LOG.InfoFormat("2.设置打印参数");
                PrinterSettings settings = new PrinterSettings();
                settings.PrinterName = template.PrinterName;

                LOG.InfoFormat("3.准备打印");
                using (PrintDocument doc = new PrintDocument())
                {
                    // 设置其他打印参数
                    doc.DocumentName = taskName;
                    doc.PrinterSettings = settings;
                    // PaperSize dimensions are in hundredths of an inch, so 583 by 827 is 5.83 by
                    // 8.27 inches; this size is used for every job regardless of PaperName.
                    doc.DefaultPageSettings.PaperSize = new PaperSize("A5", 583, 827);
                    doc.PrintPage += new PrintPageEventHandler(print);
                    // Print raises PrintPage on this thread; the handler leaves HasMorePages
                    // false, so each job is a single page and lines below the page bottom are not
                    // continued.
                    doc.Print();
                }

                LOG.InfoFormat("4.打印完成");
            }
            catch (Exception e)
            {
                LOG.Error(e.Message, e);
            }
        }

        private void PrintPageSettings(PageSettings page)
        {
            LOG.InfoFormat("       PageSettings.Bounds(1/100 in): {0}", page.Bounds.ToString());
            LOG.InfoFormat("         PageSettings.Color(是否彩色): {0}", page.Color);
            LOG.InfoFormat("  PageSettings.HardMarginX(1/100 in): {0}", page.HardMarginX);
            LOG.InfoFormat("  PageSettings.HardMarginY(1/100 in): {0}", page.HardMarginY);
            LOG.InfoFormat("     PageSettings.Landscape(是否纵横): {0}", page.Landscape);
            LOG.InfoFormat("      PageSettings.Margins(1/100 in): {0}", page.Margins.ToString());
            LOG.InfoFormat("    PageSettings.PaperSize(1/100 in): {0}", page.PaperSize.ToString());
            LOG.InfoFormat("  PageSettings.PaperSource(1/100 in): {0}", page.PaperSource.ToString());
            LOG.InfoFormat("PageSettings.PrintableArea(1/100 in): {0}", page.PrintableArea.ToString());
            LOG.InfoFormat("      PageSettings.PrinterResolution: {0}", page.PrinterResolution.ToString());
        }

        private void PrintGraphics(Graphics g)
        {
            LOG.InfoFormat(" Graphics.PageScale: {0}", g.PageScale);
            LOG.InfoFormat("      Graphics.DpiX: {0}", g.DpiX);
            LOG.InfoFormat("      Graphics.DpiY: {0}", g.DpiY);
            LOG.InfoFormat("  Graphics.PageUnit: {0}", g.PageUnit);
        }

        private void SetGraphics(Graphics g)
        {
            // Pixel page units make the values from Util.p2p land directly in device pixels.
            g.PageUnit = GraphicsUnit.Pixel;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        }
        // 打印页面函数
        private void print(object sender, PrintPageEventArgs e)
        {
            PageSettings page = e.PageSettings;
            PrintPageSettings(e.PageSettings);

            try
            {
                Graphics g = e.Graphics;
                PrintGraphics(g);
                SetGraphics(g);

                if (template == null || template.Lines == null || template.Lines.Length == 0)
                {
                    return;
                }

                for (int i = 0; i < template.Lines.Length; i++)
                {
                    FixTemplateLine line = template.Lines[i];
                    LOG.InfoFormat("打印[{0}]行", i);
                    // Every line draws on the same Graphics; an exception from one line stops the
                    // remaining lines and is logged by the catch below.
                    line.Draw(page, page.PaperSize, g);
                }
            }
            catch (Exception ex)
            {
                LOG.Error(ex.Message, ex);
            }
        }
    }
}
