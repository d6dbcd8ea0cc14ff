/*
 * Checks fix_template_print in three ways: a whole page sent to a CUPS printer named PDF and read
 * back with pdfinfo, each line type drawn alone onto a white 400 by 400 Bitmap, and the parse
 * rules. Draw sets the bitmap to 96 DPI so template pixels are bitmap pixels, and Ink returns the
 * bounds of everything not white, which the drawing tests compare with each line's box. Parse
 * reads the private template field by reflection after ParseTemplate. Jobs counts the printer's
 * CUPS jobs, so a count unchanged by a run shows that no job was sent.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Com.Ralnolor.Common;
using ZXing;
using Xunit;

namespace Com.Ralnolor.PrintOrder.Tests
{
    /// <summary>
    /// fix_template_print: the page printed on CUPS-PDF, what each line draws (on a 96 DPI
    /// Bitmap, where template pixels are bitmap pixels) and the parse rules.
    /// </summary>
    public class FixTemplateTests
    {
        /// <summary>
        /// The PDF printer's output is looked for here.
        /// </summary>
        private static readonly string PdfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        /// <summary>
        /// A text line, a separator and a barcode of type "2", which draws a QR code.
        /// </summary>
        private const string Page = @"{""type"":""fix_template_print"",""requestId"":""1"",""data"":{""printerName"":""PDF"",""lines"":[
            {""lineType"":1,""content"":""Order 42"",""style"":{""x"":20,""y"":20,""width"":300,""height"":40,""fontSize"":20,""textAlign"":1}},
            {""lineType"":4,""style"":{""x"":20,""y"":70,""width"":300,""height"":4}},
            {""lineType"":3,""text"":""42"",""type"":""2"",""style"":{""x"":20,""y"":90,""width"":100,""height"":100}}]}}";

        [Fact]
        public void FixTemplatePrint_PrintsAPdf()
        {
            Directory.CreateDirectory(PdfDir);
            // Files already present are excluded when looking for the new PDF.
            string[] before = Directory.GetFiles(PdfDir);
            // The process is given no client and no config here.
            new FixTemplateProcess().Exec(null, null, Constant.FIX_TEMPLATE_PRINT, "1", Page);
            string info = "";
            // Polls once a second for up to 60 seconds, until pdfinfo can read a page size from
            // the new file, since the file may exist before it is complete.
            for (int i = 0; i < 60 && !info.Contains("Page size"); i++)
            {
                Thread.Sleep(1000);
                string pdf = Directory.GetFiles(PdfDir).Except(before).FirstOrDefault();
                info = pdf == null ? "" : Run("pdfinfo", "\"" + pdf + "\"");
            }
            // One A5 page: 5.83 x 8.27 in, 419 x 595 pt.
            Assert.Contains("Pages:           1", info);
            Assert.Contains("419 x 595 pts", info);
        }

        [Fact]
        public void NothingToPrintOrUnknownPrinter_SendsNoJob()
        {
            // Four messages that must send no job: no lines, only an unknown lineType, no data,
            // and a printer that does not exist.
            int jobs = Jobs();
            Exec(@"{""data"":{""printerName"":""PDF"",""lines"":[]}}");
            Exec(@"{""data"":{""printerName"":""PDF"",""lines"":[{""lineType"":9}]}}");
            Exec(@"{""type"":""fix_template_print""}");
            Exec(@"{""data"":{""printerName"":""NoSuchPrinter"",""lines"":[{""lineType"":4}]}}");
            Assert.Equal(jobs, Jobs());
        }

        [Fact]
        public void Parse_SkipsUnknownLineTypes()
        {
            FixTemplate template = Parse(@"{""data"":{""printerName"":""PDF"",""lines"":[
                {""lineType"":1,""content"":""a""},{""lineType"":7},{""lineType"":""4""}]}}");
            Assert.Equal("PDF", template.PrinterName);
            Assert.Collection(template.Lines, l => Assert.IsType<FixTextLine>(l), l => Assert.IsType<FixSeparatorLine>(l));
        }

        [Fact]
        public void Parse_WithoutDataOrPrinterName_GivesNoTemplate()
        {
            Assert.Null(Parse(@"{""type"":""fix_template_print""}"));
            Assert.Null(Parse(@"{""data"":{""lines"":[{""lineType"":4}]}}"));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void Text_IsAlignedInItsBox(int textAlign)
        {
            Rectangle ink = Ink(Draw(Text("Hi", textAlign)));
            // The box spans x 50 to 250, and Ink's Right is exclusive, so ink from 52 to 248 gives
            // margins of 2 and 2.
            int left = ink.Left - 50, right = 250 - ink.Right;
            Assert.True(left >= 0 && right >= 0, ink.ToString());
            // Left, centred and right alignment each allow 10 pixels of slack.
            if (textAlign == 1) Assert.True(left < 10, ink.ToString());
            if (textAlign == 2) Assert.True(Math.Abs(left - right) < 10, ink.ToString());
            if (textAlign == 3) Assert.True(right < 10, ink.ToString());
        }

        [Fact]
        public void Text_WrapsWithinItsBox()
        {
            int oneRow = Ink(Draw(Text("Hi", 1))).Height;
            Rectangle ink = Ink(Draw(Text("Wrapped text that is wider than its box", 1)));
            // The box is 50,40 with size 200 by 100, so ink must stay within x 50 to 250 and y 40
            // to 140.
            Assert.True(ink.Left >= 50 && ink.Right <= 250 && ink.Top >= 40 && ink.Bottom <= 140, ink.ToString());
            // More than one and a half single-row heights means at least two rows.
            Assert.True(ink.Height > oneRow * 1.5, ink.ToString());
        }

        [Fact]
        public void Image_FromDataUriAndHttpUrl_FillsItsBox()
        {
            byte[] png;
            // A 20 by 10 image whose left half is blue and right half red.
            using (Bitmap source = new Bitmap(20, 10))
            using (Graphics g = Graphics.FromImage(source))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(Color.Red);
                g.FillRectangle(Brushes.Blue, 0, 0, 10, 10);
                source.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            string url = "http://127.0.0.1:" + StubServer.FreePort() + "/image.png";
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(url.Substring(0, url.LastIndexOf('/') + 1));
                listener.Start();
                // Only one request is answered, so the HTTP source is the one drawn second.
                listener.BeginGetContext(r =>
                {
                    HttpListenerResponse response = listener.EndGetContext(r).Response;
                    response.OutputStream.Write(png, 0, png.Length);
                    response.Close();
                }, null);
                foreach (string source in new[] { "data:image/png;base64," + Convert.ToBase64String(png), url })
                {
                    // The 20 by 10 image is stretched into 100 by 60, so source x 0 to 9 lands on
                    // 100 to 150: pixel 115 is blue and 185 red.
                    Bitmap page = Draw(new FixImageLine { url = source, style = new FixStyle { x = 100, y = 50, width = 100, height = 60 } });
                    Assert.Equal(Color.Blue.ToArgb(), page.GetPixel(115, 80).ToArgb());
                    Assert.Equal(Color.Red.ToArgb(), page.GetPixel(185, 80).ToArgb());
                    // Ink equal to the box shows the image fills all of it, with no margin.
                    Assert.Equal(new Rectangle(100, 50, 100, 60), Ink(page));
                }
            }
        }

        [Fact]
        public void Barcode_DrawsA1DOr2DCodeOfItsText()
        {
            FixStyle style = new FixStyle { x = 20, y = 20, width = 300, height = 120 };
            Result linear = new BarcodeReader().Decode(Draw(new FixBarcodeLine { text = "ABC-12345", type = "1", style = style }));
            Assert.Equal("ABC-12345", linear.Text);
            Assert.Equal(BarcodeFormat.CODE_128, linear.BarcodeFormat);
            // The same height with width 120 gives a square box for the QR code.
            style.width = 120;
            Result square = new BarcodeReader().Decode(Draw(new FixBarcodeLine { text = "order 42", type = "2", style = style }));
            Assert.Equal("order 42", square.Text);
            Assert.Equal(BarcodeFormat.QR_CODE, square.BarcodeFormat);
            // An unknown barcode type draws nothing.
            Assert.Equal(Rectangle.Empty, Ink(Draw(new FixBarcodeLine { text = "x", type = "9", style = style })));
        }

        [Fact]
        public void Separator_FillsItsBoxBlack()
        {
            Bitmap page = Draw(new FixSeparatorLine { style = new FixStyle { x = 30, y = 300, width = 200, height = 6 } });
            Assert.Equal(new Rectangle(30, 300, 200, 6), Ink(page));
            // A pixel in the middle of the bar.
            Assert.Equal(Color.Black.ToArgb(), page.GetPixel(130, 303).ToArgb());
        }

        private static FixTextLine Text(string content, int textAlign)
        {
            return new FixTextLine { content = content, style = new FixLineStyle { x = 50, y = 40, width = 200, height = 100, fontSize = 20, textAlign = textAlign } };
        }

        private static Bitmap Draw(FixTemplateLine line)
        {
            // Only the top-left 400 by 400 pixels of the page are drawn.
            Bitmap bitmap = new Bitmap(400, 400);
            // At 96 DPI the drawing code maps template pixels one to one onto the bitmap.
            bitmap.SetResolution(Util.SRC_DPI, Util.SRC_DPI);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                // PaperSize is in hundredths of an inch, so 583 by 827 is 5.83 by 8.27 inches.
                line.Draw(new PrinterSettings { PrinterName = "PDF" }.DefaultPageSettings, new PaperSize("A5", 583, 827), g);
            }
            return bitmap;
        }

        /// <summary>The bounds of the pixels that are not white.</summary>
        private static Rectangle Ink(Bitmap bitmap)
        {
            // Right stays -1 when no pixel is found, which gives Rectangle.Empty.
            int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    if (bitmap.GetPixel(x, y).ToArgb() != Color.White.ToArgb())
                    {
                        left = Math.Min(left, x);
                        top = Math.Min(top, y);
                        right = Math.Max(right, x);
                        bottom = Math.Max(bottom, y);
                    }
                }
            }
            // Adding 1 makes Right and Bottom exclusive: one ink pixel at 5,5 gives a 1 by 1
            // rectangle.
            return right < 0 ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }

        private static FixTemplate Parse(string message)
        {
            FixTemplatePrintTask task = new FixTemplatePrintTask(message, "task_test");
            task.ParseTemplate();
            // The template field is null when parsing finds no data or no printer name.
            return (FixTemplate)typeof(FixTemplatePrintTask).GetField("template", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(task);
        }

        private static void Exec(string message)
        {
            new FixTemplatePrintTask(message, "task_test").exec(null);
        }

        /// <summary>The number of jobs CUPS holds for the PDF printer, done or not.</summary>
        private static int Jobs()
        {
            // "-W all" lists completed jobs too, one per line, so the count never falls when a job
            // finishes.
            return Run("lpstat", "-W all -o PDF").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        private static string Run(string command, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Output is read before WaitForExit so the child cannot block on a full pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
