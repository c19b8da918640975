using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Fixer.Core
{
    public static class JpegRegions
    {
        /// <summary>
        /// Writes 8-bit BGRA rows (width * 4 bytes each, alpha kept) as a PNG.
        /// </summary>
        public static void SaveBgra(byte[] bgra, int width, int height, string path)
        {
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try { for (int y = 0; y < height; y++) Marshal.Copy(bgra, y * width * 4, data.Scan0 + y * data.Stride, width * 4); }
                finally { bitmap.UnlockBits(data); }
                bitmap.Save(path, ImageFormat.Png);
            }
        }
    }
}
