/*
 * Defines the drawable line kinds of a fixed template: text, image, barcode and a filled separator
 * bar, each filled from JSON into public fields and drawn by overriding Draw. Every Draw maps its
 * box x, y, width and height through Util.p2p from Util.SRC_DPI to the Graphics DpiX or DpiY, then
 * paints inside that box. All lines of a page share one Graphics, so each kind calls ResetClip
 * first to keep the previous line's clip region from cutting it off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using Com.Ralnolor.Common;
using Common.Logging;
using Newtonsoft.Json;

namespace Com.Ralnolor.PrintOrder
{
    public abstract class FixTemplateLine
    {
        /// <summary>
        /// ParseTemplate picks the subclass from the same JSON value; none of the Draw overrides
        /// read this field.
        /// </summary>
        public int lineType;

        protected static readonly ILog LOG = LogManager.GetLogger<FixTemplateLine>();

        /// <summary>
        /// The base version draws nothing, so a subclass that does not override it leaves the page
        /// unchanged.
        /// </summary>
        public virtual void Draw(PageSettings page, PaperSize size, Graphics graphics) { }

    }

    public class FixTextLine : FixTemplateLine
    {
        public string content;
        public FixLineStyle style;

        private static List<string> Split(float maxWidth, Graphics graphics, Font font, string input)
        {
            List<string> result = new List<string>();

            if (string.IsNullOrEmpty(input))
            {
                return result;
            }

            int idx = 0;
            while (idx < input.Length)
            {
                string splitedStr = null;
                for (int i = 1; i <= (input.Length - idx); i++)
                {
                    string str = input.Substring(idx, i);
                    SizeF size = graphics.MeasureString(str, font);
                    if (size.Width > maxWidth)
                    {
                        if (splitedStr == null)
                        {
                            result.Add(str);
                            idx += i;
                            splitedStr = null;
                        }
                        else
                        {
                            result.Add(splitedStr);
                            splitedStr = null;
                            idx = idx + i - 1;
                        }
                        break;
                    }
                    else if (size.Width == maxWidth)
                    {
                        result.Add(str);
                        idx += i;
                        splitedStr = null;
                        break;
                    }
                    else
                    {
                        splitedStr = str;
                        if ((idx + i) == input.Length)
                        {
                            result.Add(str);
                            idx += i;
                            splitedStr = null;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        public override void Draw(PageSettings page, PaperSize size, Graphics graphics)
        {

            // A text line without a style has no box to be drawn in.
            if (Util.isBlank(content) || style == null)
            {
                return;
            }

            // Font size goes through the same Util.p2p mapping as the horizontal values, and the
            // font is built in GraphicsUnit.Pixel to match the Pixel page unit set by SetGraphics.
            float fontSize = Util.p2p(style.fontSize, Util.SRC_DPI, graphics.DpiX);
            float pX = Util.p2p(style.x, Util.SRC_DPI, graphics.DpiX);
            float pY = Util.p2p(style.y, Util.SRC_DPI, graphics.DpiY);
            float pLineWidth = Util.p2p(style.width, Util.SRC_DPI, graphics.DpiX);
            float pLineHeight = Util.p2p(style.height, Util.SRC_DPI, graphics.DpiY);
            // A null or empty fontName falls back to the generic sans-serif family; a non-empty
            // name is trimmed first.
            Font font = !string.IsNullOrEmpty(style.fontName) ? new Font(style.fontName.Trim(), fontSize, FontStyle.Regular, GraphicsUnit.Pixel) : new Font(FontFamily.GenericSansSerif, fontSize, FontStyle.Regular, GraphicsUnit.Pixel);
            SizeF sf = graphics.MeasureString(content, font);
            LOG.InfoFormat("文本宽度和高度 [{0}] [{1}]", sf.Width, sf.Height);

            SolidBrush brush = new SolidBrush(Color.Black);
            graphics.ResetClip();
            // Clipping to the style box cuts off any wrapped text that runs below pLineHeight or
            // beyond pLineWidth.
            graphics.Clip = new Region(new RectangleF(pX, pY, pLineWidth, pLineHeight));
            // 自动折行
            StringFormat drawFormat = new StringFormat();
            // textAlign 0, 1 or any negative value aligns to the near edge, 2 centers, and any
            // other value, such as 3, aligns to the far edge of the box.
            drawFormat.Alignment = style.textAlign <= 1 ? StringAlignment.Near : style.textAlign == 2 ? StringAlignment.Center : StringAlignment.Far;
            // LineLimit lays out only whole lines, so a last line that fits only partly is left
            // out instead of being cut through.
            drawFormat.FormatFlags = StringFormatFlags.LineLimit;
            drawFormat.LineAlignment = StringAlignment.Near;
            drawFormat.Trimming = StringTrimming.None;

            // Measuring with pLineWidth as the wrap width gives the height of the wrapped text,
            // which becomes the drawing rectangle's height; for example three wrapped lines of 20
            // px give about 60 px, while the clip still limits what shows to pLineHeight.
            SizeF ws = graphics.MeasureString(content, font, (int)pLineWidth, drawFormat);
            graphics.DrawString(content, font, brush, new RectangleF(pX, pY, pLineWidth, ws.Height), drawFormat);
            font.Dispose();
            brush.Dispose();
        }
    }

    public class FixImageLine : FixTemplateLine
    {
        public string url;
        public FixStyle style;

        public override void Draw(PageSettings page, PaperSize size, Graphics graphics)
        {
            if (Util.isBlank(url))
            {
                return;
            }
            float pX = Util.p2p(style.x, Util.SRC_DPI, graphics.DpiX);
            float pY = Util.p2p(style.y, Util.SRC_DPI, graphics.DpiY);
            float pLineWidth = Util.p2p(style.width, Util.SRC_DPI, graphics.DpiX);
            float pLineHeight = Util.p2p(style.height, Util.SRC_DPI, graphics.DpiY);
            Image image = null;
            if (url.StartsWith(Constant.PROTOCOL_PREFIX_DATA))
            {
                LOG.InfoFormat("Load image data: [{0}]", Constant.PROTOCOL_PREFIX_DATA);
                image = Image.FromStream(new MemoryStream(Util.Str2byte(url)));
            }
            if (url.StartsWith(Constant.PROTOCOL_PREFIX_HTTPS) || url.StartsWith(Constant.PROTOCOL_PREFIX_HTTP))
            {
                LOG.InfoFormat("Load image data: [{0} {1}]", Constant.PROTOCOL_PREFIX_HTTP, Constant.PROTOCOL_PREFIX_HTTPS);
                image = Image.FromStream(new MemoryStream(Util.httpGetByteArray(url, null)));
            }

            if (image == null)
            {
                LOG.WarnFormat("图片加载失败: {0}", Util.prefix(url));
                return;
            }

            graphics.ResetClip();
            LOG.InfoFormat("文本 [{0}] [{1}] [{2}] [{3}]", pX, pY, pLineWidth, pLineHeight);
            RectangleF rect = new RectangleF(pX, pY, pLineWidth, pLineHeight);
            graphics.Clip = new Region(rect);
            // The whole source image is mapped into the destination box, so it is scaled to
            // pLineWidth by pLineHeight without keeping its aspect ratio.
            RectangleF srcRect = new RectangleF(0, 0, image.Width, image.Height);
            graphics.DrawImage(image, rect, srcRect, GraphicsUnit.Pixel);
            image.Dispose();
        }
    }

    public class FixBarcodeLine : FixTemplateLine
    {
        public string text;
        public string type; // 1：1D条形码 2：2D条形码
        public string subType;
        public FixStyle style;

        public override void Draw(PageSettings page, PaperSize size, Graphics graphics)
        {
            if (Util.isBlank(text))
            {
                return;
            }
            float pX = Util.p2p(style.x, Util.SRC_DPI, graphics.DpiX);
            float pY = Util.p2p(style.y, Util.SRC_DPI, graphics.DpiY);
            float pLineWidth = Util.p2p(style.width, Util.SRC_DPI, graphics.DpiX);
            float pLineHeight = Util.p2p(style.height, Util.SRC_DPI, graphics.DpiY);

            Image image = null;
            // type is compared as a string: 1 builds a one-dimensional code with a 12 px bold
            // sans-serif font passed to BarcodeUtil, 2 uses the overload without a font, and any
            // other value is logged and skipped.
            if ("1".Equals(type))
            {
                Font font = new Font(FontFamily.GenericSansSerif, 12, FontStyle.Bold, GraphicsUnit.Pixel);
                // The box size is cast to int, which truncates fractions; for example 199.9 px
                // becomes 199.
                image = BarcodeUtil.CreateBarcode(text, font, (int)pLineWidth, (int)pLineHeight);
                font.Dispose();
            }
            else if ("2".Equals(type))
            {
                image = BarcodeUtil.CreateBarcode(text, (int)pLineWidth, (int)pLineHeight);
            }
            else
            {
                LOG.InfoFormat("不支持的区域类型: {0}", type);
                return;
            }
            LOG.InfoFormat("image size: {0} {1} area size: {2} {3} point: {4} {5}", image.Width, image.Height, pLineWidth, pLineHeight, pX, pY);
            graphics.ResetClip();
            RectangleF rect = new RectangleF(pX, pY, pLineWidth, pLineHeight);
            graphics.Clip = new Region(rect);
            RectangleF srcRect = new RectangleF(0, 0, image.Width, image.Height);
            graphics.DrawImage(image, rect, srcRect, GraphicsUnit.Pixel);
            image.Dispose();
        }
    }

    public class FixSeparatorLine : FixTemplateLine
    {
        public FixStyle style;

        public override void Draw(PageSettings page, PaperSize size, Graphics graphics)
        {
            float pX = Util.p2p(style.x, Util.SRC_DPI, graphics.DpiX);
            float pY = Util.p2p(style.y, Util.SRC_DPI, graphics.DpiY);
            float pLineWidth = Util.p2p(style.width, Util.SRC_DPI, graphics.DpiX);
            float pLineHeight = Util.p2p(style.height, Util.SRC_DPI, graphics.DpiY);

            SolidBrush brush = new SolidBrush(Color.Black);
            LOG.InfoFormat("线 [{0}] [{1}] [{2}] [{3}]", pX, pY, pLineWidth, pLineHeight);
            graphics.ResetClip();
            // The bar is the style box filled solid black, so height sets its thickness. No clip
            // is set here, so the Graphics stays unclipped for the next line.
            graphics.FillRectangle(brush, pX, pY, pLineWidth, pLineHeight);
            brush.Dispose();
        }
    }

    /// <summary>
    /// Box of a line in template units, converted to device pixels only inside each Draw; x and y
    /// give the top-left corner.
    /// </summary>
    public class FixStyle
    {
        public int width;
        public int height;
        public int x;
        public int y;
    }

    /// <summary>
    /// Adds the text settings FixTextLine reads: textAlign selects the StringFormat alignment,
    /// fontSize is mapped like the horizontal values, and an empty fontName selects the generic
    /// sans-serif font.
    /// </summary>
    public class FixLineStyle : FixStyle
    {
        public int textAlign;
        public int wordBreak;
        public int fontSize;
        public string fontName;
    }
}
