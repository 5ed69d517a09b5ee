using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Collections;

using System.Drawing;

namespace MySteganography
{
    /// <summary>
    /// A static class used for decoding the file from a bitmap.
    /// </summary>
    public static class Decoder
    {
        /// <summary>
        /// Decodes a secret file from a 24bit bitmap file, then saves the file into the target location.
        /// </summary>
        /// <param name="targetLocation">The location of the file which will be decoded and saved.</param>
        /// <param name="numberOfRed">The number of bits selected to be used from the Red byte when encoding the file.</param>
        /// <param name="numberOfGreen">The number of bits selected to be used from the Green byte when encoding the file.</param>
        /// <param name="numberOfBlue">The number of bits selected to be used from the Blue byte when encoding the file.</param>
        /// <remarks>numberOfRed+numberOfGreen+numberOfBlue must be equal to 8</remarks>
        public static void DecodeSecretDataFrom24Bitmap(string bitmapWithSecretDataLocation, string targetLocation, int numberOfRed, int numberOfGreen, int numberOfBlue)
        {
            //
            // create bitmap object from the given location
            //

            Bitmap BitmapWithSecretData = new Bitmap(bitmapWithSecretDataLocation);

            //
            // create secret data that will represent decoded file.
            //

            SecretData decodedData = new SecretData();

            //
            // getting all the pixels from the bitmap.
            //

            Queue<Color> pixels = GetPixelsFromBitmap(BitmapWithSecretData);

            //
            // decoding the derived encoded byte from the pixels.
            //

            Queue<byte> encodedBytes = new Queue<byte>();
            // Every pixel becomes a byte, including pixels past the payload, and those leftover
            // bytes stay in the queue unread.
            foreach (Color c in pixels)
            {
                encodedBytes.Enqueue(DeriveEncodedByteFromAPixel(c, numberOfRed, numberOfGreen, numberOfBlue));
            }

            //
            // decoding the name and size of the file from the encoded data.
            //

            DecodeMetaData(encodedBytes, decodedData);

            //
            // we configured the target location for the given file
            //

            decodedData.Location = targetLocation;

            //
            // getting the decoded file.
            //
            GetTheDecodedFile(decodedData, encodedBytes);

            //
            // saves the decoded file on the hard drive.
            //

            SaveTheDecodedFile(decodedData, Path.Combine(targetLocation, Path.GetFileName(decodedData.Name)));
        }

        /// <summary>
        /// Gets the pixels from the given bitmap.
        /// </summary>
        private static Queue<Color> GetPixelsFromBitmap(Bitmap targetBitmap)
        {
            Queue<Color> pixels = new Queue<Color>();
            // Pixels are read row by row from the top, left to right within a row. The payload's
            // byte order depends on this traversal.
            for (int y = 0; y < targetBitmap.Height; y ++)
            {
                for (int x = 0; x < targetBitmap.Width; x++) 
                {
                    pixels.Enqueue(targetBitmap.GetPixel(x, y));
                }
            }
            return pixels;
        }

        /// <summary>
        /// Calculates the bit masks for the binary operations for decoding.
        /// </summary>
        private static void CalculateBitMasks(int numberOfRed, int numberOfGreen, int numberOfBlue, out byte redMask, out byte greenMask, out byte blueMask)
        {
            //
            // checks whether the assumption is correct
            //
            if ((numberOfRed + numberOfGreen + numberOfBlue) != 8)
            {
                // Each pixel yields exactly one byte, so the three counts must cover all 8 bits.
                throw new Exception("Wrong mask values");
            }

            //
            // calculates blue mask
            //

            blueMask = 0;
            for (int i = 0; i < numberOfBlue; i++)
            {
                blueMask += (byte)Math.Pow(2,i);
            }

            //
            // calculates green mask
            //

            greenMask = 0;
            for (int i = 0; i < numberOfGreen + numberOfBlue; i++)
            {
                greenMask += (byte)Math.Pow(2,i);
            }
            greenMask -= blueMask;

            //
            // calculates red mask
            //

            redMask = 0;
            for (int i = 0; i < numberOfGreen+numberOfBlue+numberOfRed; i++) // calculates red mask
            {
                redMask += (byte)Math.Pow(2, i);
            }
            redMask -= (byte)(blueMask + greenMask);

            // The red bits so far are the top numberOfRed bits, and shifting moves them to the
            // bottom, where red's bits sit in the pixel. For 3,3,2 the masks are blue 3, green 28
            // and red 224; after the shifts red becomes 7 and green becomes 7.
            redMask = (byte)(redMask >> (8 - numberOfRed));
            greenMask = (byte)(greenMask >> (8 - numberOfRed - numberOfGreen));
            // Inverting turns each mask into the bits to clear, so for 3,3,2 the masks become 248,
            // 248 and 252.
            redMask = (byte)(255 - redMask);
            greenMask = (byte)(255 - greenMask);
            blueMask = (byte)(255 - blueMask);
        }

