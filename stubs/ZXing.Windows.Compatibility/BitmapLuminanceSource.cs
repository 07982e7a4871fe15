// Stand-in for BitmapLuminanceSource of ZXing.Windows.Compatibility (not served here), written over ZXing.Net
// and System.Drawing from its caller (src/Routes/Functional/BarcodeRouteClient.cs): gives a BarcodeReader the
// gray levels of a System.Drawing Bitmap.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ZXing.Windows.Compatibility
{
    public class BitmapLuminanceSource : BaseLuminanceSource
    {
        /// <summary>
        /// Reads every pixel as 32-bit ARGB and keeps its luminance; transparent pixels count as white.
        /// </summary>
        public BitmapLuminanceSource(Bitmap bitmap)
            : base(bitmap.Width, bitmap.Height)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var row = new byte[width * 4];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < width; x++)
                    {
                        int b = row[x * 4], g = row[x * 4 + 1], r = row[x * 4 + 2], a = row[x * 4 + 3];
                        int luminance = (r * RChannelWeight + g * GChannelWeight + b * BChannelWeight) >> ChannelWeight;
                        luminances[y * width + x] = (byte)((luminance * a + 255 * (255 - a)) / 255);
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        private BitmapLuminanceSource(byte[] luminanceArray, int width, int height)
            : base(luminanceArray, width, height)
        {
        }

        protected override LuminanceSource CreateLuminanceSource(byte[] newLuminances, int width, int height)
        {
            return new BitmapLuminanceSource(newLuminances, width, height);
        }
    }
}
