namespace PRONTO81
{
    public partial class G9P21_FAMOS
    {
        private static readonly double[] SSparamOffset = new double[1 << 14];

        /// <summary>
        /// Offsets of N, in units of 2^-19, indexed by the spread parameter without its two flag
        /// bits (2^14 entries). No per-profile values are known, so every profile gets the same
        /// table of zeros, which keeps SetSS and InverseSS consistent with each other. Callers
        /// only read it.
        /// </summary>
        private double[] GetSSparamOffset(MODULATION_PROFILE ModulationProfile)
        {
            return SSparamOffset;
        }
    }
}
