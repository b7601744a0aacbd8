/*
 * Builds the 24-byte register image for the device models SetModel accepts, from mSettings, using
 * mPROM as the register map and mFreqCalc for the PLL divider values. AddRegister places every
 * named field on the bytes. The Set* and CalcAndSet* helpers give those fields values through
 * SetNextValue, and each build path calls ApplyNextValue2CurrentValue on every register before
 * GetMem produces the bytes. GetMemory2FirstWriteCore starts from a new PROM and fills the ini*
 * fields from a fixed start frequency and the final fields from the requested output frequency.
 * The CSEL search path works on the mPROM already present, recovers the reference frequency from
 * its ini* fields and rewrites the final fields, while SetFunction and GetMemory4CSELSearchCore
 * also write back into mSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace PRONTO81
{
    /// <summary>
    /// G9P21_FAMOS
    /// </summary>
    public partial class G9P21_FAMOS
    {
        #region Private method

        /// <summary>
        /// Register definitions
        /// </summary>
        private void AddRegister() {

            // Across this table the masks given for any one byte never overlap, and together they
            // fill all eight bits of each byte 0 to 23, matching the PROM(24) built before this
            // runs; a new field can only take bits from an existing one. In every BitPosition the
            // shift is the lowest set bit of the mask, for example 0xC0 with 6 and 0x20 with 5.
            mPROM.AddReg("ASSY",        new BitPosition(0, 0xC0, 6, 0), 2, new uint[] { 0u, 2u, 3u });
            mPROM.AddReg("ErrCor",      new BitPosition(0, 0x20, 5, 0), 1, 0u);
            mPROM.AddReg("TC_OFF",      new BitPosition(0, 0x10, 4, 0), 1, 0u);
            mPROM.AddReg("VFIL_MODE",   new BitPosition(0, 0x8,  3, 0), 1, 1u);
            mPROM.AddReg("SmartStop",   new BitPosition(0, 0x4,  2, 0), 1, 1u);
            mPROM.AddReg("ForceOE_ODIV",new BitPosition(0, 0x2,  1, 0), 1, 0u);
            mPROM.AddReg("SSON",        new BitPosition(0, 0x1,  0, 0), 1, 0u);

            mPROM.AddReg("FREQ_PROG",   new BitPosition(1, 0xC0, 6, 0), 2, 3u, 0u);
            mPROM.AddReg("XOE_ST",      new BitPosition(1, 0x20, 5, 0), 1, 0u);
            mPROM.AddReg("OE_XEnPUP",   new BitPosition(1, 0x10, 4, 0), 1, 0u);
            mPROM.AddReg("WeakPDN",     new BitPosition(1, 0x8,  3, 0), 1, 1u);
            // SetRiseFallTime fetches this register with `as ListREG`, so it has to stay a
            // ListREG; otherwise the cast yields null and the next call on it throws
            // NullReferenceException.
            mPROM.AddReg("RiseFallSpeed", new BitPosition(1, 0x7, 0, 0), 3, new uint[] { 2u, 3u, 7u });

            mPROM.AddReg("EN_LockDetect",new BitPosition(2, 0x80, 7, 0), 1, 0u);
            mPROM.AddReg("iniDA3T",     new BitPosition(2, 0x7F, 0, 0), 7, 60u);

            // For each register split over several pieces, the bits of the pieces' masks add up to
            // the width argument, and each piece's last argument equals the bit count of the
            // pieces after it, ending at 0. For DACG, the one bit from byte 3 carries 2 and the
            // two bits from byte 4 carry 0. Keep both sums in step when moving a field.
            mPROM.AddReg("DACG",        new BitPosition[] { new BitPosition(3, 0x80, 7, 2), new BitPosition(4, 0xC0, 6, 0) }, 3, 5u, 0u);
            // DACG, iniDA1T, DA3T, DA1T and FIX_CSEL are the registers given a value with
            // SetNextValue right after AddReg; the CSEL search path sets DA3T's 60 and DA1T's 62
            // again.
            mPROM.REGs["DACG"].SetNextValue(3u);
            mPROM.AddReg("iniDA1T",     new BitPosition(3, 0x7F, 0, 0), 7, 95u, 1u);
            // CalcDA1T measures iniDA1T against 62, so this value gives diniDA1T = 0 and DA1T then
            // comes straight from the tolerance table as 62 or 45.
            mPROM.REGs["iniDA1T"].SetNextValue(62u);
            mPROM.AddReg("iniDAT0",     new BitPosition(4, 0x3F, 0, 0), 6, 63u, 0u);

            mPROM.AddReg("VCOKV",       new BitPosition(5, 0x80, 7, 0), 1, 1u);
            mPROM.AddReg("ICP",         new BitPosition(5, 0x70, 4, 0), 3, 2u);
            mPROM.AddReg("DA3T",        new BitPosition[] { new BitPosition(5, 0x8, 3, 6), new BitPosition(6, 0x80, 7, 5), new BitPosition(6, 0x8, 3, 4), new BitPosition(9, 0xF0, 4, 0) }, 7, 60u, 60u);
            mPROM.REGs["DA3T"].SetNextValue(60u);
            mPROM.AddReg("FDBIAS",      new BitPosition(5, 0x7,  0, 0), 3, 4u);
            mPROM.AddReg("CP_BLEED",    new BitPosition(6, 0x70, 4, 0), 3, 5u);
            mPROM.AddReg("LPFC2",       new BitPosition(6, 0x7,  0, 0), 3, 3u);
            mPROM.AddReg("LPFC3",       new BitPosition(7, 0xE0, 5, 0), 3, 3u);
            mPROM.AddReg("LPFC4",       new BitPosition(7, 0x1C, 2, 0), 3, 0u);
            mPROM.AddReg("LPFR1",       new BitPosition[] { new BitPosition(7, 0x3, 0, 2), new BitPosition(8, 0xC0, 6, 0) }, 4, 15u, 0u);
            mPROM.AddReg("LPFR3",       new BitPosition(8, 0x38, 3, 0), 3, 2u);
            mPROM.AddReg("LPFR4",       new BitPosition(8, 0x7, 0, 0), 3, 0u);
            mPROM.AddReg("DA1T",        new BitPosition[] { new BitPosition(9, 0xF, 0, 3), new BitPosition(17, 0x80, 7, 2), new BitPosition(23, 0xC0, 6, 0) }, 7, 95u, 1u);
            mPROM.REGs["DA1T"].SetNextValue(62u);
            mPROM.AddReg("AGENCY",      new BitPosition(10, 0xF0, 4, 0), 4, 15u, 0u);
            mPROM.AddReg("OPE_TEMP",    new BitPosition(10, 0xC, 2, 0), 2, 3u, 0u);
            // PROG_DATE is 10 bits wide, two from byte 10 and eight from byte 11, so its largest
            // value is 1023; SetPROG_DATE stays within that by taking the day count modulo 1024.
            mPROM.AddReg("PROG_DATE",   new BitPosition[] { new BitPosition(10, 0x3, 0, 8), new BitPosition(11, 0xFF, 0, 0) }, 10, 1023u, 0u);
            mPROM.AddReg("PKG",         new BitPosition(12, 0xF0, 4, 0), 15u, 0u);
            mPROM.AddReg("LUNA_CODE",   new BitPosition[] { new BitPosition(12, 0x08, 3, 1), new BitPosition(13, 0x80, 7, 0) }, 2, 3u, 0u);
            // The ini-prefixed PLL fields sit in bytes 12 to 15 and receive the dividers for the
            // fixed start frequency; _ODIV, NINT and NFRAC in bytes 16 to 19 receive those for the
            // requested output frequency.
            mPROM.AddReg("iniODIV",     new BitPosition(12, 0x7, 0, 0), 3, 7u, 0u);
            mPROM.AddReg("iniNINT",     new BitPosition(13, 0x70, 4, 0), 3, 7u, 0u);
            mPROM.AddReg("SS_EN_1",     new BitPosition(13, 0x8, 3, 0), 1, 0u);
            mPROM.AddReg("iniNFRAC",    new BitPosition[] { new BitPosition(13, 0x7, 0, 16), new BitPosition(14, 0xFF, 0, 8), new BitPosition(15, 0xFF, 0, 0) }, 19, 0x7FFFFu, 0u);
            mPROM.AddReg("FIX_CSEL",    new BitPosition[] { new BitPosition(16, 0xF0, 4, 2), new BitPosition(22, 0xC0, 6, 0) }, 6, 63u, 0u);
            mPROM.REGs["FIX_CSEL"].SetNextValue(32u);
            mPROM.AddReg("TC_EN_2",     new BitPosition(16, 0x8, 3, 0), 1, 0u);
            mPROM.AddReg("_ODIV",       new BitPosition(16, 0x7, 0, 0), 7, 0u);
            mPROM.AddReg("NINT",        new BitPosition(17, 0x70, 4, 0), 3, 7u, 0u);
            mPROM.AddReg("SS_EN_2",     new BitPosition(17, 0x8, 3, 0), 1, 0u);
            mPROM.AddReg("NFRAC",       new BitPosition[] { new BitPosition(17, 0x7, 0, 16), new BitPosition(18, 0xFF, 0, 8), new BitPosition(19, 0xFF, 0, 0) }, 19, 0x7FFFFu, 0u);
            // SS is 16 bits across bytes 20 and 21; CalcSSparam masks its result with 0xFFFC,
            // which also keeps it within these 16 bits.
            mPROM.AddReg("SS",          new BitPosition[] { new BitPosition(20, 0xFF, 0, 8), new BitPosition(21, 0xFF, 0, 0) }, 16, 0xFFFFu, 0u);
            mPROM.AddReg("SSON1",       new BitPosition(22, 0x20, 5, 0), 1, 0u);
            mPROM.AddReg("SSON2",       new BitPosition(22, 0x10, 4, 0), 1, 0u);
            mPROM.AddReg("SS_MODE",     new BitPosition(22, 0xC, 2, 0), 2, 3u, 0u);
            mPROM.AddReg("SS_RATE",     new BitPosition(22, 0x3, 0, 0), 2, 3u, 0u);
            mPROM.AddReg("DAT0",        new BitPosition(23, 0x3F, 0, 0), 6, 63u, 0u);
        }

        /// <summary>
        /// Core for building the memory contents of the first write
        /// </summary>
        /// <returns>Memory contents in byte array for writing</returns>
        private byte[] GetMemory2FirstWriteCore() {

            // PROM
            mPROM = new PROM(24);

            // Register
            AddRegister();

            // Model
            SetModel();

            // PKG
            SetPKG();

            // Temperature
            SetTemperature();

            // Function
            SetFunction(true);

            // ASSY
            SetASSY();

            // FREQ_PROG
            SetFREQ_PROG();

            // Rise/fall time
            SetRiseFallTime();

            // Initial PLL settings
            mFreqCalc.ReferenceFrequency = 26;
            // The start dividers are computed for a fixed 11 on SG_8018 and 10 on every other
            // model. The CSEL search repeats the same choice to recover the reference frequency
            // from these fields, so both constants must change together.
            double OutputFrequency = mSettings.Model == Model.SG_8018 ? 11 : 10;

            // The reference frequency has to be set before this call. The next lines read the
            // ODIV_REG, NINT_REG, NFRAC_REG and VCOFreq left on mFreqCalc, so LPFR1 is chosen from
            // the VCO frequency of this start setting, not of the final output frequency.
            mFreqCalc.CalcPLLSettings(OutputFrequency);

            // ODIV_Reg
            mPROM.REGs["iniODIV"].SetNextValue(mFreqCalc.ODIV_REG);

            // NINT_Reg
            mPROM.REGs["iniNINT"].SetNextValue(mFreqCalc.NINT_REG);

            // NFRAC_Reg
            mPROM.REGs["iniNFRAC"].SetNextValue(mFreqCalc.NFRAC_REG);

            // LPFR1
            SetLPFR1(mFreqCalc.VCOFreq);

            // PROG_DATE
            SetPROG_DATE();

            // Applies every register after the start settings and before CalcAndSetDAT0 and
            // CalcDA1T, which read iniDAT0 and iniDA1T through Value. Any new SetNextValue that
            // those reads depend on belongs above this loop.
            foreach (var item in mPROM.REGs.Values)
            {
                item.ApplyNextValue2CurrentValue();
            }

            // ODIV_Reg, NINT_Reg, NFRAC
            mFreqCalc.CalcPLLSettings(mSettings.OutputFrequency);

            // These take the mFreqCalc results for mSettings.OutputFrequency just computed. Unlike
            // the CSEL search, this path applies neither the 0.99998 scaling nor any
            // spread-spectrum adjustment.
            mPROM.REGs["_ODIV"].SetNextValue(mFreqCalc.ODIV_REG);
            mPROM.REGs["NINT"].SetNextValue(mFreqCalc.NINT_REG);
            mPROM.REGs["NFRAC"].SetNextValue(mFreqCalc.NFRAC_REG);

            // DAT0
            CalcAndSetDAT0();

            // DA1T
            CalcAndSetDA1T();

            // This second apply puts the final PLL, DAT0 and DA1T values into the registers before
            // GetMem reads them.
            foreach (var item in mPROM.REGs.Values)
            {
                item.ApplyNextValue2CurrentValue();
            }

            // Register
            byte[] Memory2Write = mPROM.GetMem();

            // Sixteen of the 24 bytes are zeroed in the returned array. Only bytes 0, 2, 3, 4 and
            // 12 to 15 keep their contents: the byte-0 option bits, the ini* fields, part of DACG,
            // PKG, LUNA_CODE and SS_EN_1. The final PLL, DAT0 and DA1T values lie in zeroed bytes,
            // so the registers keep them but this array holds zeros there. The initializer
            // requires the declared length 16 to equal the number of listed addresses.
            int[] ignoreaddr = new int[16]
            {
                1, 5,6,7,8,9,10,11
                  ,16,17,18,19,20,21,22,23
            };
            foreach (int addr in ignoreaddr)
                Memory2Write[addr] = 0;

            return Memory2Write;
        }

        #endregion

        #region Public method

        /// <summary>
        /// Core for GetMemory for CSEL Search
        /// </summary>
        /// <returns>Memory Contents in byte array for writing</returns>
        public byte[] GetMemory4CSELSearchCore(bool IsAuthorizedRep) {

            // The choice is written into mSettings.FREQ_PROG, so it stays after this call and
            // every later SetFREQ_PROG uses it.
            if(IsAuthorizedRep)
                mSettings.FREQ_PROG = FREQ_PROG.AUTHORISED_REP;
            else
                mSettings.FREQ_PROG = FREQ_PROG.SGWRITER2;
            
            return GetMemory4CSELSearchCoreWithoutFREQ_PROGChange();
        } // GetMemory4CSELSearchCore

        /// <summary>
        /// Core for GetMemory for CSEL Search, keeping the current FREQ_PROG setting
        /// </summary>
        /// <returns>Memory Contents in byte array for writing</returns>
        public byte[] GetMemory4CSELSearchCoreWithoutFREQ_PROGChange() {

            // No new PROM is built and AddRegister is not run, so every register name used below
            // must already be in mPROM.REGs, and values already held there, such as the ini* PLL
            // fields and iniDA1T, feed the calculations. SetFunction runs without the
            // first-program flag, so the requested function is checked against the SmartStop,
            // ForceOE_ODIV and SSON values already present.
            SetFREQ_PROG();
            SetTemperature();
            SetFunction();
            SetRiseFallTime();

            // Reference frequency from the initial PLL settings
            double OutputFrequency = mSettings.Model == Model.SG_8018 ? 11 : 10;
            // Recovers the reference frequency from the stored start dividers and the same fixed
            // 11 or 10 used when they were written. The final dividers below are then computed
            // against that reference.
            mFreqCalc.CalcReferenceFrequency(mPROM.REGs["iniODIV"].Value, mPROM.REGs["iniNINT"].Value, mPROM.REGs["iniNFRAC"].Value, OutputFrequency);

            // Only SG_8101 in CG_AUTOMOTIVE at m40p125 with ppm50 targets a scaled frequency; for
            // example, 100 becomes 99.998. The non-short-circuit & evaluates all four comparisons,
            // none of which has side effects.
            if (  mSettings.Model == Model.SG_8101
                & mSettings.PKG   == PKG.CG_AUTOMOTIVE
                & mSettings.Temperature == Temperature.m40p125
                & mSettings.FreqTolerance == FreqTolerance.ppm50 ) {
                mFreqCalc.CalcPLLSettings(mSettings.OutputFrequency * 0.99998);
            } else {
                mFreqCalc.CalcPLLSettings(mSettings.OutputFrequency);
            }

            // OE_XEnPUP
            mPROM.REGs["OE_XEnPUP"].SetNextValue(0);

            // WeakPDN
            mPROM.REGs["WeakPDN"].SetNextValue(1);

            // VCOKV
            mPROM.REGs["VCOKV"].SetNextValue(1);

            // ICP
            mPROM.REGs["ICP"].SetNextValue(2);
            // FDBIAS
            mPROM.REGs["FDBIAS"].SetNextValue(4);
            // CP_BLEED
            mPROM.REGs["CP_BLEED"].SetNextValue(5);
            // LPFC2
            mPROM.REGs["LPFC2"].SetNextValue(3);
            // LPFC3
            mPROM.REGs["LPFC3"].SetNextValue(3);
            // These fixed bias and loop-filter values, and those just above, are the same numbers
            // AddRegister passes as the last argument for these registers, and every search writes
            // them again.
            mPROM.REGs["LPFC4"].SetNextValue(0);

            // LPFR1
            SetLPFR1(mFreqCalc.VCOFreq);

            // LPFR3
            mPROM.REGs["LPFR3"].SetNextValue(2);
            // LPFR4
            mPROM.REGs["LPFR4"].SetNextValue(0);

            // DA3T
            mPROM.REGs["DA3T"].SetNextValue(60u);

            // DA1T
            mPROM.REGs["DA1T"].SetNextValue(62u);

            // PROG_DATE
            SetPROG_DATE();

            // _ODIV
            mPROM.REGs["_ODIV"].SetNextValue(mFreqCalc.ODIV_REG);
            // NINT
            mPROM.REGs["NINT"].SetNextValue(mFreqCalc.NINT_REG);
            // NFRAC
            mPROM.REGs["NFRAC"].SetNextValue(mFreqCalc.NFRAC_REG);

            // DAT0
            CalcAndSetDAT0();

            // DA1T
            CalcAndSetDA1T();

            // TC_EN_2
            mPROM.REGs["TC_EN_2"].SetNextValue(1);

            // SS
            if (mSettings.Model == Model.SG_9101)
                SetSS();

            // Register
            foreach (var reg in mPROM.REGs.Values) {
                // Applies every register, including the ini* fields that were read but not
                // changed, before GetMem.
                reg.ApplyNextValue2CurrentValue();
            } // foreach

            // Cleared on each call that reaches this point; an exception earlier in the method
            // leaves it as it was.
            Blank4SecondWrite = false;

            // Unlike the first write, the whole image is returned with no bytes zeroed.
            return mPROM.GetMem();
        } // GetMemory4CSELSearchCoreWithoutFREQ_PROGChange

        #endregion

        #region Private setting method

        #region Model

        /// <summary>
        /// Model setting
        /// </summary>
        private void SetModel() {
            // TC_OFF is 1 only for SG_8018, and SS_EN_1 and SS_EN_2 are 1 only for SG_9101. SS,
            // SSON1, SSON2, SS_MODE and SS_RATE are 0 for all three models; SetSS later writes the
            // SG_9101 spread values. The mode string passed with each value is the model name.
            switch (mSettings.Model) {
                case Model.SG_8101:
                    mPROM.REGs["TC_OFF"].SetNextValueMode(0, "SG-8101");
                    mPROM.REGs["SS_EN_1"].SetNextValueMode(0, "SG-8101");
                    mPROM.REGs["SS_EN_2"].SetNextValueMode(0, "SG-8101");
                    mPROM.REGs["SS"].SetNextValueMode(0, "SG-8101");

                    mPROM.REGs["SSON1"].SetNextValueMode(0, "SG-8101");
                    mPROM.REGs["SSON2"].SetNextValueMode(0, "SG-8101");
                    mPROM.REGs["SS_MODE"].SetNextValueMode(0, "SG-8101");
                    mPROM.REGs["SS_RATE"].SetNextValueMode(0, "SG-8101");
                    break;
                case Model.SG_8018:
                    mPROM.REGs["TC_OFF"].SetNextValueMode(1, "SG-8018");
                    mPROM.REGs["SS_EN_1"].SetNextValueMode(0, "SG-8018");
                    mPROM.REGs["SS_EN_2"].SetNextValueMode(0, "SG-8018");
                    mPROM.REGs["SS"].SetNextValueMode(0, "SG-8018");

                    mPROM.REGs["SSON1"].SetNextValueMode(0, "SG-8018");
                    mPROM.REGs["SSON2"].SetNextValueMode(0, "SG-8018");
                    mPROM.REGs["SS_MODE"].SetNextValueMode(0, "SG-8018");
                    mPROM.REGs["SS_RATE"].SetNextValueMode(0, "SG-8018");
                    break;
                case Model.SG_9101:
                    mPROM.REGs["TC_OFF"].SetNextValueMode(0, "SG-9101");
                    mPROM.REGs["SS_EN_1"].SetNextValueMode(1, "SG-9101");
                    mPROM.REGs["SS_EN_2"].SetNextValueMode(1, "SG-9101");
                    mPROM.REGs["SS"].SetNextValueMode(0, "SG-9101"); // 'Tentative', real value will be set in the later part

                    mPROM.REGs["SSON1"].SetNextValueMode(0, "SG-9101");
                    mPROM.REGs["SSON2"].SetNextValueMode(0, "SG-9101");
                    mPROM.REGs["SS_MODE"].SetNextValueMode(0, "SG-9101");
                    mPROM.REGs["SS_RATE"].SetNextValueMode(0, "SG-9101");
                    break;
                default:
                    // Any other model stops the first write here, before PKG or any later setting
                    // is touched.
                    throw new Exception("Undefined Model");
            }
        }

        #endregion

        #region PKG

        /// <summary>
        /// PKG setting
        /// </summary>
        private void SetPKG() {

            // The enum's numeric value goes straight into the PKG field, the upper four bits of
            // byte 12.
            mPROM.REGs["PKG"].SetNextValue((uint)mSettings.PKG);

            // The DAT0 set here is replaced by CalcAndSetDAT0 later in the first write. iniDAT0
            // stays and is the offset that CalcAndSetDAT0 adds, for example 3 for CE and CE_AMUSE.
            switch (mSettings.PKG) {
                case PKG.CA:
                    mPROM.REGs["iniDAT0"].SetNextValue(1);
                    mPROM.REGs["DAT0"].SetNextValue(6);
                    break;
                case PKG.CB:
                    mPROM.REGs["iniDAT0"].SetNextValue(4);
                    mPROM.REGs["DAT0"].SetNextValue(5);
                    break;
                case PKG.CE:
                case PKG.CE_AMUSE:
                    mPROM.REGs["iniDAT0"].SetNextValue(3);
                    mPROM.REGs["DAT0"].SetNextValue(4);
                    break;
                case PKG.CG:
                case PKG.CG_AUTOMOTIVE:
                case PKG.CG_AMUSE:
                    mPROM.REGs["iniDAT0"].SetNextValue(1);
                    mPROM.REGs["DAT0"].SetNextValue(1);
                    break;
                case PKG.CJ:
                case PKG.CJ_AUTOMOTIVE:
                    mPROM.REGs["iniDAT0"].SetNextValue(1);
                    mPROM.REGs["DAT0"].SetNextValue(1);
                    break;
                default:
                    // An unlisted package throws after the PKG register itself has already been
                    // given its value.
                    throw new Exception("Out of PKG");
            }
        }

        #endregion

        #region Temperature

        /// <summary>
        /// Temperature setting
        /// </summary>
        private void SetTemperature() {
            // The enum's numeric value goes directly into OPE_TEMP, a 2-bit field in byte 10.
            mPROM.REGs["OPE_TEMP"].SetNextValue((uint)mSettings.Temperature);
        }

        #endregion

        #region Function

        /// <summary>
        /// Function setting
        /// </summary>
        /// <param name="isFirstProgram">true: first programming; false: later programming, checked against the current NVM data</param>
        private void SetFunction(bool isFirstProgram = false) {
            // For OE and ST, the current data must show SmartStop 1, ForceOE_ODIV 0 and SSON 0;
            // for NC it must show the reverse pattern 0, 1, 1. The first program skips this check.
            // When the check fails, only an error message is added: no register and no
            // mSettings.Function changes, and the method returns normally, so callers have to look
            // at ErrorWarning.
            switch (mSettings.GUIFunction) {
                case Function.OE:
                    if (isFirstProgram || ((mPROM.REGs["SmartStop"].Value == 1)
                                            && (mPROM.REGs["ForceOE_ODIV"].Value == 0)
                                            && (mPROM.REGs["SSON"].Value == 0))) {

                        // OE
                        mPROM.REGs["XOE_ST"].SetNextValueMode(0, "OE");

                        // Smart Stop
                        mPROM.REGs["SmartStop"].SetNextValueMode(1, "OE");
                        mPROM.REGs["ForceOE_ODIV"].SetNextValueMode(0, "OE");
                        mPROM.REGs["SSON"].SetNextValueMode(0, "OE");

                        // mSettings.Function changes only when the registers were set, so it
                        // records the function written, not just the GUIFunction choice.
                        mSettings.Function = Function.OE;
                    }
                    else {
                        // The message tells apart data holding the NC pattern and data matching
                        // neither pattern.
                        if ((mPROM.REGs["SmartStop"].Value == 0)
                                            && (mPROM.REGs["ForceOE_ODIV"].Value == 1)
                                            && (mPROM.REGs["SSON"].Value == 1)) {
                            ErrorWarning.AddErrorMessage("Cannot set the OE function. This NVM data is for NC, not OE or ST.");
                        }
                        else {
                            ErrorWarning.AddErrorMessage("Cannot set the OE function. This NVM data is not for OE, ST or NC.");
                        }
                    }
                    break;
                case Function.ST:
                    if (isFirstProgram || ((mPROM.REGs["SmartStop"].Value == 1)
                                            && (mPROM.REGs["ForceOE_ODIV"].Value == 0)
                                            && (mPROM.REGs["SSON"].Value == 0))) {

                        // ST
                        mPROM.REGs["XOE_ST"].SetNextValueMode(1, "ST");

                        // Smart Stop
                        mPROM.REGs["SmartStop"].SetNextValueMode(1, "ST");
                        mPROM.REGs["ForceOE_ODIV"].SetNextValueMode(0, "ST");
                        mPROM.REGs["SSON"].SetNextValueMode(0, "ST");

                        mSettings.Function = Function.ST;
                    }
                    else {
                        if ((mPROM.REGs["SmartStop"].Value == 0)
                                            && (mPROM.REGs["ForceOE_ODIV"].Value == 1)
                                            && (mPROM.REGs["SSON"].Value == 1)) {
                            ErrorWarning.AddErrorMessage("Cannot set the ST function. This NVM data is for NC, not OE or ST.");
                        }
                        else {
                            ErrorWarning.AddErrorMessage("Cannot set the ST function. This NVM data is not for OE, ST or NC.");
                        }
                    }
                    break;
                case Function.NC:
                    if (isFirstProgram || ((mPROM.REGs["SmartStop"].Value == 0)
                                            && (mPROM.REGs["ForceOE_ODIV"].Value == 1)
                                            && (mPROM.REGs["SSON"].Value == 1))) {

                        // NC
                        mPROM.REGs["XOE_ST"].SetNextValueMode(0, "NC");
                        // NC shares XOE_ST 0 with OE; these three registers, set to the reverse of
                        // the OE/ST pattern, are what set it apart.
                        mPROM.REGs["SmartStop"].SetNextValueMode(0, "NC");
                        mPROM.REGs["ForceOE_ODIV"].SetNextValueMode(1, "NC");
                        mPROM.REGs["SSON"].SetNextValueMode(1, "NC");

                        mSettings.Function = Function.NC;
                    }
                    else {
                        if ((mPROM.REGs["SmartStop"].Value == 1)
                            && (mPROM.REGs["ForceOE_ODIV"].Value == 0)
                            && (mPROM.REGs["SSON"].Value == 0)) {
                            ErrorWarning.AddErrorMessage("Cannot set the NC function. This NVM data is for OE or ST not NC.");
                        }
                        else {
                            ErrorWarning.AddErrorMessage("Cannot set the NC function. This NVM data is not for NC, OE or ST.");
                        }
                    }
                    break;
                case Function.SSON:
                    // SSON is refused with an exception rather than with an error message, unlike
                    // the mismatch cases above.
                    throw new Exception("This software doesn't support SSON setting");
                default:
                    throw new Exception("Out of defined Function settings");
            }
        }

        #endregion

        #region RiseFallTime

        /// <summary>
        /// RiseFallTime setting
        /// </summary>
        private void SetRiseFallTime() {
            // Each case writes a value and also sets that same single value as the register's
            // rule.
            var riseFallReg = mPROM.REGs["RiseFallSpeed"] as ListREG;

            switch (mSettings.RiseFallTime) {
                case RiseFallTime.Default:
                    // Default picks 7 above 40 and 3 at or below it, so it then matches Fast or G;
                    // for example, 40 gives 3 and 40.1 gives 7.
                    if (mSettings.OutputFrequency > 40) {
                        riseFallReg.SetNextValueMode(7, "Default");
                        riseFallReg.SetRuleValue(new uint[] { 7 });
                    } else {
                        riseFallReg.SetNextValueMode(3, "Default");
                        riseFallReg.SetRuleValue(new uint[] { 3 });
                    }
                    break;
                case RiseFallTime.Fast:
                    riseFallReg.SetNextValueMode(7, "Fast");
                    riseFallReg.SetRuleValue(new uint[] { 7 });
                    break;
                case RiseFallTime.Slow:
                    riseFallReg.SetNextValueMode(2, "Slow");
                    riseFallReg.SetRuleValue(new uint[] { 2 });
                    break;
                case RiseFallTime.D:
                    riseFallReg.SetNextValueMode(6, "D");
                    riseFallReg.SetRuleValue(new uint[] { 6 });
                    break;
                case RiseFallTime.E:
                    riseFallReg.SetNextValueMode(5, "E");
                    riseFallReg.SetRuleValue(new uint[] { 5 });
                    break;
                case RiseFallTime.F:
                    riseFallReg.SetNextValueMode(4, "F");
                    riseFallReg.SetRuleValue(new uint[] { 4 });
                    break;
                case RiseFallTime.G:
                    riseFallReg.SetNextValueMode(3, "G");
                    riseFallReg.SetRuleValue(new uint[] { 3 });
                    break;
                case RiseFallTime.H:
                    riseFallReg.SetNextValueMode(1, "H");
                    riseFallReg.SetRuleValue(new uint[] { 1 });
                    break;
                case RiseFallTime.J:
                    riseFallReg.SetNextValueMode(0, "J");
                    riseFallReg.SetRuleValue(new uint[] { 0 });
                    break;
                default:
                    // An unlisted setting throws before the register is changed.
                    throw new Exception("Out of define RiseFallSettings");
            }
        }

        #endregion

        #region LPFR1

        /// <summary>
        /// LPFR1 setting
        /// </summary>
        /// <param name="VCOfrequency">VCO frequency</param>
        private void SetLPFR1(double VCOfrequency) {
            // SG-8101 / SG-8018: LPFR1 is lowered to 1 when the VCO frequency is low

            if (mSettings.Model == Model.SG_9101) {
                mPROM.REGs["LPFR1"].SetNextValue(5);
            } // if (SG_9101)
            else {
                // At the boundary, 249.9 gives 1 and 250 gives 5; SG_9101 takes the branch above
                // and gets 5 whatever the VCO frequency.
                if (VCOfrequency < 250) {
                    mPROM.REGs["LPFR1"].SetNextValue(1);
                } // if
                else {
                    mPROM.REGs["LPFR1"].SetNextValue(5);
                } // else
            } // else
        } // SetLPFR1

        #endregion

        #region ASSY

        /// <summary>
        /// ASSY setting
        /// </summary>
        private void SetASSY() {
            // The enum's numeric value goes straight into the 2-bit ASSY field in byte 0.
            mPROM.REGs["ASSY"].SetNextValue((uint)mSettings.ASSY);
        }

        #endregion

        #region FREQ_PROG

        /// <summary>
        /// FREQ_PROG setting
        /// </summary>
        private void SetFREQ_PROG() {
            // Both build paths call this first. GetMemory4CSELSearchCore changes
            // mSettings.FREQ_PROG beforehand, so its flag decides the value written here.
            mPROM.REGs["FREQ_PROG"].SetNextValue((uint)mSettings.FREQ_PROG);
        }

        #endregion

        #region DAT0

        /// <summary>
        /// Calculates DAT0 from the output frequency and package and sets it
        /// </summary>
        private void CalcAndSetDAT0() {

            // fs holds the inclusive upper edge of each frequency band, and the other arrays give
            // the step added per band for each package family. The CJ and CG steps equal the band
            // index, CB and CA share the same steps, and CE differs from them only in its last
            // entry.
            double[] fs = new double[6]{10,42,74,106,138,170.00001};
            uint[] cjv = new uint[6]{0,1,2,3,4,5};
            uint[] cgv = new uint[6]{0,1,2,3,4,5};
            uint[] ce = new uint[6]{0,1,2,2,3,4};
            uint[] cbv = new uint[6]{0,1,2,2,3,3};
            uint[] cav = new uint[6]{0,1,2,2,3,3};

            int n = 0;
            // fmin is the exclusive lower edge of the current band and starts near 0.46.
            double fmin = 0.45999999999999996;

            // Walks the bands until fmin < f <= fs[n]. For example, 50 fails at n 0 and 1, then 42
            // < 50 <= 74 stops at n 2, while 42 itself stops at n 1. The loop breaks as soon as n
            // reaches 5 without testing that band, so any frequency above 138 ends in band 5, and
            // so does one at or below 0.46, because it fails every test.
            while ( !( (fmin < mSettings.OutputFrequency) && (mSettings.OutputFrequency <= fs[n]) ) ) {
                fmin = fs[n];
                n++;
                if (n == 5)
                {
                    break;
                }
            }

            // DAT0 is the package offset from iniDAT0 plus the band step. Example: CB at 50 gives
            // 4 + cbv[2] = 6. For MIVOLIX_DOG the offset is 0 and only the band step is used.
            uint inioffset = mSettings.FREQ_PROG == FREQ_PROG.MIVOLIX_DOG ? 0 : mPROM.REGs["iniDAT0"].Value;

            // Example: CJ at 150 lands in band 5, so DAT0 is 1 + 5 = 6 with iniDAT0 at 1, or 5
            // under MIVOLIX_DOG, whose offset is 0.
            if (mSettings.PKG == PKG.CA) {
                mPROM.REGs["DAT0"].SetNextValue(inioffset + cav[n]);
            }
            else if (mSettings.PKG == PKG.CB) {
                mPROM.REGs["DAT0"].SetNextValue(inioffset + cbv[n]);
            }
            else if ((mSettings.PKG == PKG.CE) || (mSettings.PKG == PKG.CE_AMUSE)) {
                mPROM.REGs["DAT0"].SetNextValue(inioffset + ce[n]);
            }
            else if ((mSettings.PKG == PKG.CG) || (mSettings.PKG == PKG.CG_AUTOMOTIVE) || (mSettings.PKG == PKG.CG_AMUSE)) {
                mPROM.REGs["DAT0"].SetNextValue(inioffset + cgv[n]);
            }
            else if ((mSettings.PKG == PKG.CJ) || (mSettings.PKG == PKG.CJ_AUTOMOTIVE)) {
                mPROM.REGs["DAT0"].SetNextValue(inioffset + cjv[n]);
            }
            else {
                // These branches cover the same packages as SetPKG; a package added there also
                // needs a branch here.
                throw new Exception("Out of defined PKG lineup");
            }
        } // CalcAndSetDAT0

        #endregion

        #region DA1T

        /// <summary>
        /// DA1T calculation
        /// </summary>
        /// <param name="freqTolerance">Frequency Tolerance</param>
        /// <param name="pkg">Package</param>
        /// <param name="temperature">Operating temperature</param>
        /// <returns>DA1T value</returns>
        private uint CalcDA1T(FreqTolerance freqTolerance, PKG pkg, Temperature temperature) {
            // diniDA1T is the distance of iniDA1T's current value from 62 and shifts the tolerance
            // base. Example: iniDA1T 60 gives -2, so ppm15 yields 60 and ppm20 yields 43.
            int diniDA1T = (int)mPROM.REGs["iniDA1T"].Value - 62;

            uint A = 0u;

            switch (freqTolerance) {
                case FreqTolerance.ppm15:
                    A = (uint)(62 + diniDA1T);
                    break;
                case FreqTolerance.ppm20:
                    A = (uint)(45 + diniDA1T);
                    break;
                case FreqTolerance.ppm50:
                    // ppm50 is adjusted by the offset only for CG_AUTOMOTIVE at m40p125, the
                    // package and temperature that also trigger the 0.99998 scaling in the CSEL
                    // search, where SG_8101 is required as well.
                    if (pkg == PKG.CG_AUTOMOTIVE && temperature == Temperature.m40p125) {
                        A = (uint)(45 + diniDA1T);
                    } else {
                        // Every other ppm50 case is a fixed 62 that ignores iniDA1T.
                        A = 62u;
                    }
                    break;
                case FreqTolerance.ppm100:
                    A = (uint)(45 + diniDA1T);
                    break;
                default:
                    throw new Exception("Out of Frequency Tolerance");
            }

            return A;
        } // CalcDA1T

        /// <summary>
        /// DA1T setting
        /// </summary>
        private void CalcAndSetDA1T() {
            // Reads tolerance, package and temperature from mSettings at call time, so the result
            // follows whatever mSettings holds then.
            mPROM.REGs["DA1T"].SetNextValue(CalcDA1T(mSettings.FreqTolerance, mSettings.PKG, mSettings.Temperature));
        } // CalcAndSetDA1T

        #endregion

        #region PROG_DATE

        /// <summary>
        /// PROG_DATE setting
        /// </summary>
        private void SetPROG_DATE() {
            // Stops on a clock that reads too early, before any date is stored; PROG_DATE is left
            // as it was.
            if (DateTime.Now.Year < 2016) {
                throw new Exception("Need to check system clock. Year seems to be lower than 2016 !!");
            }

            // Whole days since the epoch in local time, cut down to the 10-bit field by modulo
            // 1024. Example: 20000 days gives 20000 − 19 × 1024 = 544. The stored value wraps back
            // to 0 every 1024 days.
            int NowDate = (DateTime.Now - new DateTime(1970, 1, 1)).Days;
            mPROM.REGs["PROG_DATE"].SetNextValue((uint)(NowDate % 1024));
        }

        #endregion

        #region SS

        /// <summary>
        /// Spread spectrum setting
        /// </summary>
        private void SetSS() {
            if (mSettings.Model == Model.SG_9101) {
                double SSwidth;
                bool isLower;
                // Maps each spread type to a width in percent and to center or down spread; any
                // unlisted type falls to width 0 with center spread.
                switch (mSettings.SpreadType) {
                    case SPREAD_TYPE.CENTER_0D:
                        SSwidth = 0.05;
                        isLower = false;
                        break;
                    case SPREAD_TYPE.CENTER_0C:
                        SSwidth = 0.10;
                        isLower = false;
                        break;
                    case SPREAD_TYPE.CENTER_0B:
                        SSwidth = 0.15;
                        isLower = false;
                        break;
                    case SPREAD_TYPE.CENTER_0A:
                        SSwidth = 0.20;
                        isLower = false;
                        break;
                    case SPREAD_TYPE.CENTER_02:
                        SSwidth = 0.25;
                        isLower = false;
                        break;
                    case SPREAD_TYPE.CENTER_05:
                        SSwidth = 0.50;
                        isLower = false;
                        break;
                    case SPREAD_TYPE.CENTER_07:
                        SSwidth = 0.75;
                        isLower = false;
                        break;
                    case SPREAD_TYPE.CENTER_10:
                        SSwidth = 1.00;
                        isLower = false;
                        break;
                    case SPREAD_TYPE.CENTER_15:
                        SSwidth = 1.50;
                        isLower = false;
                        break;
                    case SPREAD_TYPE.CENTER_20:
                        SSwidth = 2.00;
                        isLower = false;
                        break;
                    case SPREAD_TYPE.CENTER_25:
                        SSwidth = 2.50;
                        isLower = false;
                        break;
                    case SPREAD_TYPE.CENTER_30:
                        SSwidth = 3.00;
                        isLower = false;
                        break;
                    case SPREAD_TYPE.DOWN_0C:
                        SSwidth = 0.05;
                        isLower = true;
                        break;
                    case SPREAD_TYPE.DOWN_0A:
                        SSwidth = 0.10;
                        isLower = true;
                        break;
                    case SPREAD_TYPE.DOWN_03:
                        SSwidth = 0.15;
                        isLower = true;
                        break;
                    case SPREAD_TYPE.DOWN_04:
                        SSwidth = 0.20;
                        isLower = true;
                        break;
                    case SPREAD_TYPE.DOWN_05:
                        SSwidth = 0.25;
                        isLower = true;
                        break;
                    case SPREAD_TYPE.DOWN_10:
                        SSwidth = 0.50;
                        isLower = true;
                        break;
                    case SPREAD_TYPE.DOWN_15:
                        SSwidth = 0.75;
                        isLower = true;
                        break;
                    case SPREAD_TYPE.DOWN_20:
                        SSwidth = 1.00;
                        isLower = true;
                        break;
                    case SPREAD_TYPE.DOWN_30:
                        SSwidth = 1.50;
                        isLower = true;
                        break;
                    case SPREAD_TYPE.DOWN_40:
                        SSwidth = 2.00;
                        isLower = true;
                        break;
                    case SPREAD_TYPE.DOWN_50:
                        SSwidth = 2.50;
                        isLower = true;
                        break;
                    case SPREAD_TYPE.DOWN_60:
                        SSwidth = 3.00;
                        isLower = true;
                        break;
                    default:
                        SSwidth = 0.00;
                        isLower = false;
                        break;

                }
                // Only a down spread moves the PLL target, to f × (1 − width/100); for example,
                // 0.50 at 100 gives 99.5. It recomputes from mSettings.OutputFrequency, so any
                // 0.99998 scaling the caller applied is dropped, while a center spread keeps the
                // caller's dividers.
                if (isLower) {
                    mFreqCalc.CalcPLLSettings(mSettings.OutputFrequency * (1.0 - SSwidth * 0.01));
                }
                // CalcSSparam reads mFreqCalc.N, so it must come after the recalculation above and
                // before the N adjustment below.
                uint SSparam = CalcSSparam(SSwidth, isLower);

                // _ODIV is rewritten because a down spread can change the divider. SS_EN_1 and
                // SS_EN_2 repeat what SetModel set for SG_9101.
                mPROM.REGs["_ODIV"].SetNextValue(mFreqCalc.ODIV_REG);
                mPROM.REGs["SS_EN_1"].SetNextValueMode(1, "SG-9101");
                mPROM.REGs["SS_EN_2"].SetNextValueMode(1, "SG-9101");
                // SS_RATE and SS_MODE take the enums' numeric values directly into their 2-bit
                // fields in byte 22.
                mPROM.REGs["SS_RATE"].SetNextValue((uint)mSettings.ModulationFrequency);
                mPROM.REGs["SS_MODE"].SetNextValue((uint)mSettings.ModulationProfile);
                mPROM.REGs["SS"].SetNextValue(SSparam);
                // Dividing by 4 drops the two low bits, which hold the down-spread flag and a
                // cleared bit, and the result indexes the profile's offset table; 13041, for
                // example, gives index 3260.
                uint SSparamtemp = SSparam / 4;
                double[] SSparamoffset = GetSSparamOffset(mSettings.ModulationProfile);
                // N is lowered by the offset divided by 2^19 (524288). NINT_REG and NFRAC_REG are
                // read only after this change, while _ODIV was taken before it.
                mFreqCalc.N -= SSparamoffset[SSparamtemp] / (Math.Pow(2, 19));
                mPROM.REGs["NINT"].SetNextValue(mFreqCalc.NINT_REG);
                mPROM.REGs["NFRAC"].SetNextValue(mFreqCalc.NFRAC_REG);
            }
        }

        /// <summary>
        /// Calc SSparam for Spread Spectrum
        /// </summary>
        /// <param name="SSwidthOrg">Spread width in percent</param>
        /// <param name="isDownSpread">Down-Spread: true, Center-Spread: false</param>
        private uint CalcSSparam(double SSwidthOrg, bool isDownSpread) {
            uint SSparam;
            Dictionary<MODULATION_PROFILE, double> compen;

            // Compensation factors depend on the width: up to 0.50, exactly 0.75, or anything
            // else. The exact comparison works because SetSS passes the literal 0.75. UNDEFINED
            // uses 1.0 in all three tables, and a profile missing from the dictionary makes the
            // indexer below throw KeyNotFoundException.
            if (SSwidthOrg <= 0.50) {
                compen = new Dictionary<MODULATION_PROFILE, double>() {
                    { MODULATION_PROFILE.UNDEFINED,     1.0 },
                    { MODULATION_PROFILE.TRIANGLE,      0.995 },
                    { MODULATION_PROFILE.HERSHEY_KISS,  0.995 },
                    { MODULATION_PROFILE.SINE,          0.995 } };
            }
            else if (SSwidthOrg == 0.75) {
                compen = new Dictionary<MODULATION_PROFILE, double>() {
                    { MODULATION_PROFILE.UNDEFINED,     1.0 },
                    { MODULATION_PROFILE.TRIANGLE,      0.985 },
                    { MODULATION_PROFILE.HERSHEY_KISS,  0.97 },
                    { MODULATION_PROFILE.SINE,          0.995 } };
            }
            else {
                compen = new Dictionary<MODULATION_PROFILE, double>() {
                    { MODULATION_PROFILE.UNDEFINED,     1.0 },
                    { MODULATION_PROFILE.TRIANGLE,      0.97 },
                    { MODULATION_PROFILE.HERSHEY_KISS,  0.94 },
                    { MODULATION_PROFILE.SINE,          0.985 } };
            }

            // Raw value = width/100 × N × 2^16 × factor. Example with N = 40, width 0.50 and
            // TRIANGLE: 0.005 × 40 × 65536 = 13107.2, and × 0.995 gives 13041.66.
            double SSparamTemp = SSwidthOrg * 0.01 * mFreqCalc.N * Math.Pow(2, 16);
            SSparamTemp = SSparamTemp * compen[mSettings.ModulationProfile];

            // UNDEFINED halves the value before flooring; the other profiles floor it directly, so
            // 13041.66 gives 13041.
            if (mSettings.ModulationProfile == MODULATION_PROFILE.UNDEFINED)
            {
                SSparam = (uint)Math.Floor(SSparamTemp / 2);
            }
            else
            {
                SSparam = (uint)Math.Floor(SSparamTemp);
            }

            // lower 2 bits cleared
            SSparam = SSparam & 0xFFFC;

            // down-spread flag in bit 0
            if (isDownSpread)
            { 
                // After the mask, 13041 (0x32F1) becomes 13040 (0x32F0), and a down spread makes
                // it 13041 again. Bit 1 is always 0, and the mask also drops anything above 16
                // bits.
                SSparam++;
            }

            return SSparam;
        } // CalcSSparam
        #endregion

        #endregion
    } // G9P21_FAMOS
} // PRONTO81
