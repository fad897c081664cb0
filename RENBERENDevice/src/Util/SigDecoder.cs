using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace RENBEREN.Device.Util
{
    /// <summary>
    /// Keeps the last loaded signature and draws it to an image file, one line per pen stroke.
    /// </summary>
    public static class SigDecoder
    {
        private static Point[] points = new Point[0];

        /// <summary>
        /// Decodes the first len bytes of 3-byte ASCII signature data.
        /// </summary>
        public static void Load(byte[] data, int len)
        {
            byte[] sig = new byte[len];
            Buffer.BlockCopy(data, 0, sig, 0, len);
            points = SignatureDecoder.Decode3ByteAscii(sig);
        }

        /// <summary>
        /// (-1,-1) points lift the pen, so no line joins two strokes.
        /// </summary>
        public static void Draw(string path, ImageFormat format)
        {
            int width = 1;
            int height = 1;
            foreach (Point p in points)
            {
                width = Math.Max(width, p.X + 1);
                height = Math.Max(height, p.Y + 1);
            }
            using (Bitmap bitmap = new Bitmap(width, height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                for (int i = 1; i < points.Length; i++)
                {
                    if (points[i - 1].X != -1 && points[i].X != -1)
                        graphics.DrawLine(Pens.Black, points[i - 1], points[i]);
                }
                bitmap.Save(path, format);
            }
        }
    }
}
