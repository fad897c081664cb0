/*
 * Turns a raw signature buffer into points. It accepts only a point array whose first four bytes
 * are 0xFF and whose length is above four and a multiple of four. Every other input, including
 * null, yields an empty array.
 */
using System.Drawing;

namespace RENBEREN.Device.Util
{
    internal class SignaturePointTranslator
    {
        internal static Point[] Translate(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return new Point[0];
            }

            if ( data.Length > 4 && data.Length % 4 == 0 && 
                data[0] == 0xFF && 
                data[1] == 0xFF && 
                data[2] == 0xFF && 
                data[3] == 0xFF )
            {
                //Point array is OPOS Format
                return TranslateOposPointArray(data);
            }
            return new Point[0];
        }


        private static Point[] TranslateOposPointArray(byte[] data)
        {
            // Each point takes four bytes, X then Y, each low byte first: bytes 0x34 0x12 give X
            // 4660, and 0xFF 0xFF gives -1. The first point is always (-1, -1) because Translate
            // required four 0xFF bytes.
            int length = data.Length / 4;
            Point[] points = new Point[length];

            for (int i = 0, j = 0; i < length; i++)
            {
                ushort x_low = data[j++];
                ushort x_high = data[j++];
                if (x_low == 0xFF && x_high == 0xFF)
                {
                    points[i].X = -1; // This allows us to maintain int type
                }
                else
                {
                    points[i].X = (x_high << 8) + x_low;
                }

                ushort y_low = data[j++];
                ushort y_high = data[j++];

                if (y_low == 0xFF && y_high == 0xFF)
                {
                    points[i].Y = -1; // This allows us to maintain int type
                }
                else
                {
                    points[i].Y = (y_high << 8) + y_low;
                }
            }

            return points;

        }

    }
}
