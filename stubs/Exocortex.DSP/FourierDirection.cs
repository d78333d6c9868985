// Stand-in for the Exocortex DSP library: only the members this project calls. Written from its callers.

namespace Exocortex.DSP
{
    /// <summary>
    /// Sign of the exponent used by <see cref="Fourier.FFT(ComplexF[], FourierDirection)"/>.
    /// </summary>
    public enum FourierDirection
    {
        /// <summary>Time to frequency: exp(-2 pi i k n / N).</summary>
        Forward = 1,

        /// <summary>Frequency to time: exp(+2 pi i k n / N).</summary>
        Backward = -1
    }
}
