// Stand-in for BitmapRenderer of ZXing.Windows.Compatibility (not served here), written over ZXing.Net and
// System.Drawing from its caller (src/Routes/Functional/BarcodeRouteClient.cs, through BarcodeWriter<Bitmap>):
// draws an encoded BitMatrix as a black-on-white Bitmap.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing.Windows.Compatibility
{
    public class BitmapRenderer : IBarcodeRenderer<Bitmap>
    {
        public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content)
        {
            return Render(matrix, format, content, null);
        }

        /// <summary>
        /// One pixel per matrix cell, set cells black. Unless options ask for a pure barcode, the content
        /// is written centred in a band under the bars of a one-dimensional format.
        /// </summary>
        public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions? options)
        {
            int width = matrix.Width;
            int height = matrix.Height;
            bool showText = (options == null || !options.PureBarcode) && !string.IsNullOrEmpty(content) && IsOneDimensional(format);

            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                var row = new int[width];
                int black = Color.Black.ToArgb();
                int white = Color.White.ToArgb();
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        row[x] = matrix[x, y] ? black : white;
                    }
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, width);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            if (showText)
            {
                using var graphics = Graphics.FromImage(bitmap);
                using var font = new Font(FontFamily.GenericSansSerif, 10f, GraphicsUnit.Pixel);
                int band = Math.Min(height, font.Height + 2);
                graphics.FillRectangle(Brushes.White, 0, height - band, width, band);
                using var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                graphics.DrawString(content, font, Brushes.Black, new RectangleF(0, height - band, width, band), centred);
            }

            return bitmap;
        }

        private static bool IsOneDimensional(BarcodeFormat format)
        {
            return format != BarcodeFormat.QR_CODE && format != BarcodeFormat.DATA_MATRIX && format != BarcodeFormat.AZTEC
                && format != BarcodeFormat.PDF_417 && format != BarcodeFormat.MAXICODE;
        }
    }
}
