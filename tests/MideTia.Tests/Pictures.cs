using System;
using System.Collections.Generic;
using System.IO;

namespace MideTia.Tests
{
    /// <summary>Test pictures: black where dark(x, y) holds, white elsewhere.</summary>
    internal static class Pictures
    {
        public static string Bmp(int width, int height, Func<int, int, bool> dark)
        {
            int stride = (width * 3 + 3) / 4 * 4;
            byte[] file = new byte[54 + stride * height];
            file[0] = (byte)'B';
            file[1] = (byte)'M';
            BitConverter.GetBytes(file.Length).CopyTo(file, 2);
            BitConverter.GetBytes(54).CopyTo(file, 10);
            BitConverter.GetBytes(40).CopyTo(file, 14);
            BitConverter.GetBytes(width).CopyTo(file, 18);
            BitConverter.GetBytes(height).CopyTo(file, 22);
            BitConverter.GetBytes((short)1).CopyTo(file, 26);
            BitConverter.GetBytes((short)24).CopyTo(file, 28);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    byte level = dark(x, y) ? (byte)0 : (byte)255;
                    int at = 54 + (height - 1 - y) * stride + x * 3;
                    file[at] = file[at + 1] = file[at + 2] = level;
                }
            }
            return Save(file, ".bmp");
        }

        public static string Save(byte[] file, string extension)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            File.WriteAllBytes(path, file);
            return path;
        }
    }
}
