// Stand-in for the Windows Runtime image decoder that the SDK calls. Decoding and scaling are
// handed on to SkiaSharp; a decoder only takes pictures of its own format.
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace Windows.Graphics.Imaging
{
    /// <summary>
    /// CreateAsync decodes the whole picture through SkiaSharp and keeps the bitmap. Each
    /// GetPixelDataAsync resizes that bitmap afresh, and a zero ScaledWidth or ScaledHeight keeps
    /// that side's own size.
    /// </summary>
    public enum BitmapPixelFormat
    {
        Bgra8 = 87,
    }

    public enum BitmapAlphaMode
    {
        Straight = 1,
    }

    public enum ExifOrientationMode
    {
        IgnoreExifOrientation = 0,
    }

    public enum ColorManagementMode
    {
        DoNotColorManage = 0,
    }

    public sealed class BitmapTransform
    {
        public uint ScaledWidth { get; set; }
        public uint ScaledHeight { get; set; }
    }

    public sealed class PixelDataProvider
    {
        private readonly byte[] _pixels;

        internal PixelDataProvider(byte[] pixels)
        {
            _pixels = pixels;
        }

        public byte[] DetachPixelData()
        {
            return _pixels;
        }
    }

    public sealed class BitmapDecoder
    {
        public static Guid BmpDecoderId { get; } = new Guid("6b462062-7cbf-400d-9fdb-813dd10f2778");
        public static Guid JpegDecoderId { get; } = new Guid("9456a480-e88b-43ea-9e73-0b2d9b71b1ca");
        public static Guid GifDecoderId { get; } = new Guid("381dda3c-9ce9-4834-a23e-1f98f8fc52be");

        private readonly SKBitmap _bitmap;

        private BitmapDecoder(SKBitmap bitmap)
        {
            _bitmap = bitmap;
        }

        public uint PixelWidth => (uint)_bitmap.Width;
        public uint PixelHeight => (uint)_bitmap.Height;

        public static Task<BitmapDecoder> CreateAsync(Guid decoderId, Stream stream)
        {
            using (SKCodec codec = SKCodec.Create(stream))
            {
                SKEncodedImageFormat format = decoderId == JpegDecoderId ? SKEncodedImageFormat.Jpeg
                    : decoderId == GifDecoderId ? SKEncodedImageFormat.Gif : SKEncodedImageFormat.Bmp;
                if (codec == null || codec.EncodedFormat != format)
                {
                    throw new InvalidDataException("The picture is not a " + format + " image.");
                }
                return Task.FromResult(new BitmapDecoder(SKBitmap.Decode(codec)));
            }
        }

        // The pixels come as Bgra8 with straight alpha, scaled to the transform's size.
        public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode,
            BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
        {
            // The format, alpha, orientation and colour-management arguments are ignored here,
            // unlike the Windows Runtime decoder, which converts the pixels as they ask.
            int width = transform.ScaledWidth == 0 ? _bitmap.Width : (int)transform.ScaledWidth;
            int height = transform.ScaledHeight == 0 ? _bitmap.Height : (int)transform.ScaledHeight;
            SKImageInfo info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            using (SKBitmap scaled = _bitmap.Resize(info, new SKSamplingOptions(SKFilterMode.Linear)))
            {
                return Task.FromResult(new PixelDataProvider(scaled.Bytes));
            }
        }
    }
}
