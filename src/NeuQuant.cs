using System;
using System.Collections.Generic;

namespace LineCut.GifEncoder
{
    /// <summary>
    /// NeuQuant colour quantizer: a Kohonen self-organising network of 256 neurons learns the
    /// colours of the r, g, b bytes given, looking at one pixel in every sample, and becomes the
    /// 256-entry colour table.
    /// </summary>
    public class NeuQuant
    {
        const int NetSize = 256;
        const int Cycles = 100;
        // Pictures of fewer pixels than this prime are learnt from every pixel, in order.
        const int MinPixels = 503;
        const int MinSamples = 16 * Cycles;
        // Frequency learning rate and bias factor, which let rarely winning neurons take part.
        const double Beta = 1.0 / 1024;
        const double Gamma = 1024.0;

        readonly byte[] pixels;
        readonly int length;
        int sample;
        readonly double[,] network = new double[NetSize, 3];
        readonly double[] freq = new double[NetSize];
        readonly double[] bias = new double[NetSize];
        byte[] colorTab;
        // Pictures repeat their colours, so each colour is searched for once.
        readonly Dictionary<int, int> mapped = new Dictionary<int, int>();

        public NeuQuant(byte[] pixels, int length, int sample)
        {
            this.pixels = pixels;
            this.length = length;
            this.sample = sample;
            for (int i = 0; i < NetSize; i++)
            {
                // Neurons start evenly along the grey diagonal.
                for (int c = 0; c < 3; c++) network[i, c] = i * 256.0 / NetSize;
                freq[i] = 1.0 / NetSize;
            }
        }

        /// <summary>Learns and returns the table as 768 bytes, r, g, b per entry.</summary>
        public byte[] Process()
        {
            Learn();
            colorTab = new byte[3 * NetSize];
            for (int i = 0; i < NetSize; i++)
                for (int c = 0; c < 3; c++)
                    colorTab[3 * i + c] = (byte)Math.Clamp((int)Math.Round(network[i, c]), 0, 255);
            return colorTab;
        }

        /// <summary>The index of the table entry nearest to the colour.</summary>
        public int Map(int r, int g, int b)
        {
            int key = (r << 16) | (g << 8) | b;
            if (mapped.TryGetValue(key, out int known)) return known;
            int best = 0, bestDistance = int.MaxValue;
            for (int i = 0; i < NetSize; i++)
            {
                int dr = colorTab[3 * i] - r, dg = colorTab[3 * i + 1] - g, db = colorTab[3 * i + 2] - b;
                int distance = dr * dr + dg * dg + db * db;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            mapped[key] = best;
            return best;
        }

        void Learn()
        {
            int pixelCount = length / 3;
            if (pixelCount < MinPixels) sample = 1;
            if (pixelCount == 0) return;
            // Small pictures are gone over again, so that every cycle of the schedule has samples.
            int samples = Math.Max(pixelCount / sample, MinSamples);

            // Stepping by a prime that does not divide the pixel count visits the picture evenly.
            int step = 1;
            if (pixelCount >= MinPixels)
            {
                step = MinPixels;
                foreach (int prime in new[] { 499, 491, 487 })
                {
                    if (pixelCount % prime != 0)
                    {
                        step = prime;
                        break;
                    }
                }
            }

            int delta = Math.Max(1, samples / Cycles);
            int alphaDecrease = 30 + (sample - 1) / 3;
            double alpha = 1.0;
            double radius = NetSize / 8.0;
            int position = 0;

            for (int i = 1; i <= samples; i++)
            {
                int p = 3 * position;
                double[] colour = { pixels[p], pixels[p + 1], pixels[p + 2] };
                int winner = Contest(colour);
                // The winner moves by alpha, its neighbours within the radius by less the farther they are.
                int rad = Math.Max(1, (int)radius);
                for (int j = Math.Max(0, winner - rad + 1); j < Math.Min(NetSize, winner + rad); j++)
                {
                    int d = j - winner;
                    double rate = alpha * (1.0 - (double)d * d / (rad * rad));
                    for (int c = 0; c < 3; c++) network[j, c] += rate * (colour[c] - network[j, c]);
                }

                position = (position + step) % pixelCount;
                if (i % delta == 0)
                {
                    alpha -= alpha / alphaDecrease;
                    radius -= radius / 30;
                }
            }
        }

        /// <summary>
        /// Finds the neuron nearest to the colour less its bias, and moves every neuron's frequency
        /// towards whether it is the nearest without bias.
        /// </summary>
        int Contest(double[] colour)
        {
            int nearest = 0, winner = 0;
            double nearestDistance = double.MaxValue, winnerDistance = double.MaxValue;
            for (int i = 0; i < NetSize; i++)
            {
                double distance = Math.Abs(network[i, 0] - colour[0]) + Math.Abs(network[i, 1] - colour[1])
                    + Math.Abs(network[i, 2] - colour[2]);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = i;
                }
                if (distance - bias[i] < winnerDistance)
                {
                    winnerDistance = distance - bias[i];
                    winner = i;
                }
            }
            for (int i = 0; i < NetSize; i++)
            {
                freq[i] += Beta * ((i == nearest ? 1.0 : 0.0) - freq[i]);
                bias[i] = Gamma * (1.0 / NetSize - freq[i]);
            }
            return winner;
        }
    }
}
