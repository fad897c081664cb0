/*
 * Decodes a compact printable signature stream into points with pen-up markers, and maps (0xFFFF,
 * 0xFFFF) markers to (-1, -1). Decode3ByteAscii reads absolute, relative and pen-up codes in one
 * pass, tracking the running pen position and the Y range. It then mirrors every Y within that
 * range.
 */
using System;
using System.Drawing;

namespace RENBEREN.Device.Util
{
    public class SignatureDecoder
    {
        public static Point[] Decode3ByteAscii(Byte[] SigData3BA)
        {
            // Sized one longer than the input because each byte produces at most one point, plus
            // the leading (-1, -1) marker written below.
            Point[] pp = new Point[SigData3BA.Length + 1];
            int nMinX = Int32.MaxValue;
            int nMaxX = Int32.MinValue;
            int nMinY = Int32.MaxValue;
            int nMaxY = Int32.MinValue;
            int nX = 0;
            int nY = 0;
            int i;

            int ppi = 0;
            pp[ppi].X = -1;
            pp[ppi].Y = -1;
            ppi++;

            for (i = 0; i < SigData3BA.Length; ++i)
            {
                // Pen-up emits a (-1, -1) marker and resets the running position, so a following
                // relative code starts from (0, 0).
                if (SigData3BA[i] == 0x70)  // 'p'
                {
                    pp[ppi].X = -1;
                    pp[ppi].Y = -1;
                    ppi++;
                    nX = 0;
                    nY = 0;
                }
                else if (SigData3BA[i] >= 0x60 && SigData3BA[i] <= 0x6F)
                {
                    // An absolute point takes four bytes, offset by 0x20 (0x60 for the first), and
                    // gives 11-bit coordinates. Example: 0x61 0x21 0x22 0x2B gives X = 1<<3 |
                    // (11&0x38)>>3 = 9 and Y = (1&3)<<9 | 2<<3 | 11&7 = 531. The input must not
                    // end inside a group, or indexing throws.
                    nX = ((SigData3BA[i] - 0x60) & 0x0c) << 7
                        | (SigData3BA[i + 1] - 0x20) << 3
                        | ((SigData3BA[i + 3] - 0x20) & 0x38) >> 3;
                    nY = ((SigData3BA[i] - 0x60) & 0x03) << 9
                        | (SigData3BA[i + 2] - 0x20) << 3
                        | (SigData3BA[i + 3] - 0x20) & 0x07;
                    // Skips three bytes; the loop's ++i consumes the fourth.
                    i = i + 3;
                    pp[ppi].X = nX;
                    pp[ppi].Y = nY;
                    ppi++;
                    if (nX < nMinX) nMinX = nX;
                    if (nX > nMaxX) nMaxX = nX;
                    if (nY < nMinY) nMinY = nY;
                    if (nY > nMaxY) nMaxY = nY;
                }
                else
                {
                    // A relative move takes three bytes: two 9-bit signed deltas that share the
                    // third byte's low six bits. Shifting left by 7 and then arithmetically right
                    // by 7 sign-extends bit 8, so a raw 0x1FF becomes -1.
                    short x = (short)((SigData3BA[i] - 0x20) << 3
                        | ((SigData3BA[i + 2] - 0x20) & 0x38) >> 3);
                    x = (short)((short)(x << 7) >> 7);//extend the sign out to 16 bits
                    i++;
                    short y = (short)((SigData3BA[i] - 0x20) << 3
                        | (SigData3BA[i + 1] - 0x20) & 0x07);
                    y = (short)((short)(y << 7) >> 7);//extend the sign out to 16 bits
                    i++;
                    // Deltas accumulate onto the running position, which absolute codes and pen-up
                    // markers reset.
                    nX += x;
                    nY += y;
                    pp[ppi].X = nX;
                    pp[ppi].Y = nY;
                    ppi++;
                    if (nX < nMinX) nMinX = nX;
                    if (nX > nMaxX) nMaxX = nX;
                    if (nY < nMinY) nMinY = nY;
                    if (nY > nMaxY) nMaxY = nY;
                }
            }

            {
                Point[] p = new Point[ppi];
                for (i = 0; i < ppi; ++i)
                {
                    // Y is mirrored inside the observed range: with min 100 and max 300, a Y of
                    // 120 becomes 280. Markers stay -1, so stroke breaks survive the flip.
                    p[i].X = pp[i].X;
                    // Check for special case
                    if (pp[i].Y == -1)
                        p[i].Y = pp[i].Y;
                    else
                        p[i].Y = nMinY + (nMaxY - pp[i].Y);
                }

                return p;
            }
        }

        public static Point[] ConvertSigPointsForUPOSCompatibility(Point[] points)
        {
            Point[] newpoints = new Point[points.Length];

            int i = 0;
            foreach (Point p in points)
            {
                // Only the exact pair 0xFFFF, 0xFFFF becomes (-1, -1); the output keeps the
                // input's length and order.
                if (p.X == 0xFFFF && p.Y == 0xFFFF)
                {
                    newpoints[i].X = -1;
                    newpoints[i].Y = -1;
                }
                else
                {
                    newpoints[i].X = p.X;
                    newpoints[i].Y = p.Y;
                }
                i++;
            }
            return newpoints;
        }

    }
}
