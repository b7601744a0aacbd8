namespace PRONTO81
{
    public partial class G9P21_FAMOS
    {
        /// <summary>
        /// Offsets of N, in units of 2^-19, indexed by the spread parameter without its two flag
        /// bits (2^14 entries). No per-profile values are known, so every profile gets zeros,
        /// which keeps SetSS and InverseSS consistent with each other.
        /// </summary>
        private double[] GetSSparamOffset(MODULATION_PROFILE ModulationProfile)
        {
            return new double[1 << 14];
        }
    }
}
