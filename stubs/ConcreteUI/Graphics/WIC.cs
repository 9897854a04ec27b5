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
}
