/*
 * Maps named configuration fields onto byte offsets 0 to 31 of a PROM image, dumps those fields
 * and the raw bytes as text, and converts between a PLL's output frequency and its divider
 * settings. AddRegister must run on a PROM before DumpReg, which reads each field back by the same
 * names. G9P51_FrequencyCalculator keeps the divider ratios, NINT, NFRAC, N and both frequencies
 * as shared state: the Calc methods overwrite it, and SupriousCheck and DumpParam read whatever
 * the last call left. Invalid divider codes and an output with no divider range are reported
 * through the ErrorWarning given to the constructor, and a fallback value is used instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
namespace PRONTO82
{
   /// <summary>
   /// Holds the PROM field layout and its text dump; both methods work on the PROM passed in and
   /// keep no state of their own.
   /// </summary>
   static class G9P51_FAMOS_UTIL
   {
      /// <summary>
      /// Registers the fields with the PROM, grouped by byte. In each BitPosition the third
      /// argument equals the lowest set bit of the mask. For fields split over several bytes the
      /// fourth argument steps down, for example 16, 8, 0 for the 2 + 8 + 8 bits of Pll_FdivFrac,
      /// and the parts add up to the bit count passed to AddReg. Bytes 21 to 24 get no field, and
      /// bytes 28 to 30 repeat the FdivInt/FdivFrac layout of bytes 12 to 14.
      /// </summary>
      internal static void AddRegister( PROM mPROM ) {
   mPROM.AddReg("Vreg_trimV_LL", new BitPosition(0,0b1111_0000,4,0), 4, 15, 0);
   mPROM.AddReg("Shipment", new BitPosition(0,0b0000_1000,3,0), 1, 1);
   mPROM.AddReg("Shipment_Kill", new BitPosition(0,0b0000_0100,2,0), 1, 0);
   mPROM.AddReg("Sys_assembleType",new BitPosition(0,0b0000_0011,0,0), 2, 1);

   mPROM.AddReg("Vreg_trimV_LX", new BitPosition(1,0b1111_0000,4,0), 4, 15, 0);
   mPROM.AddReg("Vreg_trimV_LCV", new BitPosition(1,0b0000_1111,0,0), 4, 15, 0);
    
   mPROM.AddReg("Vreg_modeV25",new BitPosition(2,0b1000_0000,7,0),1);
   mPROM.AddReg("VREG_modeHighBW_LL",new BitPosition(2,0b0100_0000,6,0), 1, 0);
   mPROM.AddReg("VREG_modeLowNoise_LV",new BitPosition(2,0b0010_0000,5,0), 1, 0);
   mPROM.AddReg("enable_TC",new BitPosition(2,0b0001_0000,4,0), 1, 0);

   // Five bits in total: the low four bits of byte 2 carry fourth argument 1 and the top bit of
   // byte 3 carries 0, so 4 + 1 matches the width 5 and the maximum 0b1_1111.
   mPROM.AddReg("XT_trimI",new BitPosition[]{
      new BitPosition(2,0b00001111,0,1), new BitPosition(3,0b10000000,7,0)
      },5,0b1_1111);
   mPROM.AddReg("XT_trimC_C",new BitPosition(3,0b01111111,0,0),7,0b111_1111,0);

   mPROM.AddReg("XTDET_trimV",new BitPosition(4,0b1100_0000,6,0),3);
   mPROM.AddReg("XTBUF_mode",new BitPosition(4,0b0011_1000,3,0),7);
   mPROM.AddReg("XTBUF_trimSlewRate",new BitPosition(4,0b0000_0111,0,0),7);

   mPROM.AddReg("Sys_OePolarity",new BitPosition(5,0b1000_0000,7,0),1);
   mPROM.AddReg("IO_OeTerminal",new BitPosition(5,0b0111_0000,4,0),7);
   mPROM.AddReg("Sys_OeType",new BitPosition(5,0b0000_1000,3,0),1);
   mPROM.AddReg("IO_OutTerminal",new BitPosition(5,0b0000_0100,2,0),1);
   mPROM.AddReg("Obuf_trimSlewRate",new BitPosition(5,0b0000_0011,0,0),3);

   mPROM.AddReg("xenable_PllCpBleed",new BitPosition(6,0b1000_0000,7,0),1);
   mPROM.AddReg("PllCp_trimFdBias",new BitPosition(6,0b0111_0000,4,0),7);
   mPROM.AddReg("PllCp_trimI",new BitPosition(6,0b0000_1111,0,0),15);

   mPROM.AddReg("Pll_mode",new BitPosition(7,0b1000_0000,7,0),1);
   mPROM.AddReg("PllFdiv_modeEaryFBCLK",new BitPosition(7,0b0100_0000,6,0),1);
   mPROM.AddReg("PllCp_selI",new BitPosition(7,0b0011_0000,4,0),0b11);
   mPROM.AddReg("PllCp_trimBld",new BitPosition(7,0b0000_1111,0,0),15);

   mPROM.AddReg("PllVco_gainSel",new BitPosition(8,0b1111_0000,4,0),15);
   mPROM.AddReg("PllLpf_trimR1",new BitPosition(8,0b0000_1111,0,0),15);

   mPROM.AddReg("PllLpf_trimR3",new BitPosition(9,0b1110_0000,5,0),7);
   mPROM.AddReg("PllLpf_trimR4",new BitPosition(9,0b0001_1100,2,0),7);
   mPROM.AddReg("PllLpf_trimC2",new BitPosition(9,0b0000_0011,0,0),3);

   mPROM.AddReg("PllLpf_trimC3",new BitPosition(10,0b1100_0000,6,0),3);
   mPROM.AddReg("PllLpf_trimC4",new BitPosition(10,0b0011_0000,4,0),3);
   mPROM.AddReg("PllVco_capSel",new BitPosition[]{
      new BitPosition(10,0b00001111,0,2), new BitPosition(11,0b11000000,6,0)},6, 63);

   mPROM.AddReg("Pll_odivH",new BitPosition(11,0b0011_1000,3,0),7);
   mPROM.AddReg("Pll_odivL",new BitPosition(11,0b0000_0111,0,0),7);
   mPROM.AddReg("Pll_FdivInt",new BitPosition(12,0b1111_1100,2,0),6,63,0);
   mPROM.AddReg("Pll_FdivFrac",new BitPosition[]{
      new BitPosition(12,0b0000_0011,0,16),
      new BitPosition(13,0b1111_1111,0,8),
      new BitPosition(14,0b1111_1111,0,0)
      },18, 1023);

   mPROM.AddReg("TC_gainDC",new BitPosition(15,0b1111_1111,0,0),8,255,0);

   mPROM.AddReg("TC_gain1st",new BitPosition(16,0b1111_1110,1,0),7, 127, 0);
   mPROM.AddReg("TC_gain3rd",new BitPosition[]{
      new BitPosition(16,0b0000_0001,0,8),
      new BitPosition(17,0b1111_1111,0,0)
      },9, 511);
   mPROM.AddReg("TC_gain3rdLT",new BitPosition(18,0b1111_1110,1,0),7, 127, 0);
   mPROM.AddReg("TC_gainHighOrder",new BitPosition[]{
      new BitPosition(18,0b0000_0001,0,8),
      new BitPosition(19,0b1111_1111,0,0)
      },9, 511);
   mPROM.AddReg("TC_gainIV",new BitPosition(20,0b1110_0000,5,0),7);
   mPROM.AddReg("NVM_mode",new BitPosition(20,0b0001_0000,4,0),1,0);
   mPROM.AddReg("TC_mode",new BitPosition(20,0b0000_1100,2,0),3);
   mPROM.AddReg("PllOut_xmodeSmartStart",new BitPosition(20,0b0000_0010,1,0),1);

   mPROM.AddReg("Sys_CRC",new BitPosition(25,0b1111_1111,0,0),8, 255, 0);
   mPROM.AddReg("OPE_TEMP",new BitPosition(26,0b11000000,6,0),3);
   mPROM.AddReg("AGENCY",new BitPosition(26,0b0000_1111,0,0),4,15,0);
   mPROM.AddReg("PKG",new BitPosition(27,0b1111_0000,4,0),4,15,0);
   mPROM.AddReg("XTAL",new BitPosition(27,0b0000_1111,0,0),4,15,0);
   mPROM.AddReg("FdivInt",new BitPosition(28,0b1111_1100,2,0),6,63,0);
   mPROM.AddReg("FdivFrac",new BitPosition[]{
      new BitPosition(28,0b0000_0011,0,16),
      new BitPosition(29,0b1111_1111,0,8),
      new BitPosition(30,0b1111_1111,0,0)
      },18, 1023);
   mPROM.AddReg("THL_DAT0",new BitPosition(31,0b1111_1111,0,0),8, 255, 0);
        }

        /// <summary>
        /// Returns the dump as lines in this order: a start marker, the NVM state, one
        /// "name,0d&lt;decimal&gt;,0x&lt;hex&gt;" line per field, one "offset,byte" line per byte
        /// of GetMem, then an end marker and an empty line. A field holding 26 prints as
        /// ",0d26,0x1A" after its name.
        /// </summary>
        internal static string[] DumpReg(PROM mPROM)
        {
            // Names must match those registered in AddRegister, and the list keeps the same order,
            // so fields print in byte order. A field added there shows up in the dump only once it
            // is also listed here.
            var tRegNames = new List<string>() {
                "Vreg_trimV_LL",
                "Shipment",
                "Shipment_Kill",
                "Sys_assembleType",
                "Vreg_trimV_LX",
                "Vreg_trimV_LCV",
                "Vreg_modeV25",
                "VREG_modeHighBW_LL",
                "VREG_modeLowNoise_LV",
                "enable_TC",
                "XT_trimI",
                "XT_trimC_C",
                "XTDET_trimV",
                "XTBUF_mode",
                "XTBUF_trimSlewRate",
                "Sys_OePolarity",
                "IO_OeTerminal",
                "Sys_OeType",
                "IO_OutTerminal",
                "Obuf_trimSlewRate",
                "xenable_PllCpBleed",
                "PllCp_trimFdBias",
                "PllCp_trimI",
                "Pll_mode",
                "PllFdiv_modeEaryFBCLK",
                "PllCp_selI",
                "PllCp_trimBld",
                "PllVco_gainSel",
                "PllLpf_trimR1",
                "PllLpf_trimR3",
                "PllLpf_trimR4",
                "PllLpf_trimC2",
                "PllLpf_trimC3",
                "PllLpf_trimC4",
                "PllVco_capSel",
                "Pll_odivH",
                "Pll_odivL",
                "Pll_FdivInt",
                "Pll_FdivFrac",
                "TC_gainDC",
                "TC_gain1st",
                "TC_gain3rd",
                "TC_gain3rdLT",
                "TC_gainHighOrder",
                "TC_gainIV",
                "NVM_mode",
                "TC_mode",
                "PllOut_xmodeSmartStart",
                "Sys_CRC",
                "OPE_TEMP",
                "AGENCY",
                "PKG",
                "XTAL",
                "FdivInt",
                "FdivFrac",
                "THL_DAT0",
            };
            var DumpLines = new List<string>();
            DumpLines.Add("--- Start of dump -------------------------------");

            string NVM_State;
            // Only a Shipment value of exactly 1 reports the area as written; any other value
            // reports it as blank.
            if (mPROM.REGs["Shipment"].Value == 1) NVM_State = "Final (2nd-program area written)";
            else NVM_State = "Blank (2nd-program area blank)";
            DumpLines.Add($"NVM:                    {NVM_State}");
            DumpLines.Add("----------------------------------");

            foreach (var eachreg in tRegNames)
            {
                DumpLines.Add($"{eachreg},0d{mPROM.REGs[eachreg].Value},0x{mPROM.REGs[eachreg].Value:X}");
            }

            DumpLines.Add("----------------------------------");
            // Offset and value each print as two hex digits; for example, offset 26 holding 0xA5
            // gives "1A,A5".
            var b = mPROM.GetMem();
            for (int i = 0; i < b.Length; i++)
            {
                DumpLines.Add($"{i:X02},{b[i]:X02}");
            }
            DumpLines.Add("--- End of Dump -------------------------------");
            DumpLines.Add("");
            return DumpLines.ToArray();
        }
    }

    /// <summary>
    /// Immutable row for the divider search in CalcPLLSettings. It holds a high/low divider pair as
    /// ratios, not register codes, and the output window it serves, which the search treats as
    /// upper-inclusive and lower-exclusive.
    /// </summary>
    class ODIV_PARAM
    {
        int _ODIVH;
        int _ODIVL;
        double freq_max;
        double freq_min;
        public ODIV_PARAM(int ODIVH, int ODIVL, double freq_max, double freq_min)
        {
            _ODIVH = ODIVH;
            _ODIVL = ODIVL;
            this.freq_max = freq_max;
            this.freq_min = freq_min;
        }
        public int ODIVH { get => _ODIVH; }
        public int ODIVL { get => _ODIVL; }
        public double Freq_Max { get => freq_max; }
        public double Freq_Min { get => freq_min; }
    }

    /// <summary>
    /// Uses Fout = Fref * N / (ODIVH * ODIVL) with N = NINT + NFRAC / 2^18. Divider ratios are
    /// stored internally, and the ODIVH and ODIVL properties expose them as 3-bit register codes.
    /// </summary>
    class G9P51_FrequencyCalculator
    {
        int _ODIV;
        double _N;
        double _OutputFrequency;
        double _ReferenceFrequency;
        int _ODIVH_value;
        int _ODIVL_value;
        int _NINT_value;
        int _NFRAC_value;
        ErrorWarning ErrorWarning;
        /// <summary>
        /// Starts at ratios 4 and 16, both code 0, with NINT 1 and NFRAC 0. ReferenceFrequency, N
        /// and ODIV stay 0 until they are set or computed, so ReferenceFrequency must be assigned
        /// before CalcPLLSettings or CalcOutputFrequency.
        /// </summary>
        public G9P51_FrequencyCalculator(ref ErrorWarning errorwarning)
        {
            ErrorWarning = errorwarning;
            _ODIVH_value = 4;
            _ODIVL_value = 16;
            _NINT_value = 1;
            _NFRAC_value = 0;
        }
        public int ODIVH
        {
            get
            {
                // Encodes the stored ratio as its register code; codes 0b100 and 0b101 have no
                // ratio. A ratio outside the table records an error and reads as 0, which the
                // setter would decode back to ratio 4.
                var ratioToCode = new Dictionary<int, int>() { { 4, 0b000 }, { 5, 0b001 }, { 6, 0b010 }, { 7, 0b011 }, { 2, 0b110 }, { 3, 0b111 } };
                if (ratioToCode.ContainsKey(_ODIVH_value)) return ratioToCode[_ODIVH_value];
                else
                {
                    ErrorWarning.AddErrorMessage($"ODIVH decoded value is not correct: {_ODIVH_value}");
                    return 0;
                }
            }
            set
            {
                // Decodes a register code to a ratio, so 0b110 gives 2. An unknown code records an
                // error and falls back to ratio 4.
                var codeToRatio = new Dictionary<int, int>() { { 0b000, 4 }, { 0b001, 5 }, { 0b010, 6 }, { 0b011, 7 }, { 0b110, 2 }, { 0b111, 3 } };
                if (codeToRatio.ContainsKey(value)) _ODIVH_value = codeToRatio[value];
                else
                {
                    ErrorWarning.AddErrorMessage($"ODIVH value is not correct: {value}");
                    _ODIVH_value = 4;
                }
            }
        }
        public int ODIVL
        {
            get
            {
                // All eight 3-bit codes are used here: 0b000 to 0b011 select 16 to 128, and 0b100
                // to 0b111 select 1 to 8. A ratio outside these records an error and reads as 0,
                // which is ratio 16.
                var ratioToCode = new Dictionary<int, int>() { { 16, 0b000 }, { 32, 0b001 }, { 64, 0b010 }, { 128, 0b011 }, { 1, 0b100 }, { 2, 0b101 }, { 4, 0b110 }, { 8, 0b111 } };
                if (ratioToCode.ContainsKey(_ODIVL_value)) return ratioToCode[_ODIVL_value];
                else
                {
                    ErrorWarning.AddErrorMessage($"ODIVL decoded value is not correct: {_ODIVL_value}");
                    return 0;
                }
            }
            set
            {
                // A value outside 0 to 7 records an error and falls back to ratio 1, not to the
                // constructor's 16.
                var codeToRatio = new Dictionary<int, int>() { { 0b000, 16 }, { 0b001, 32 }, { 0b010, 64 }, { 0b011, 128 }, { 0b100, 1 }, { 0b101, 2 }, { 0b110, 4 }, { 0b111, 8 } };
                if (codeToRatio.ContainsKey(value)) _ODIVL_value = codeToRatio[value];
                else
                {
                    ErrorWarning.AddErrorMessage($"ODIVL value is not correct: {value}");
                    _ODIVL_value = 1;
                }
            }
        }
        /// <summary>
        /// NINT and NFRAC are stored unchecked; only CalcPLLSettings bounds NFRAC to 18 bits.
        /// </summary>
        public int NINT { get => _NINT_value; set => _NINT_value = value; }
        public int NFRAC { get => _NFRAC_value; set => _NFRAC_value = value; }
        public double N { get => _N; }
        public int ODIV { get => _ODIV; }
        public double ReferenceFrequency { get => _ReferenceFrequency; set => _ReferenceFrequency = value; }
        public double OutputFrequency { get => _OutputFrequency; }

        /// <summary>
        /// Works backward from a known output and register codes. ODIVH and ODIVL go through the
        /// code-decoding setters, and then Fref = Fout * ODIV / N. Example: codes 0b000 (4) and
        /// 0b101 (2) give ODIV 8; NINT 40 and NFRAC 0 give N 40; Fout 125 then yields Fref 25.
        /// </summary>
        public void CalcReferenceFrequency(int ODIVH, int ODIVL, int NINT, int NFRAC, double OutputFrequency)
        {
            _OutputFrequency = OutputFrequency;
            this.ODIVH = ODIVH;
            this.ODIVL = ODIVL;
            this.NINT = NINT;
            this.NFRAC = NFRAC;
            _ODIV = _ODIVH_value * _ODIVL_value;
            // NFRAC counts the fraction in steps of 2^-18, so 131072 adds 0.5 to N.
            _N = _NINT_value + _NFRAC_value * Math.Pow(2, -18);
            _ReferenceFrequency = _OutputFrequency * _ODIV / _N;
        }

        /// <summary>
        /// Picks dividers for the requested output from the table, then derives N from the current
        /// ReferenceFrequency, and writes all results to the fields. The table holds ratios, so the
        /// backing fields are assigned directly. Passing these ratios to the ODIVH/ODIVL setters
        /// would misread them as codes: ratio 4 would be taken as code 0b100, which is invalid
        /// there.
        /// </summary>
        public void CalcPLLSettings(double outputfrequency)
        {
            // Rows run from the highest to the lowest frequency, and adjacent windows share a
            // boundary. Together they cover outputs above 1.004464286 up to 200, and the first
            // matching row wins.
            var param_list = new List<ODIV_PARAM>();
            param_list.Add(new ODIV_PARAM(3, 2, 200, 150));
            param_list.Add(new ODIV_PARAM(4, 2, 150, 120));
            param_list.Add(new ODIV_PARAM(5, 2, 120, 100));
            param_list.Add(new ODIV_PARAM(6, 2, 100, 85.71428571));
            param_list.Add(new ODIV_PARAM(7, 2, 85.71428571, 75));
            param_list.Add(new ODIV_PARAM(4, 4, 75, 60));
            param_list.Add(new ODIV_PARAM(5, 4, 60, 50));
            param_list.Add(new ODIV_PARAM(6, 4, 50, 42.85714286));
            param_list.Add(new ODIV_PARAM(7, 4, 42.85714286, 37.5));
            param_list.Add(new ODIV_PARAM(4, 8, 37.5, 30));
            param_list.Add(new ODIV_PARAM(5, 8, 30, 25));
            param_list.Add(new ODIV_PARAM(6, 8, 25, 21.42857143));
            param_list.Add(new ODIV_PARAM(7, 8, 21.42857143, 18.75));
            param_list.Add(new ODIV_PARAM(4, 16, 18.75, 15));
            param_list.Add(new ODIV_PARAM(5, 16, 15, 12.5));
            param_list.Add(new ODIV_PARAM(6, 16, 12.5, 10.71428571));
            param_list.Add(new ODIV_PARAM(7, 16, 10.71428571, 9.375));
            param_list.Add(new ODIV_PARAM(4, 32, 9.375, 7.5));
            param_list.Add(new ODIV_PARAM(5, 32, 7.5, 6.25));
            param_list.Add(new ODIV_PARAM(6, 32, 6.25, 5.357142857));
            param_list.Add(new ODIV_PARAM(7, 32, 5.357142857, 4.6875));
            param_list.Add(new ODIV_PARAM(4, 64, 4.6875, 3.75));
            param_list.Add(new ODIV_PARAM(5, 64, 3.75, 3.125));
            param_list.Add(new ODIV_PARAM(6, 64, 3.125, 2.678571429));
            param_list.Add(new ODIV_PARAM(7, 64, 2.678571429, 2.34375));
            param_list.Add(new ODIV_PARAM(4, 128, 2.34375, 1.875));
            param_list.Add(new ODIV_PARAM(5, 128, 1.875, 1.5625));
            param_list.Add(new ODIV_PARAM(6, 128, 1.5625, 1.339285714));
            param_list.Add(new ODIV_PARAM(7, 128, 1.339285714, 1.004464286));

            // The request is stored as OutputFrequency, so afterwards that property holds the
            // request, not the value the rounded NFRAC actually yields.
            _OutputFrequency = outputfrequency;
            bool isfound = false;
            foreach (var eachparam in param_list)
            {
                // Ranges are upper-inclusive and lower-exclusive, so a frequency on a boundary
                // such as 150 MHz takes the row where it is the maximum (4 x 2), not the one above.
                // Each row keeps ODIVH*ODIVL*Fout between 960 and 1200, apart from the first and last
                // (900..1200).
                if (_OutputFrequency <= eachparam.Freq_Max && _OutputFrequency > eachparam.Freq_Min)
                {
                    _ODIVH_value = eachparam.ODIVH;
                    _ODIVL_value = eachparam.ODIVL;
                    _ODIV = _ODIVH_value * _ODIVL_value;
                    isfound = true; break;
                }
            }
            // When no row matches, only the error is recorded. The dividers and ODIV keep their
            // earlier values, which is ODIV 0 on a fresh instance, and the N calculation below
            // still runs.
            if (!isfound) ErrorWarning.AddErrorMessage("No proper ODIVH/ODIVL is found.");

            // N = ODIV * Fout / Fref. Example: Fout 125 MHz picks 4 x 2 = 8, and with Fref 25 MHz
            // N = 40, NINT 40, NFRAC 0 (then forced to 1).
            _N = _ODIV * _OutputFrequency / _ReferenceFrequency;
            // Example: Fout 156.25 with Fref 25 picks 3 x 2 = 6, so N = 37.5, NINT is 37 and NFRAC
            // is 131072.
            _NINT_value = (int)Math.Floor(_N);
            double fN = _N - _NINT_value;
            _NFRAC_value = (int)Math.Round(fN * Math.Pow(2, 18), 0);
            // A remainder within half a step of 1 rounds to 2^18, which does not fit in 18 bits,
            // so it is held at 262143 instead of carrying into NINT. For example, 0.999999 * 2^18
            // = 262143.74 rounds to 262144.
            if (_NFRAC_value == 262144) _NFRAC_value = 262143;
            // This early return skips the low-bit adjustment below.
            if (_NFRAC_value == 0) { _NFRAC_value = 1; return; }
            // A value whose low five bits are all ones drops by one, so 31 becomes 30. The clamped
            // 262143 also ends in five ones and becomes 262142.
            if ((_NFRAC_value & 0b1_1111) == 0b1_1111) _NFRAC_value = _NFRAC_value - 1;
        }
        /// <summary>
        /// Forward calculation from register codes and the stored ReferenceFrequency. It also
        /// updates OutputFrequency, N and ODIV, which a later SupriousCheck reads. Example: codes
        /// 0b111 (3) and 0b101 (2), NINT 37, NFRAC 131072 and Fref 25 return 25 * 37.5 / 6 =
        /// 156.25.
        /// </summary>
        public double CalcOutputFrequency(int ODIVH, int ODIVL, int NINT, int NFRAC)
        {
            this.ODIVH = ODIVH;
            this.ODIVL = ODIVL;
            this.NINT = NINT;
            this.NFRAC = NFRAC;
            _ODIV = _ODIVH_value * _ODIVL_value;
            _N = _NINT_value + _NFRAC_value * Math.Pow(2, -18);
            _OutputFrequency = _ReferenceFrequency * _N / _ODIV;
            return _OutputFrequency;
        }
        /// <summary>
        /// Returns false when the fractional part of N is within 0.01 of an integer or within 0.005
        /// of one half, or when a harmonic of the output lies too close to a multiple of the
        /// reference. It reads whatever NFRAC and frequencies the last Calc call left.
        /// </summary>
        public bool SupriousCheck()
        {
            var n = NFRAC * Math.Pow(2, -18);
            // Example: NFRAC 131072 gives n = 0.5 and fails; 2000 gives about 0.0076 and fails;
            // 50000 gives about 0.19 and passes this step.
            if (n < 0.01 | n > 0.99 | (n > 0.495 & n < 0.505)) return false;
            // Above 30, harmonics 1 to 6 must each be at least 1.0 from the nearest reference
            // multiple. At 30 or below, only harmonics 2 and 3 are checked, with a limit of 0.3.
            // Example: Fout 100.5 with Fref 25 fails at the first harmonic, which is 0.5 from 100.
            if (OutputFrequency > 30)
            {
                for (int i = 1; i < 7; i++) if (calc_spur(i) < 1.0) return false;
                return true;
            }
            else
            {
                for (int i = 2; i < 4; i++) if (calc_spur(i) < 0.3) return false;
                return true;
            }
        }
        /// <summary>
        /// Reading the ODIVH and ODIVL properties here encodes the stored ratios, so an unlisted
        /// ratio also adds an error message.
        /// </summary>
        public void DumpParam()
        {
            Trace.WriteLine($"Reference Frequency: {_ReferenceFrequency:f6} MHz");
            Trace.WriteLine($"Output    Frequency: {_OutputFrequency:f6} MHz");
            Trace.WriteLine($"N:                   {_N}");
            Trace.WriteLine($"ODIV:                {_ODIV}");
            Trace.WriteLine($"ODIVH:               {_ODIVH_value}, reg:{ODIVH}");
            Trace.WriteLine($"ODIVL:               {_ODIVL_value}, reg:{ODIVL}");
            Trace.WriteLine($"NINT:                {NINT}");
            Trace.WriteLine($"NFRAC:               {NFRAC}");
        }
        /// <summary>
        /// MemberwiseClone copies every field, so the copy's frequencies, dividers and N can change
        /// without affecting this instance.
        /// </summary>
        public G9P51_FrequencyCalculator ShallowCopy()
        { return (G9P51_FrequencyCalculator)this.MemberwiseClone(); }
        /// <summary>
        /// Returns the distance from mul times the output to the nearest whole multiple of the
        /// reference. term1 measures to the multiple at or below, and term2 to the next one above.
        /// Example: output 156.25, reference 25, mul 1 gives 156.25 - 150 = 6.25 and 175 - 156.25 =
        /// 18.75, so the result is 6.25.
        /// </summary>
        private double calc_spur(double mul)
        {
            double term1, term2;
            term1 = Math.Abs(mul * OutputFrequency - ReferenceFrequency * (Math.Floor(mul * OutputFrequency / ReferenceFrequency) + 0));
            term2 = Math.Abs(mul * OutputFrequency - ReferenceFrequency * (Math.Floor(mul * OutputFrequency / ReferenceFrequency) + 1));
            return Math.Min(term1, term2);
        }
    }
}
