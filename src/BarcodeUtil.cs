using System.Drawing;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.Rendering;

namespace Com.Ralnolor.Common
{
    /// <summary>
    /// Renders barcodes with ZXing.Net at the given size in pixels.
    /// </summary>
    public sealed class BarcodeUtil
    {
        /// <summary>
        /// A Code 128 barcode with the text as its caption, drawn in the given font.
        /// </summary>
        public static Image CreateBarcode(string text, Font font, int width, int height)
        {
            BarcodeWriter writer = new BarcodeWriter();
            writer.Format = BarcodeFormat.CODE_128;
            writer.Options = new EncodingOptions { Width = width, Height = height, Margin = 0 };
            writer.Renderer = new BitmapRenderer { TextFont = font };
            return writer.Write(text);
        }

        /// <summary>
        /// A QR code of the text.
        /// </summary>
        public static Image CreateBarcode(string text, int width, int height)
        {
            BarcodeWriter writer = new BarcodeWriter();
            writer.Format = BarcodeFormat.QR_CODE;
            writer.Options = new QrCodeEncodingOptions { Width = width, Height = height, Margin = 0, CharacterSet = "UTF-8" };
            return writer.Write(text);
        }
    }
}
