/*
 * Checks that the decoder recovers a file hidden in a 24-bit bitmap under several red, green and
 * blue bit splits, and that it rejects splits that do not add up to eight. Each test builds a
 * payload and writes a cover bitmap with SaveBitmapHiding, which spreads each payload byte across
 * one pixel's low bits through LowBits. It then calls Decoder.DecodeSecretDataFrom24Bitmap and
 * inspects the result.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MySteganography.Tests
{
    /// <summary>
    /// Tests of decoding a file hidden in a 24bit bitmap.
    /// </summary>
    public class DecoderTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test works in its own random folder
        /// under the temp path.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public DecoderTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "target"));
        }

        public void Dispose()
        {
            // The recursive delete removes the cover bitmap and the decoded files along with the
            // folder.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// In each row the three counts sum to eight, one byte per pixel. The last row expects a
        /// name with a parent-folder prefix to still end up as a.txt inside target.
        /// </summary>
        [Theory]
        [InlineData(3, 3, 2, "a.txt")]
        [InlineData(1, 2, 5, "a.txt")]
        [InlineData(0, 0, 8, "a.txt")]
        [InlineData(3, 3, 2, "../a.txt")]
        public void DecodesTheHiddenFileIntoTheTargetFolder(int numberOfRed, int numberOfGreen, int numberOfBlue, string hiddenName)
        {
            byte[] name = Encoding.ASCII.GetBytes(hiddenName);
            byte[] secretFile = { 0, 1, 127, 128, 200, 255 };
            // The payload holds the name length as a four-byte int in machine byte order, then the
            // name bytes, the secret length the same way, then the secret. For a.txt that is
            // 4+5+4+6 = 19 bytes.
            byte[] hidden = BitConverter.GetBytes(name.Length).Concat(name)
                .Concat(BitConverter.GetBytes(secretFile.Length)).Concat(secretFile).ToArray();
            string bitmapLocation = SaveBitmapHiding(hidden, numberOfRed, numberOfGreen, numberOfBlue);

            Decoder.DecodeSecretDataFrom24Bitmap(bitmapLocation, Path.Combine(folder, "target"), numberOfRed, numberOfGreen, numberOfBlue);

            Assert.Equal(secretFile, File.ReadAllBytes(Path.Combine(folder, "target", "a.txt")));
        }

        [Fact]
        public void BitCountsThatDoNotAddUpToEightThrow()
        {
            // An empty payload still gives a 5 by 1 bitmap. Decoding with 3+3+3 = 9 bits must
            // throw.
            string bitmapLocation = SaveBitmapHiding(new byte[0], 3, 3, 2);

            Exception e = Assert.Throws<Exception>(() => Decoder.DecodeSecretDataFrom24Bitmap(bitmapLocation, Path.Combine(folder, "target"), 3, 3, 3));

            Assert.Equal("Wrong mask values", e.Message);
        }

        /// <summary>
        /// Saves a 24bit bitmap hiding one byte a pixel, row by row, in the low bits of pixels whose other bits are set.
        /// </summary>
        private string SaveBitmapHiding(byte[] hidden, int numberOfRed, int numberOfGreen, int numberOfBlue)
        {
            string location = Path.Combine(folder, "cover.bmp");
            // Five pixels per row and hidden.Length / 5 + 1 rows always leave room. For example,
            // 19 bytes give 4 rows and 20 pixels, and the spare pixel carries 0.
            using (Bitmap bitmap = new Bitmap(5, hidden.Length / 5 + 1, PixelFormat.Format24bppRgb))
            {
                for (int i = 0; i < bitmap.Width * bitmap.Height; i++)
                {
                    int b = i < hidden.Length ? hidden[i] : 0;
                    // With 3,3,2, red holds bits 7 to 5 of the byte, green holds bits 4 to 2 and
                    // blue holds bits 1 to 0.
                    bitmap.SetPixel(i % 5, i / 5, Color.FromArgb(
                        LowBits(b >> (numberOfGreen + numberOfBlue), numberOfRed),
                        LowBits(b >> numberOfBlue, numberOfGreen),
                        LowBits(b, numberOfBlue)));
                }
                bitmap.Save(location, ImageFormat.Bmp);
            }
            return location;
        }

        /// <summary>
        /// Puts the given number of low bits of a value under high bits that are all set.
        /// </summary>
        private static int LowBits(int value, int numberOfBits)
        {
            // For 2 bits the mask is 3, so a value of 6 gives 252 | 2 = 254. With 0 bits the
            // result is 255, and with 8 bits it is the value itself.
            int mask = (1 << numberOfBits) - 1;
            return (255 & ~mask) | (value & mask);
        }
    }
}
