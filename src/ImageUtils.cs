using SkiaSharp;

namespace EvsaLio
{
    public static class ImageUtils
    {
        /// <summary>
        /// Draws the pixels the way the JPEG's EXIF orientation says they are seen and re-encodes them,
        /// so the result needs no orientation tag. Bytes that are no image come back unchanged.
        /// </summary>
        public static byte[] FixRotation(byte[] bytes)
        {
            using (var codec = SKCodec.Create(new SKMemoryStream(bytes)))
            {
                if (codec == null)
                    return bytes;

                var origin = codec.EncodedOrigin;
                using (var source = SKBitmap.Decode(codec))
                {
                    if (origin == SKEncodedOrigin.TopLeft)
                        return Encode(source);

                    float w = source.Width, h = source.Height;
                    var swap = origin >= SKEncodedOrigin.LeftTop;
                    using (var target = new SKBitmap(swap ? source.Height : source.Width, swap ? source.Width : source.Height))
                    using (var canvas = new SKCanvas(target))
                    {
                        canvas.SetMatrix(OriginMatrix(origin, w, h));
                        canvas.DrawBitmap(source, 0, 0);
                        return Encode(target);
                    }
                }
            }
        }

        // Maps a stored pixel (x, y) of a w x h image to where it is seen.
        static SKMatrix OriginMatrix(SKEncodedOrigin origin, float w, float h)
        {
            switch (origin)
            {
                case SKEncodedOrigin.TopRight: return new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1);
                case SKEncodedOrigin.BottomRight: return new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1);
                case SKEncodedOrigin.BottomLeft: return new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1);
                case SKEncodedOrigin.LeftTop: return new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1);
                case SKEncodedOrigin.RightTop: return new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1);
                case SKEncodedOrigin.RightBottom: return new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1);
                case SKEncodedOrigin.LeftBottom: return new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1);
                default: return SKMatrix.Identity;
            }
        }

        /// <summary>
        /// Fits the image into width x height keeping its aspect ratio, centred on a black letterbox, as
        /// a JPEG; null when the bytes are no image.
        /// </summary>
        public static byte[] ScaleWithLetterBox(byte[] bytes, int width, int height)
        {
            using (var codec = SKCodec.Create(new SKMemoryStream(bytes)))
            using (var source = codec == null ? null : SKBitmap.Decode(codec))
            {
                if (source == null)
                    return null;

                var scale = System.Math.Min((float)width / source.Width, (float)height / source.Height);
                var scaledWidth = source.Width * scale;
                var scaledHeight = source.Height * scale;
                var left = (width - scaledWidth) / 2;
                var top = (height - scaledHeight) / 2;

                using (var target = new SKBitmap(width, height))
                using (var canvas = new SKCanvas(target))
                using (var paint = new SKPaint { FilterQuality = SKFilterQuality.High })
                {
                    canvas.Clear(SKColors.Black);
                    canvas.DrawBitmap(source, new SKRect(left, top, left + scaledWidth, top + scaledHeight), paint);
                    return Encode(target);
                }
            }
        }

        static byte[] Encode(SKBitmap bitmap)
        {
            using (var image = SKImage.FromBitmap(bitmap))
            using (var data = image.Encode(SKEncodedImageFormat.Jpeg, 90))
                return data.ToArray();
        }
    }
}
