/*
 * Builds small test pictures in BMP, JPEG and GIF form from a dark(x, y) predicate and writes each
 * to a new temp file, returning its path for PrintImage. Bmp and Gif write the file bytes by hand.
 * Jpeg draws the pixels into a SkiaSharp bitmap and encodes it, so its lossy compression can leave
 * pixels near an edge that are neither pure black nor pure white.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SkiaSharp;

namespace MideTia.Tests
{
    /// <summary>Test pictures: black where dark(x, y) holds, white elsewhere.</summary>
    internal static class Pictures
    {
        public static string Bmp(int width, int height, Func<int, int, bool> dark)
        {
            // Each row of 3-byte pixels is padded to a multiple of 4: width 40 gives 120 bytes,
            // and width 5 gives 15, rounded up to 16.
            int stride = (width * 3 + 3) / 4 * 4;
            // The 54 bytes are the 14-byte file header plus the 40-byte info header filled in
            // below.
            byte[] file = new byte[54 + stride * height];
            file[0] = (byte)'B';
            file[1] = (byte)'M';
            BitConverter.GetBytes(file.Length).CopyTo(file, 2);
            BitConverter.GetBytes(54).CopyTo(file, 10);
            BitConverter.GetBytes(40).CopyTo(file, 14);
            BitConverter.GetBytes(width).CopyTo(file, 18);
            BitConverter.GetBytes(height).CopyTo(file, 22);
            // One plane at 24 bits a pixel; compression and the other fields stay zero, which
            // means uncompressed.
            BitConverter.GetBytes((short)1).CopyTo(file, 26);
            BitConverter.GetBytes((short)24).CopyTo(file, 28);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    byte level = dark(x, y) ? (byte)0 : (byte)255;
                    // BMP stores rows bottom-up when the height is positive, so picture row y goes
                    // to file row height - 1 - y.
                    int at = 54 + (height - 1 - y) * stride + x * 3;
                    file[at] = file[at + 1] = file[at + 2] = level;
                }
            }
            return Save(file, ".bmp");
        }

        public static string Jpeg(int width, int height, Func<int, int, bool> dark)
        {
            using (SKBitmap bitmap = new SKBitmap(width, height))
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        bitmap.SetPixel(x, y, dark(x, y) ? SKColors.Black : SKColors.White);
                    }
                }
                using (SKImage image = SKImage.FromBitmap(bitmap))
                using (SKData data = image.Encode(SKEncodedImageFormat.Jpeg, 90))
                {
                    return Save(data.ToArray(), ".jpg");
                }
            }
        }

        // A GIF with colours 0 black and 1 white. Its LZW data is 3-bit codes with a clear code
        // before every two pixels, so the code table never grows past 3 bits.
        public static string Gif(int width, int height, Func<int, int, bool> dark)
        {
            List<byte> file = new List<byte>(Encoding.ASCII.GetBytes("GIF89a"));
            file.AddRange(BitConverter.GetBytes((short)width));
            file.AddRange(BitConverter.GetBytes((short)height));
            file.AddRange(new byte[] { 0x81, 0, 0, 0, 0, 0, 255, 255, 255, 0, 0, 0, 0, 0, 0, 0x2C, 0, 0, 0, 0 });
            file.AddRange(BitConverter.GetBytes((short)width));
            file.AddRange(BitConverter.GetBytes((short)height));
            // No local colour table, then an LZW minimum code size of 2, which makes 4 the clear
            // code and 5 the end code and starts the codes at 3 bits.
            file.AddRange(new byte[] { 0, 2 });
            List<byte> data = new List<byte>();
            int bit = 0;
            // Packs one 3-bit code least-significant bit first, adding a zero byte whenever the
            // bit count reaches a byte boundary.
            void Code(int code)
            {
                for (int k = 0; k < 3; k++, bit++)
                {
                    if (bit % 8 == 0)
                    {
                        data.Add(0);
                    }
                    data[bit / 8] |= (byte)((code >> k & 1) << bit % 8);
                }
            }
            for (int n = 0; n < width * height; n++)
            {
                // When width * height is odd, the last clear code is followed by a single pixel.
                if (n % 2 == 0)
                {
                    Code(4);
                }
                // Pixel n is at column n % width and row n / width: with width 600, n = 601 is (1,
                // 1).
                Code(dark(n % width, n / width) ? 0 : 1);
            }
            // End-of-information code 5 closes the stream.
            Code(5);
            // The data goes out in sub-blocks of at most 255 bytes, each led by its length: 600
            // bytes become 255, 255 and 90.
            for (int i = 0; i < data.Count; i += 255)
            {
                file.Add((byte)Math.Min(255, data.Count - i));
                file.AddRange(data.GetRange(i, Math.Min(255, data.Count - i)));
            }
            // A zero-length block ends the image data, and 0x3B ends the file.
            file.AddRange(new byte[] { 0, 0x3B });
            return Save(file.ToArray(), ".gif");
        }

        public static string Save(byte[] file, string extension)
        {
            // The GUID name keeps each picture in its own file, so pictures from different tests
            // never overwrite one another.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            File.WriteAllBytes(path, file);
            return path;
        }
    }
}
