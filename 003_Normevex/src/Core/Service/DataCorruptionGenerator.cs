/*
 * Makes random corruption decisions from a percentage and builds streams of random bytes for use
 * as corrupt data.
 */
using System;
using System.IO;

namespace Normevex.Core.Service
{
    public class DataCorruptionGenerator
    {
        public DataCorruptionGenerator(double percentBad)
        {
            this.percentBad = percentBad;
            var now = DateTime.UtcNow;
            // Replaces the unseeded Random from the field initializer with one seeded from parts
            // of the current UTC time.
            random = new Random(now.Day + now.Minute + now.Second + now.Millisecond);
        }

        public  double PercentBad
        {
            get
            {
                return percentBad;
            }

            set
            {
                percentBad = value;
            }
        }

        public double Chance { get; protected set; }

        public bool ShouldCorrupt()
        {
            // With PercentBad 5, the method returns true when the draw is below 0.05, about one
            // call in twenty. Chance comes from a separate draw and does not affect the result.
            double randomChance = random.NextDouble();
            Chance = random.NextDouble();
            return percentBad/100 > randomChance;
        }

        public  MemoryStream RandomStream(long length)
        {
            var randomStream = new MemoryStream();

            for (long i = 0; i < length; i++)
            {
                // Next(255) gives 0 to 254, so byte 255 never appears. The stream is returned
                // positioned at its end.
                int rand = random.Next(255);
                randomStream.WriteByte(Convert.ToByte(rand));
            }
            return randomStream;
        }

        protected double percentBad;
        protected Random random = new Random();
    }
}
