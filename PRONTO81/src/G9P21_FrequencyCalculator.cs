using System;

namespace PRONTO81
{
    /// <summary>
    /// PLL of the G9P21: VCOFreq = ReferenceFrequency * N and OutputFrequency = VCOFreq /
    /// 2^(ODIV_REG+1), with N = 6 + NINT_REG + NFRAC_REG / 2^19. For example, a 26 MHz reference
    /// and 10 MHz give ODIV_REG 4, VCO 320 MHz and NINT_REG 6.
    /// </summary>
    internal class G9P21_FrequencyCalculator
    {
        private const long FracSteps = 1 << 19;
        private const double MaxVCOFreq = 350;

        public double ReferenceFrequency { get; set; }

        /// <summary>
        /// NINT_REG, NFRAC_REG, VCOFreq and OutputFrequency all follow a changed N.
        /// </summary>
        public double N { get; set; }

        public uint ODIV_REG { get; private set; }

        public double VCOFreq => ReferenceFrequency * N;

        public double OutputFrequency => VCOFreq / Divider;

        public uint NINT_REG => (uint)(Steps / FracSteps - 6);

        public uint NFRAC_REG => (uint)(Steps % FracSteps);

        private long Steps => (long)Math.Round(N * FracSteps);

        private double Divider => Math.Pow(2, ODIV_REG + 1);

        /// <summary>
        /// Takes the largest divider that keeps the VCO at or below 350 MHz, then N on the 2^-19 grid,
        /// kept within what NINT_REG (3 bits) and NFRAC_REG hold: 6 <= N < 14. An output the PLL
        /// cannot make thus still gives register values; G9P21_Settings.ErrorCheck refuses it.
        /// </summary>
        public void CalcPLLSettings(double Fout)
        {
            ODIV_REG = 7;
            while (ODIV_REG > 0 && Fout * Divider > MaxVCOFreq)
            {
                ODIV_REG--;
            }
            double steps = Math.Round(Fout * Divider / ReferenceFrequency * FracSteps);
            N = (steps >= 6 * FracSteps ? Math.Min(steps, 14 * FracSteps - 1) : 6 * FracSteps) / FracSteps;
        }

        /// <summary>
        /// Works the reference back out from register values that produce the output Fout.
        /// </summary>
        public void CalcReferenceFrequency(uint ODIV, uint NINT, uint NFRAC, double Fout)
        {
            CalcOutputFrequency(ODIV, NINT, NFRAC);
            ReferenceFrequency = Fout * Divider / N;
        }

        public void CalcOutputFrequency(uint ODIV, uint NINT, uint NFRAC)
        {
            ODIV_REG = ODIV;
            N = 6 + NINT + (double)NFRAC / FracSteps;
        }
    }
}
