using System;
using System.Collections.Generic;
using System.IO;

namespace LineCut.GifEncoder
{
    /// <summary>
    /// Writes a frame's colour indices as GIF image data: the LZW minimum code size, the
    /// variable-length codes packed least significant bit first into sub-blocks of at most 255
    /// bytes, and the zero-length block terminator.
    /// </summary>
    public class LzwEncoder
    {
        const int MaxCodes = 4096;

        readonly int width;
        readonly int height;
        readonly byte[] pixels;
        readonly int initCodeSize;

        Stream output;
        int bitBuffer;
        int bitCount;
        readonly byte[] block = new byte[255];
        int blockLength;

        public LzwEncoder(int width, int height, byte[] pixels, int colorDepth)
        {
            this.width = width;
            this.height = height;
            this.pixels = pixels;
            // GIF allows no minimum code size below 2.
            initCodeSize = Math.Max(2, colorDepth);
        }

        public void Encode(Stream os)
        {
            output = os;
            output.WriteByte((byte)initCodeSize);

            int clearCode = 1 << initCodeSize;
            int endCode = clearCode + 1;
            var table = new Dictionary<int, int>();
            int codeSize = initCodeSize + 1;
            int nextCode = clearCode + 2;
            WriteCode(clearCode, codeSize);

            int count = width * height;
            if (count > 0)
            {
                int prefix = pixels[0];
                for (int i = 1; i < count; i++)
                {
                    int key = (prefix << 8) | pixels[i];
                    if (table.TryGetValue(key, out int code))
                    {
                        prefix = code;
                        continue;
                    }
                    WriteCode(prefix, codeSize);
                    if (nextCode < MaxCodes)
                    {
                        table[key] = nextCode++;
                        // The decoder adds each entry one code later, so it widens once the next
                        // free code is past what the current size can carry.
                        if (nextCode > (1 << codeSize) && codeSize < 12) codeSize++;
                    }
                    else
                    {
                        WriteCode(clearCode, codeSize);
                        table.Clear();
                        codeSize = initCodeSize + 1;
                        nextCode = clearCode + 2;
                    }
                    prefix = pixels[i];
                }
                WriteCode(prefix, codeSize);
            }
            WriteCode(endCode, codeSize);

            if (bitCount > 0) WriteByte((byte)bitBuffer);
            FlushBlock();
            output.WriteByte(0);
        }

        void WriteCode(int code, int size)
        {
            bitBuffer |= code << bitCount;
            bitCount += size;
            while (bitCount >= 8)
            {
                WriteByte((byte)bitBuffer);
                bitBuffer >>= 8;
                bitCount -= 8;
            }
        }

        void WriteByte(byte b)
        {
            block[blockLength++] = b;
            if (blockLength == block.Length) FlushBlock();
        }

        void FlushBlock()
        {
            if (blockLength == 0) return;
            output.WriteByte((byte)blockLength);
            output.Write(block, 0, blockLength);
            blockLength = 0;
        }
    }
}
