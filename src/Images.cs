/*
 * Supplies placeholder image bytes drawn once with SkiaSharp and encoded as PNG when the nested
 * class is first used. Utils.ImageSourceFromUrl falls back to them when a download throws.
 */
using SkiaSharp;

namespace EvsaLio
{
    public static class Images
    {
        public static class MissingImage
        {
            /// <summary>
            /// A plain grey placeholder with a darker cross, made once.
            /// </summary>
            public static readonly byte[] Bytes = Create();

            static byte[] Create()
            {
                // 64 by 64 pixels, with the two cross lines running corner to corner inside a
                // 16-pixel margin, from 16 to 48 on each axis.
                using (var bitmap = new SKBitmap(64, 64))
                using (var canvas = new SKCanvas(bitmap))
                using (var paint = new SKPaint { Color = SKColors.DimGray, StrokeWidth = 4, IsAntialias = true })
                {
                    canvas.Clear(SKColors.LightGray);
                    canvas.DrawLine(16, 16, 48, 48, paint);
                    canvas.DrawLine(48, 16, 16, 48, paint);
                    using (var image = SKImage.FromBitmap(bitmap))
                    using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                        return data.ToArray();
                }
            }
        }
    }
}
