// Stand-in for the Exocortex DSP library: only the members this project calls. Written from its callers.

using System;

namespace Exocortex.DSP
{
    /// <summary>
    /// In-place discrete Fourier transform of a complex array.
    /// </summary>
    /// <remarks>
    /// Scaling convention: neither direction is scaled. Forward computes
    /// X[k] = sum over n of x[n] * exp(-2 pi i k n / N); Backward uses exp(+2 pi i k n / N), so
    /// Backward(Forward(x)) = N * x. The callers normalise the magnitudes themselves (they divide
    /// by N / 2), which is what an unscaled transform calls for: a unit sine of N samples peaks at
    /// N / 2 in its bin.
    /// Lengths that are powers of two use an iterative radix-2 transform; any other length uses
    /// Bluestein's chirp-z method on top of it. The work is done in double precision.
    /// </remarks>
    public static class Fourier
    {
        /// <summary>
        /// Transforms <paramref name="data"/> in place.
        /// </summary>
        public static void FFT(ComplexF[] data, FourierDirection direction)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            var n = data.Length;
            if (n <= 1)
            {
                return;
            }

            var re = new double[n];
            var im = new double[n];
            for (var i = 0; i < n; i++)
            {
                re[i] = data[i].Re;
                im[i] = data[i].Im;
            }

            var sign = direction == FourierDirection.Backward ? 1.0 : -1.0;
            if ((n & (n - 1)) == 0)
            {
                Radix2(re, im, sign);
            }
            else
            {
                Bluestein(re, im, sign);
            }

            for (var i = 0; i < n; i++)
            {
                data[i].Re = (float)re[i];
                data[i].Im = (float)im[i];
            }
        }

        /// <summary>
        /// Iterative in-place radix-2 transform; the length must be a power of two. The sign is
        /// -1 for the forward exponent and +1 for the backward one.
        /// </summary>
        private static void Radix2(double[] re, double[] im, double sign)
        {
            var n = re.Length;

            // Bit-reversal permutation.
            for (int i = 1, j = 0; i < n; i++)
            {
                var bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j ^= bit;
                if (i < j)
                {
                    var t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }

            for (var size = 2; size <= n; size <<= 1)
            {
                var half = size >> 1;
                var angle = sign * 2.0 * Math.PI / size;
                for (var k = 0; k < half; k++)
                {
                    var wr = Math.Cos(angle * k);
                    var wi = Math.Sin(angle * k);
                    for (var start = k; start < n; start += size)
                    {
                        var other = start + half;
                        var tr = re[other] * wr - im[other] * wi;
                        var ti = re[other] * wi + im[other] * wr;
                        re[other] = re[start] - tr;
                        im[other] = im[start] - ti;
                        re[start] += tr;
                        im[start] += ti;
                    }
                }
            }
        }

        /// <summary>
        /// Transform of any length as a convolution with a chirp, done with power-of-two
        /// transforms.
        /// </summary>
        private static void Bluestein(double[] re, double[] im, double sign)
        {
            var n = re.Length;
            var m = 1;
            while (m < 2 * n - 1)
            {
                m <<= 1;
            }

            // Chirp w[k] = exp(sign * i * pi * k^2 / n); k^2 is taken modulo 2n to keep the angle
            // small and exact.
            var cr = new double[n];
            var ci = new double[n];
            for (var k = 0; k < n; k++)
            {
                var k2 = (long)k * k % (2L * n);
                var angle = sign * Math.PI * k2 / n;
                cr[k] = Math.Cos(angle);
                ci[k] = Math.Sin(angle);
            }

            // a[k] = x[k] * w[k]; b[k] = conj(w[k]) for k and m - k.
            var ar = new double[m];
            var ai = new double[m];
            for (var k = 0; k < n; k++)
            {
                ar[k] = re[k] * cr[k] - im[k] * ci[k];
                ai[k] = re[k] * ci[k] + im[k] * cr[k];
            }
            var br = new double[m];
            var bi = new double[m];
            br[0] = cr[0];
            bi[0] = -ci[0];
            for (var k = 1; k < n; k++)
            {
                br[k] = br[m - k] = cr[k];
                bi[k] = bi[m - k] = -ci[k];
            }

            Radix2(ar, ai, -1.0);
            Radix2(br, bi, -1.0);
            for (var k = 0; k < m; k++)
            {
                var r = ar[k] * br[k] - ai[k] * bi[k];
                var i = ar[k] * bi[k] + ai[k] * br[k];
                ar[k] = r;
                ai[k] = i;
            }
            Radix2(ar, ai, 1.0);

            // Undo the unscaled inverse (divide by m) and multiply by the chirp again.
            for (var k = 0; k < n; k++)
            {
                var r = ar[k] / m;
                var i = ai[k] / m;
                re[k] = r * cr[k] - i * ci[k];
                im[k] = r * ci[k] + i * cr[k];
            }
        }
    }
}