        /// <summary>
        /// Decodes and derives the encoded byte from a pixel.
        /// </summary>
        private static byte DeriveEncodedByteFromAPixel(Color pixel, int numberOfRed, int numberOfGreen, int numberOfBlue)
        {
            //
            // bit masks
            //

            byte redMask = 0;
            byte greenMask = 0;
            byte blueMask = 0;
            // The masks depend only on the counts, so every pixel gets the same values.
            CalculateBitMasks(numberOfRed, numberOfGreen, numberOfBlue,out redMask,out greenMask,out blueMask);

            //
            // bytes of the pixel
            //

            byte pixelR;
            byte pixelG;
            byte pixelB;

            //
            // granting
            //

            pixelR = pixel.R;
            pixelG = pixel.G;
            pixelB = pixel.B;

            //
            // simulating how it is done
            //

            pixelR = (byte)(pixelR | redMask);
            pixelR = (byte)(pixelR ^ redMask);
            pixelG = (byte)(pixelG | greenMask);
            pixelG = (byte)(pixelG ^ greenMask);
            pixelB = (byte)(pixelB | blueMask);
            pixelB = (byte)(pixelB ^ blueMask);

            // Red moves to the top bits and green sits just above blue's numberOfBlue bits. For
            // 3,3,2, red shifts by 5 and green by 2, and the three parts never overlap because the
            // counts sum to 8.
            pixelR = (byte)(pixelR << (8 - numberOfRed));
            pixelG = (byte)(pixelG << (8 - numberOfRed - numberOfGreen)); 

            return (byte)(pixelR | pixelG | pixelB);
        }

        /// <summary>
        /// Decodes the meta data for the encoded data.
        /// </summary>
        /// <remarks>It must be the first method to be called on the decoding sequence of events.</remarks>
        private static void DecodeMetaData(Queue<byte> encodedBytes, SecretData decodedData)
        {
            //
            // constructing the int32 value from the byte array
            //

            byte[] buffer = new byte[4];
            // This reads a 4-byte name length, then that many ASCII name bytes, then a 4-byte file
            // size; the file bytes follow.
            int lengthOfTheName = 0;

            if (encodedBytes != null)
            {
                //
                // encoded bytes are packed to the int32 value
                //

                for (int i = 0; i < 4; i++) // decode length
                {
                    // Dequeue throws InvalidOperationException when the image holds fewer bytes
                    // than the header asks for.
                    buffer[i] = encodedBytes.Dequeue();
                }
                // BitConverter uses the machine's byte order, and a length of zero or below reads
                // no name bytes.
                lengthOfTheName = BitConverter.ToInt32(buffer, 0);

                //
                // encoded bytes are packed to the string name value
                //

                Queue<byte> byteName = new Queue<byte>();
                for (int i = 0; i < lengthOfTheName; i++)
                {
                    byteName.Enqueue(encodedBytes.Dequeue());
                }
                // Encoding.ASCII turns bytes above 127 into '?'.
                decodedData.Name = Encoding.ASCII.GetString(byteName.ToArray());

                //
                // encoded bytes are packed to the int32 value of the files size on the disk.
                //

                byte[] sizeDecoded = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    sizeDecoded[i] = encodedBytes.Dequeue();
                }
                decodedData.Size = BitConverter.ToInt32(sizeDecoded, 0);
            }
        }

        /// <summary>
        /// Gets the files encoded data.
        /// </summary>
        /// <remarks>Should be called after the file name and size has been decoded.</remarks>
        private static void GetTheDecodedFile(SecretData decodedData, Queue<byte> encodedBytes)
        {
            if (encodedBytes != null)
            {
                // A negative size makes this allocation throw OverflowException.
                byte[] secretFile = new byte[decodedData.Size];

                //
                // the encoded file is packed to the byte array
                //

                for (int i = 0; i < decodedData.Size; i++)
                {
                    secretFile[i] = encodedBytes.Dequeue();
                }
                decodedData.SecretFile = secretFile;
            }
        }

        /// <summary>
        /// Saves the decoded file into the hard drive.
        /// </summary>
        private static void SaveTheDecodedFile(SecretData decodedData, string targetLocation)
        {
            // FileMode.Create replaces any existing file at this path, and exactly Size bytes are
            // written.
            using (FileStream fs = new FileStream(targetLocation, FileMode.Create))
            {
                fs.Write(decodedData.SecretFile, 0, decodedData.Size);
            }
        }
    }
}
