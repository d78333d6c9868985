// Stand-in for the Exocortex DSP library: only the members this project calls. Written from its callers.

namespace Exocortex.DSP
{
    /// <summary>
    /// A single-precision complex number. The callers fill and read the parts in place inside
    /// arrays, so they are plain fields.
    /// </summary>
    public struct ComplexF
    {
        /// <summary>Real part.</summary>
        public float Re;

        /// <summary>Imaginary part.</summary>
        public float Im;
    }
}
