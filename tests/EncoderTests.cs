using System;
using System.IO;
using LineCut.GifEncoder;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

public class EncoderTests
{
    [Theory]
    [InlineData(64, 64, 10)]   // learns from one pixel in ten, stepping by a prime
    [InlineData(2, 3, 30)]     // too few pixels to sample: learns from each
    public void NeuQuantMapsFlatColoursToNearbyEntries(int width, int height, int sample)
    {
        byte[][] colours = { new byte[] { 250, 10, 10 }, new byte[] { 20, 200, 40 }, new byte[] { 30, 30, 220 }, new byte[] { 240, 240, 235 } };
        var pixels = new byte[3 * width * height];
        for (int i = 0; i < width * height; i++)
            Array.Copy(colours[(i % width) * 2 / width + 2 * ((i / width) * 2 / height)], 0, pixels, 3 * i, 3);

        var quantizer = new NeuQuant(pixels, pixels.Length, sample);
        byte[] table = quantizer.Process();

        Assert.Equal(768, table.Length);
        foreach (byte[] colour in colours)
        {
            int index = quantizer.Map(colour[0], colour[1], colour[2]);
            for (int c = 0; c < 3; c++) Assert.InRange(table[3 * index + c], colour[c] - 6, colour[c] + 6);
        }
    }

    [Theory]
    [InlineData(128, 128)]   // varied enough to fill the code table and clear it
    [InlineData(1, 1)]
    public void LzwDataDecodesToTheSameIndices(int width, int height)
    {
        var random = new Random(7);
        var indices = new byte[width * height];
        for (int i = 0; i < indices.Length; i++) indices[i] = (byte)(random.Next(256) >> random.Next(8));

        // The smallest GIF around the encoder's output: header, screen and image descriptors,
        // a 256-grey local table, the image data and the trailer.
        var gif = new MemoryStream();
        gif.Write("GIF89a"u8);
        gif.Write(new byte[] { (byte)width, (byte)(width >> 8), (byte)height, (byte)(height >> 8), 0, 0, 0 });
        gif.Write(new byte[] { 0x2c, 0, 0, 0, 0, (byte)width, (byte)(width >> 8), (byte)height, (byte)(height >> 8), 0x87 });
        for (int i = 0; i < 256; i++) gif.Write(new[] { (byte)i, (byte)i, (byte)i });
        new LzwEncoder(width, height, indices, 8).Encode(gif);
        gif.WriteByte(0x3b);

        using var image = Image.Load<Rgba32>(gif.ToArray());
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                Assert.Equal(indices[x + y * width], image[x, y].R);
    }
}
