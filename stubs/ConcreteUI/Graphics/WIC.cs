// Stand-in for ConcreteUI's Windows Imaging Component layer: pictures decoded by System.Drawing.
using System;
using System.Drawing;
using System.IO;

namespace ConcreteUI.Graphics.Native.WIC
{
    public enum WICDecodeOptions
    {
        CacheMetadataOnDemand,
        CacheMetadataOnLoad,
    }

    /// <summary>A decoded picture.</summary>
    public class WICBitmapSource : IDisposable
    {
        internal WICBitmapSource(Image image) => Image = image;

        public Image Image { get; }

        public void Dispose() => Image.Dispose();
    }

    public sealed class WICBitmapDecoder : IDisposable
    {
        private readonly Image _image;

        internal WICBitmapDecoder(Image image) => _image = image;

        /// <summary>The frame of the picture (these pictures have one).</summary>
        public WICBitmapSource GetFrame(int index) => new WICBitmapSource(new Bitmap(_image));

        public WICBitmapSource this[int index] => GetFrame(index);

        public void Dispose() => _image.Dispose();
    }

    public sealed class WICImagingFactory
    {
        public static WICImagingFactory Create(bool throwWhenFailed) => new WICImagingFactory();

        /// <summary>Decodes a PNG, JPEG, GIF or BMP picture from <paramref name="stream"/>.</summary>
        public WICBitmapDecoder CreateDecoderFromStream(Stream stream, WICDecodeOptions options)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            return new WICBitmapDecoder(Image.FromStream(copy));
        }
    }

    public static class WICPixelFormatGuids
    {
        public static readonly Guid WICPixelFormat32bppPBGRA = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc910");
    }

    public static class WIC
    {
        /// <summary>The picture as 32-bit premultiplied BGRA (System.Drawing's 32bppPArgb).</summary>
        public static WICBitmapSource? WICConvertBitmapSource(WICBitmapSource source, in Guid pixelFormat)
        {
            if (pixelFormat != WICPixelFormatGuids.WICPixelFormat32bppPBGRA)
                return null;
            var converted = new Bitmap(source.Image.Width, source.Image.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var graphics = System.Drawing.Graphics.FromImage(converted))
                graphics.DrawImage(source.Image, 0, 0, source.Image.Width, source.Image.Height);
            return new WICBitmapSource(converted);
        }
    }

    public static class StreamExtensions
    {
        /// <summary>The stream as the imaging factory reads it; here it is read as it is.</summary>
        public static Stream ToWin32Stream(this Stream stream) => stream;
    }
}
