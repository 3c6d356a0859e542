using System;
using System.Drawing;
using System.IO;

namespace GALNONIX.TMPropagator.Properties
{
    /// <summary>
    /// Icons of the TMPropagator pages. All are blank placeholders (16x16, fully transparent),
    /// built once in code.
    /// </summary>
    internal static class Resources
    {
        private static Icon mObeh;
        private static Icon mTcHist;
        private static Icon mAlphanumericIcon;

        internal static Icon obeh
        {
            get { return mObeh ?? (mObeh = CreateBlankIcon()); }
        }

        internal static Icon tchist
        {
            get { return mTcHist ?? (mTcHist = CreateBlankIcon()); }
        }

        internal static Icon alphanumericIcon
        {
            get { return mAlphanumericIcon ?? (mAlphanumericIcon = CreateBlankIcon()); }
        }

        /// <summary>
        /// Writes a one-image .ico file (16x16, 32 bpp, all pixels transparent) and loads it.
        /// </summary>
        private static Icon CreateBlankIcon()
        {
            const int size = 16;
            const int headerSize = 40;
            const int pixelBytes = size * size * 4;
            const int maskBytes = size * 4; // 1 bit per pixel, rows padded to 4 bytes
            const int imageSize = headerSize + pixelBytes + maskBytes;

            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);

            // ICONDIR
            bw.Write((short)0);
            bw.Write((short)1);
            bw.Write((short)1);
            // ICONDIRENTRY
            bw.Write((byte)size);
            bw.Write((byte)size);
            bw.Write((byte)0);
            bw.Write((byte)0);
            bw.Write((short)1);
            bw.Write((short)32);
            bw.Write(imageSize);
            bw.Write(6 + 16);
            // BITMAPINFOHEADER; the height counts the colour image and the mask
            bw.Write(headerSize);
            bw.Write(size);
            bw.Write(size * 2);
            bw.Write((short)1);
            bw.Write((short)32);
            bw.Write(0);
            bw.Write(pixelBytes + maskBytes);
            bw.Write(0);
            bw.Write(0);
            bw.Write(0);
            bw.Write(0);
            // colour image: all zero (alpha 0)
            bw.Write(new byte[pixelBytes]);
            // AND mask: all set (transparent)
            for (int i = 0; i < maskBytes; i++)
                bw.Write((byte)0xFF);
            bw.Flush();

            ms.Position = 0;
            return new Icon(ms);
        }
    }
}
