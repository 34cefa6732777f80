/*
 * Unit tests for static helpers: parsing version strings into comparable values, scaling a JPEG
 * with letterboxing, turning an EXIF-tagged photo upright, and formatting timestamps per locale.
 * The image tests build JPEGs in memory with SkiaSharp, then decode the output to check its size
 * and sample pixels.
 */
using System;
using EvsaLio.Datatier;
using SkiaSharp;
using Xunit;

namespace EvsaLio.Tests
{
    /// <summary>
    /// The version gate's comparison, the photo processing and the history's timestamps.
    /// </summary>
    public class UtilsTests
    {
        [Fact]
        public void ParseVersionOrdersVersionsAndRefusesMalformedOnes()
        {
            // Parts are compared as numbers: 10 beats 9 in the third part, which a plain string
            // comparison would get wrong.
            Assert.True(Utils.ParseVersion("1.0.10") > Utils.ParseVersion("1.0.9"));
            Assert.True(Utils.ParseVersion("2.0.0") > Utils.ParseVersion("1.999.999"));
            Assert.Equal(Utils.ParseVersion("1.2.3"), Utils.ParseVersion("1.2.3"));
            // Strings with two or four parts, letters, a part of 1000, or nothing at all are all
            // rejected, while 999 is accepted above.
            foreach (var malformed in new[] { "1.0", "1.0.0.0", "a.b.c", "1.0.1000", "" })
                Assert.ThrowsAny<Exception>(() => Utils.ParseVersion(malformed));
        }

        /// <summary>
        /// Jpeg draws onto a new bitmap of the given size and encodes it at quality 100, so test
        /// images need no files.
        /// </summary>
        static byte[] Jpeg(int width, int height, Action<SKCanvas> draw)
        {
            using (var bitmap = new SKBitmap(width, height))
            using (var canvas = new SKCanvas(bitmap))
            {
                draw(canvas);
                using (var image = SKImage.FromBitmap(bitmap))
                using (var data = image.Encode(SKEncodedImageFormat.Jpeg, 100))
                    return data.ToArray();
            }
        }

        [Fact]
        public void ScaleWithLetterBoxFitsTheImageAndRefusesNonImages()
        {
            // Fitting 320x160 into 800x800 scales by 2.5 to 800x400, which leaves a band 200
            // pixels high above and below the image.
            var scaled = ImageUtils.ScaleWithLetterBox(Jpeg(320, 160, c => c.Clear(SKColors.White)), 800, 800);

            using (var bitmap = SKBitmap.Decode(scaled))
            {
                Assert.Equal((800, 800), (bitmap.Width, bitmap.Height));
                // (400, 100) lies in the top band and must be dark; (400, 400) lies inside the
                // white image.
                Assert.True(bitmap.GetPixel(400, 100).Red < 30);
                Assert.True(bitmap.GetPixel(400, 400).Red > 220);
            }
            // Bytes that don't decode as an image give null rather than an exception.
            Assert.Null(ImageUtils.ScaleWithLetterBox(new byte[] { 1, 2, 3 }, 800, 800));
        }

        [Fact]
        public void FixRotationTurnsAnOrientation6PhotoUpright()
        {
            var jpeg = Jpeg(40, 20, c =>
            {
                c.Clear(SKColors.Blue);
                c.DrawRect(0, 0, 20, 20, new SKPaint { Color = SKColors.Red });
            });
            // An EXIF segment (APP1) saying orientation 6: the stored left side is seen on top.
            var exif = new byte[] { 0xFF, 0xE1, 0x00, 0x22, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'M', (byte)'M', 0, 0x2A, 0, 0, 0, 8,
                0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, 0, 0, 0, 0 };
            // The segment goes straight after the two-byte start-of-image marker: copy those two
            // bytes, then the segment, then the rest of the encoded file.
            var tagged = new byte[jpeg.Length + exif.Length];
            Array.Copy(jpeg, 0, tagged, 0, 2);
            Array.Copy(exif, 0, tagged, 2, exif.Length);
            Array.Copy(jpeg, 2, tagged, 2 + exif.Length, jpeg.Length - 2);

            using (var bitmap = SKBitmap.Decode(ImageUtils.FixRotation(tagged)))
            {
                // Turning the 40x20 image gives 20x40.
                Assert.Equal((20, 40), (bitmap.Width, bitmap.Height));
                // The red square from the stored left half must end up on top, with blue below.
                Assert.True(bitmap.GetPixel(10, 5).Red > 200);
                Assert.True(bitmap.GetPixel(10, 35).Blue > 200);
            }
        }

        [Fact]
        public void FormatTimestampUsesTheLocalesDateAndTheLocalTime()
        {
            const long timestamp = 1765000000000; // 2025-12-06 05:46:40 UTC, 00:46 Eastern

            // The US and Canadian formats differ only in date order; both use a 12-hour clock in
            // local time, so the expected strings match the zone noted above.
            Assert.Equal("12/6/2025 12:46 AM", Formatters.FormatTimestamp(Locales.LocaleCode.Us, timestamp));
            Assert.Equal("2025/12/6 12:46 AM", Formatters.FormatTimestamp(Locales.LocaleCode.Ca, timestamp));
        }
    }
}
