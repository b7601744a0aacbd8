/*
 * Converts between product settings and a 24-byte register memory image for the SG_8101, SG_8018
 * and SG_9101 models, and reports on an image read back from a device. To write, a product name or
 * explicit enum values go into mSettings, and the core builders fill mPROM from there. To read,
 * Memory2RegValue loads mPROM, decodes the model and settings back into mSettings, and recomputes
 * frequencies in mFreqCalc. GetProductName, GetSuffix, DumpReg and the error-check properties then
 * read that shared state, so they reflect whichever write or read call ran last on the same
 * object. Instance builds a new object on every read, so a caller must keep one reference across a
 * sequence of calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace PRONTO81
{
    public partial class G9P21_FAMOS
    {

        /// <summary>
        /// Holds the selected or decoded product parameters. Model, PKG and Function each have a
        /// separate GUI copy, and the write paths set both copies.
        /// </summary>
        private G9P21_Settings mSettings;

        /// <summary>
        /// Register set and memory image. Reads go through REGs by name, and staged values only
        /// become current when ApplyNextValue2CurrentValue runs.
        /// </summary>
        private PROM mPROM;

        /// <summary>
        /// Holds the reference and output frequency computed by Memory2RegValue, which DumpReg
        /// later prints along with the divider register values.
        /// </summary>
        private G9P21_FrequencyCalculator mFreqCalc;

        /// <summary>
        /// Set only by Memory2RegValue. It is true only when the memory passed every blank check
        /// there, and GetProductName reads it to tag the name as a blank sample.
        /// </summary>
        private bool Blank4SecondWrite;

        /// <summary>
        /// Becomes true only when a parsed 8101 name had its two-letter suffix swapped through
        /// CustomSuffixReplace8101. Each 8101 name parse first resets it to false.
        /// </summary>
        private bool bSuffixReplace8101;
        /// <summary>
        /// Maps the two-letter group that follows "T" in an 8101 name to the group passed on to
        /// mSettings. With one entry, only "SP" is rewritten, and any other suffix passes through
        /// unchanged.
        /// </summary>
        private Dictionary<string, string> CustomSuffixReplace8101 = new Dictionary<string, string>()
        {
            { "SP", "BG" }
        };
        /// <summary>
        /// Holds the same pair as CustomSuffixReplace8101 in the opposite direction.
        /// </summary>
        private Dictionary<string, string> CustomSuffixReverse8101 = new Dictionary<string, string>()
        {
            { "BG", "SP" }
        };

        /// <summary>
        /// Private, so Instance is the only way outside code can get an object.
        /// </summary>
        private G9P21_FAMOS()
        {
            mPROM              = new PROM(24u);
            mFreqCalc          = new G9P21_FrequencyCalculator();
            mSettings          = new G9P21_Settings();
            Blank4SecondWrite  = false;
            bSuffixReplace8101 = false;
            // Runs last, after mPROM exists, because it fills the register set that every
            // REGs["..."] lookup in this class relies on.
            AddRegister();
        }

        public ErrorWarning ErrorWarning
        {
            get
            {
                // Merges the PROM's own findings with the settings check, with the without-GUI
                // flag false. ErrorCheck returns the same result.
                var Result = mPROM.ErrorWarning;
                mSettings.ErrorCheck(ref Result, false);
                return Result;
            }
        }

        /// <summary>
        /// Returns a newly constructed object on each access, with empty settings and a fresh PROM.
        /// Reading Instance twice gives two objects that share no state.
        /// </summary>
        public static G9P21_FAMOS Instance
        {
            get
            {
                return new G9P21_FAMOS();
            }
        }

        /// <summary>
        /// Stores every parameter into mSettings, setting the GUI copies to the same values, then
        /// builds the first-write image from those settings through GetMemory2FirstWriteCore.
        /// </summary>
        public byte[] GetMemory2FirstWrite(Model Model , PKG PKG , FreqTolerance FreqTolerance , Temperature Temperature , Function Function , RiseFallTime RiseFallTime , double OutputFrequency , ASSY ASSY , FREQ_PROG FREQ_PROG)
        {
            mSettings.Model          = Model;
            mSettings.GUIModel       = Model;
            mSettings.PKG            = PKG;
            mSettings.GUIPKG         = PKG;
            mSettings.Temperature    = Temperature;
            mSettings.FreqTolerance  = FreqTolerance;
            // Must come after Temperature and FreqTolerance are assigned, because it works from
            // those two settings.
            mSettings.SG9101TemperatureToFrequencyPrecision();
            mSettings.Function       = Function;
            mSettings.GUIFunction    = Function;
            mSettings.RiseFallTime   = RiseFallTime;
            mSettings.OutputFrequency= OutputFrequency;
            mSettings.ASSY           = ASSY;
            mSettings.FREQ_PROG      = FREQ_PROG;

            return GetMemory2FirstWriteCore();

        }

        /// <summary>
        /// Parses a product name instead of taking enum values. The 8101, 8018 and 9101 formats are
        /// tried in that order, and the first format that validates is used. It returns null when
        /// no format validates or when setting the name fails. ASSY and FREQ_PROG are stored before
        /// parsing, so they remain set even when null is returned.
        /// </summary>
        public byte[] GetMemory2FirstWrite(string ModelName, ASSY ASSY, FREQ_PROG FREQ_PROG)
        {
            mSettings.ASSY           = ASSY;
            mSettings.FREQ_PROG      = FREQ_PROG;
            bool SetResult = false;
            if (mSettings.IsValidProductName8101(ModelName))
            {
                // Custom suffix replace -S -take to bare
                bSuffixReplace8101 = false;
                string input_modelname = ModelName;
                // Same pattern and rewrite as SetProductName8101. Group 1 is "SG", any number of
                // hyphens, then "8101". Group 2 is the package code and group 3 the frequency.
                // Group 5 is the two letters after "T", and group 6 is the two or three letters
                // that follow.
                Match match = Regex.Match(input_modelname, @"^(SG-*8101)(CA|CB|CE|CG|CGA|CJ)[\s_]*(\d{1,3}([\.,]\d{1,6})*)[\s_]*MHz[\s_]*T([A-Z]{2})([A-Z]{2,3})");
                if (match.Success)
                {
                    string suffix8101 = match.Groups[5].Value;
                    if (CustomSuffixReplace8101.ContainsKey(suffix8101))
                    {
                        bSuffixReplace8101 = true;
                        suffix8101 = CustomSuffixReplace8101[suffix8101];
                        // Example: "SG-8101CA_25.000000MHz TSPGA" has group 5 equal to "SP", which
                        // maps to "BG". The name is rebuilt as "SG-8101CA 25.000000 MHz TBGGA",
                        // with separators normalized to single spaces and any text after group 6
                        // dropped.
                        input_modelname = $"{match.Groups[1].Value}{match.Groups[2].Value} {match.Groups[3].Value} MHz T{suffix8101}{match.Groups[6].Value}";
                    }
                }
                // When the pattern does not match, or the suffix has no mapping, the name is
                // passed on unchanged.
                SetResult        = mSettings.SetProductName8101(input_modelname);
            }
            else if (mSettings.IsValidProductName8018(ModelName))
            {
                SetResult        = mSettings.SetProductName8018(ModelName);
            }
            else if (mSettings.IsValidProductName9101(ModelName))
            {
                SetResult        = mSettings.SetProductName9101(ModelName);
            }

            if (SetResult)
            {

                return GetMemory2FirstWriteCore();

            }
            else
            {

                return null;

            }
        }

        /// <summary>
        /// Builds a first-write image with the output frequency fixed at 10.0, assembly set to
        /// PROG_AS_BLANK and frequency programming set to NOT_PROGRAMMED.
        /// </summary>
        public byte[] GetCorrectDeviceMemory(Model Model , PKG PKG , FreqTolerance FreqTolerance , Temperature Temperature , Function Function , RiseFallTime RiseFallTime)
        {
            return GetMemory2FirstWrite(Model , PKG, FreqTolerance , Temperature , Function , RiseFallTime , 10.0 , ASSY.PROG_AS_BLANK , FREQ_PROG.NOT_PROGRAMMED);
        }

        /// <summary>
        /// Sets only the GUI copies of model, package and function, then hands off to
        /// GetMemory4CSELSearch. The non-GUI Model and PKG are left as they were.
        /// </summary>
        public byte[] GetMemory4CSELSearchGUI(Model Model , PKG PKG , bool IsAuthorizedRep , FreqTolerance FreqTolerance , Temperature Temperature , Function Function , RiseFallTime RiseFallTime , double OutputFrequency , SPREAD_TYPE SpreadType , MODULATION_FREQUENCY ModulationFrequency , MODULATION_PROFILE ModulationProfile)
        {
            mSettings.GUIModel      = Model;
            mSettings.GUIPKG        = PKG;
            mSettings.GUIFunction   = Function;
            return GetMemory4CSELSearch(IsAuthorizedRep , FreqTolerance , Temperature , Function , RiseFallTime , OutputFrequency , SpreadType , ModulationFrequency , ModulationProfile);
        }

        /// <summary>
        /// Writes the search parameters into mSettings, with function stored only in GUIFunction,
        /// and then builds the image through GetMemory4CSELSearchCore.
        /// </summary>
        public byte[] GetMemory4CSELSearch(bool IsAuthorizedRep , FreqTolerance FreqTolerance , Temperature Temperature , Function Function , RiseFallTime RiseFallTime , double OutputFrequency , SPREAD_TYPE SpreadType , MODULATION_FREQUENCY ModulationFrequency , MODULATION_PROFILE ModulationProfile)
        {
            mSettings.Temperature = Temperature;
            mSettings.FreqTolerance = FreqTolerance;
            mSettings.SG9101TemperatureToFrequencyPrecision();
            mSettings.GUIFunction       = Function;
            mSettings.RiseFallTime      = RiseFallTime;
            mSettings.OutputFrequency   = OutputFrequency;
            mSettings.SpreadType        = SpreadType;
            mSettings.ModulationFrequency = ModulationFrequency;
            mSettings.ModulationProfile = ModulationProfile;
            return GetMemory4CSELSearchCore(IsAuthorizedRep);
        }

        /// <summary>
        /// Stages FIX_CSEL and clears TC_EN_2, then commits every register's staged value, not just
        /// these two. Values staged earlier, for example by SetAgency, are therefore committed here
        /// as well.
        /// </summary>
        public void RegisterCSEL(uint CSEL)
        {
            mPROM.REGs["FIX_CSEL"].SetNextValue(CSEL);
            mPROM.REGs["TC_EN_2"].SetNextValue (0);
            foreach(REG r in mPROM.REGs.Values)
            {
                r.ApplyNextValue2CurrentValue();
            }
        }

        /// <summary>
        /// Only stages the value through SetNextValue. It is committed when RegisterCSEL applies
        /// all staged values.
        /// </summary>
        public void SetAgency(uint AgencyCode)
        {
            mPROM.REGs["AGENCY"].SetNextValue(AgencyCode);
        }

        public uint GetAgency()
        {
            return mPROM.REGs["AGENCY"].Value;
        }

        /// <summary>
        /// Returns the image built from mPROM's current register values.
        /// </summary>
        public byte[] GetMemory4SGWriterII()
        {
            return mPROM.GetMem();
        }

        /// <summary>
        /// Decodes a memory image read from a device. The method returns false only for a wrong
        /// length or a missing PROM, and in those cases nothing is decoded. Every other input
        /// decodes and returns true, even when it fails the blank checks. An ASSY register outside
        /// 0–3 makes DecodeDUTModel throw after the registers are already loaded.
        /// </summary>
        public bool Memory2RegValue(byte[] Memory)
        {
            // Starts out true and is cleared by any failed check below, so the flag is true only
            // when all checks pass.
            Blank4SecondWrite = true;
            if ( Memory.Length != 24 )
            {
                Blank4SecondWrite = false;
                return false;
            }

            if ( mPROM == null )
            {
                Blank4SecondWrite = false;
                return false;
            }

            // These byte positions must all be zero for the image to count as blank. The loop does
            // not stop early, and a non-zero byte clears the flag without rejecting the image.
            int [] zeroaddr = { 1, 5, 6, 7, 8, 9, 10, 11, 16, 17, 18, 19, 20, 21, 22, 23 };
            foreach(int i in zeroaddr)
            {
                if ( Memory[i] != 0x0 )
                {
                    Blank4SecondWrite = false;
                }
            }

            mPROM.Memory2RegValue(Memory);

            // The model has to be decoded from the loaded registers before the frequency step
            // below, which picks its output value by model.
            mSettings.Model    = DecodeDUTModel();
            mSettings.GUIModel = mSettings.Model;

            mSettings.ASSY     = (ASSY)mPROM.REGs["ASSY"].Value;
            mSettings.PKG      = (PKG) mPROM.REGs["PKG"].Value ;
            mSettings.GUIPKG   = (PKG) mPROM.REGs["PKG"].Value ;

            // Function is decoded only for these two register combinations. In any other
            // combination, mSettings.Function keeps whatever value it had before.
            if (mPROM.REGs["SmartStop"].Value   == 0x1 & mPROM.REGs["ForceOE_ODIV"].Value == 0x0 & mPROM.REGs["SSON"].Value    == 0x0 )
            {
                mSettings.Function  = (Function)mPROM.REGs["XOE_ST"].Value;
            }
            else if (mPROM.REGs["SmartStop"].Value   == 0x0 & mPROM.REGs["ForceOE_ODIV"].Value == 0x1 & mPROM.REGs["SSON"].Value    == 0x1 & mPROM.REGs["XOE_ST"].Value == 0x0)
            {
                mSettings.Function  = Function.NC;
            }
            mSettings.Temperature    = (Temperature)mPROM.REGs["OPE_TEMP"].Value;
            mSettings.FREQ_PROG      = (FREQ_PROG)mPROM.REGs["FREQ_PROG"].Value;
            // Both of the next checks clear the flag on their own, so a blank sample also needs
            // the assembly state to be PROG_AS_BLANK and frequency programming to be
            // NOT_PROGRAMMED.
            if (mSettings.ASSY != ASSY.PROG_AS_BLANK)
            {
                Blank4SecondWrite = false;
            }
            if (mSettings.FREQ_PROG != FREQ_PROG.NOT_PROGRAMMED)
            {
                Blank4SecondWrite = false;
            }

            // The tolerance is not stored directly, so it is recovered by trying candidates until
            // CalcDA1T reproduces the DA1T register. The tolerances allowed for the decoded
            // temperature are tried first, then the four fixed ones. The first match wins, so
            // duplicates do no harm. If nothing matches, FreqTolerance is left at the last
            // candidate, ppm100.
            List<FreqTolerance> sortedTolerance = new List<FreqTolerance>();
            sortedTolerance.AddRange(mSettings.AllowedTolerance(mSettings.Temperature));
            sortedTolerance.AddRange(new FreqTolerance[] { FreqTolerance.ppm15 , FreqTolerance.ppm20 , FreqTolerance.ppm50 , FreqTolerance.ppm100 });
            foreach(FreqTolerance ft in sortedTolerance)
            {
                mSettings.FreqTolerance = ft;
                if (CalcDA1T(mSettings.FreqTolerance, mSettings.PKG, mSettings.Temperature) == mPROM.REGs["DA1T"].Value)
                {
                    break;
                }
            }
            // Slow when RiseFallSpeed is 2. It can become Fast further down for programmed
            // devices, and otherwise stays EstimatedAsDefault.
            mSettings.RiseFallTime   = RiseFallTime.EstimatedAsDefault;
            if (mPROM.REGs["RiseFallSpeed"].Value == 0x2)
            {
                mSettings.RiseFallTime   = RiseFallTime.Slow;
            }
            mSettings.ModulationFrequency = (MODULATION_FREQUENCY)mPROM.REGs["SS_RATE"].Value;
            mSettings.ModulationProfile   = (MODULATION_PROFILE)mPROM.REGs["SS_MODE"].Value;
            // The first write locks the initial PLL to an output of 11 for SG_8018 and 10 for the
            // other models. It must match the model decoded above, so the model has to be set before
            // this point.
            double OutputFrequency;
            if (mSettings.Model == Model.SG_8018)
            {
                OutputFrequency = 11 ;
            }
            else
            {
                OutputFrequency = 10 ;
            }
            // CalcOutputFrequency is called without a reference value, so this call runs first on
            // the same calculator.
            mFreqCalc.CalcReferenceFrequency(mPROM.REGs["iniODIV"].Value , mPROM.REGs["iniNINT"].Value , mPROM.REGs["iniNFRAC"].Value , OutputFrequency );
            // Only a frequency-programmed device has meaningful final-divider registers. For blank
            // parts, OutputFrequency, Fast rise/fall and spread settings are left as they were.
            if (mSettings.FREQ_PROG        != FREQ_PROG.NOT_PROGRAMMED)
            {
                mFreqCalc.CalcOutputFrequency(mPROM.REGs["_ODIV"].Value  , mPROM.REGs["NINT"].Value  , mPROM.REGs["NFRAC"].Value );
                if ( mSettings.Model == Model.SG_8101 & mSettings.PKG == PKG.CG_AUTOMOTIVE & mSettings.Temperature == Temperature.m40p125 & mSettings.FreqTolerance == FreqTolerance.ppm50)
                {
                    // In this single combination, the stored output is the computed frequency
                    // divided by 0.99998. For example, a computed 25.0 is stored as about 25.0005.
                    mSettings.OutputFrequency = mFreqCalc.OutputFrequency / 0.99998;
                }
                else
                {
                    mSettings.OutputFrequency = mFreqCalc.OutputFrequency;
                }

                // Fast is chosen only at 40.0 MHz or below with RiseFallSpeed equal to 7. At 40.0
                // exactly it still applies.
                if (mSettings.OutputFrequency <=40.0 && mPROM.REGs["RiseFallSpeed"].Value == 0x7)
                {
                    mSettings.RiseFallTime = RiseFallTime.Fast;
                }

                // The spread settings are reconstructed only when both enable bits are set. In
                // DecodeDUTModel, that bit pattern identifies SG_9101 for programmed parts.
                if (mPROM.REGs["SS_EN_1"].Value == 0x1 && mPROM.REGs["SS_EN_2"].Value == 0x1)
                {
                    InverseSS();
                }
            }

            return true;
        }

        public bool IsBlank4SecondWrite()
        {
            return this.Blank4SecondWrite;
        }

        /// <summary>
        /// Lists every date the PROG_DATE count could stand for if it wraps every 1024 days. A
        /// candidate is kept when its year falls between the lower bound and the current year. The
        /// list is empty if even the first candidate lies beyond the current year.
        /// </summary>
        public List<DateTime> PROG_DATE()
        {
            List<DateTime> Result = new List<DateTime>();
            DateTime StartDate    = new DateTime(1970,1,1);
            
            int period = 0;
            while(true)
            {
                // Example: a register value of 100 gives offsets of 100, 1124, 2148 and so on, in
                // days after the fixed start date.
                DateTime pDate = StartDate.AddDays(mPROM.REGs["PROG_DATE"].Value+1024 * period);
                if (pDate.Year >= 2016 && pDate.Year <= DateTime.Now.Year)
                {
                    Result.Add(pDate);
                }
                else if (pDate.Year > DateTime.Now.Year)
                {
                    // Candidates only grow later with each period, so the first one past the
                    // current year ends the search. This guarantees the loop finishes.
                    break;
                }
                ++period;
            }

            return Result;

        }

        /// <summary>
        /// Maps the ASSY value first: 0 gives NO_PROGRAM, 1 gives UNDEFINED, and 2 or 3 go on to
        /// register pattern matching. Any other value throws. A pattern that matches no model
        /// returns UNDEFINED.
        /// </summary>
        public Model DecodeDUTModel()
        {
            if (mPROM.REGs["ASSY"].Value == 0x0)
            {
                return Model.NO_PROGRAM;
            }
            else if (mPROM.REGs["ASSY"].Value == 0x1)
            {
                return Model.UNDEFINED;
            }
            else if (mPROM.REGs["ASSY"].Value == 0x2 || mPROM.REGs["ASSY"].Value == 0x3 )
            {
                // For devices without frequency programming, SS_EN_2 is ignored. The model is told
                // apart by TC_OFF, SS_EN_1 and the initial divider pair, with LUNA_CODE required
                // to be zero.
                if (mPROM.REGs["FREQ_PROG"].Value == 0x0)
                {
                    if (mPROM.REGs["LUNA_CODE"].Value == 0x0 && mPROM.REGs["TC_OFF"].Value  == 0x0 && mPROM.REGs["SS_EN_1"].Value == 0x0 && mPROM.REGs["iniNINT"].Value == 0x6 && mPROM.REGs["iniODIV"].Value == 0x4)
                    {
                        return Model.SG_8101;
                    }
                    else if (mPROM.REGs["LUNA_CODE"].Value == 0x0 && mPROM.REGs["TC_OFF"].Value  == 0x0 && mPROM.REGs["SS_EN_1"].Value == 0x1 && mPROM.REGs["iniNINT"].Value == 0x6 && mPROM.REGs["iniODIV"].Value == 0x4)
                    {
                        return Model.SG_9101;
                    }
                    else if (mPROM.REGs["LUNA_CODE"].Value == 0x0 && mPROM.REGs["TC_OFF"].Value  == 0x1 && mPROM.REGs["SS_EN_1"].Value == 0x0 && mPROM.REGs["iniNINT"].Value == 0x0 && mPROM.REGs["iniODIV"].Value == 0x3)
                    {
                        return Model.SG_8018;
                    }
                    else
                    {
                        return Model.UNDEFINED;
                    }
                }
                else
                {
                    // For frequency-programmed devices, the same patterns also require SS_EN_2 to
                    // equal SS_EN_1. A device with the two spread bits disagreeing decodes as
                    // UNDEFINED.
                    if (mPROM.REGs["LUNA_CODE"].Value == 0x0 && mPROM.REGs["TC_OFF"].Value  == 0x0 && mPROM.REGs["SS_EN_1"].Value == 0x0 && mPROM.REGs["SS_EN_2"].Value == 0x0 && mPROM.REGs["iniNINT"].Value == 0x6 && mPROM.REGs["iniODIV"].Value == 0x4)
                    {
                        return Model.SG_8101;
                    }
                    else if (mPROM.REGs["LUNA_CODE"].Value == 0x0 && mPROM.REGs["TC_OFF"].Value  == 0x0 && mPROM.REGs["SS_EN_1"].Value == 0x1 && mPROM.REGs["SS_EN_2"].Value == 0x1 && mPROM.REGs["iniNINT"].Value == 0x6 && mPROM.REGs["iniODIV"].Value == 0x4)
                    {
                        return Model.SG_9101;
                    }
                    else if (mPROM.REGs["LUNA_CODE"].Value == 0x0 && mPROM.REGs["TC_OFF"].Value  == 0x1 && mPROM.REGs["SS_EN_1"].Value == 0x0 && mPROM.REGs["SS_EN_2"].Value == 0x0  && mPROM.REGs["iniNINT"].Value == 0x0 && mPROM.REGs["iniODIV"].Value == 0x3)
                    {
                        return Model.SG_8018;
                    }
                    else
                    {
                        return Model.UNDEFINED;
                    }
                }
            }

            // Reached only for ASSY values outside 0–3, since every branch above returns.
            throw new Exception("Not defined ASSY register value");

        }

        public bool IsValidProductName(string ProductName)
        {
            return mSettings.IsValidProductName(ProductName);
        }

        /// <summary>
        /// Parses the name the same way as the 8101 branch of the name-based GetMemory2FirstWrite,
        /// but only sets the settings and does not build an image.
        /// </summary>
        public bool SetProductName8101(string ProductName)
        {
            // Custom suffix replace -S -take to bare
            bSuffixReplace8101 = false;
            string input_modelname = ProductName;
            Match match = Regex.Match(input_modelname, @"^(SG-*8101)(CA|CB|CE|CG|CGA|CJ)[\s_]*(\d{1,3}([\.,]\d{1,6})*)[\s_]*MHz[\s_]*T([A-Z]{2})([A-Z]{2,3})");
            if (match.Success)
            {
                string suffix8101 = match.Groups[5].Value;
                if (CustomSuffixReplace8101.ContainsKey(suffix8101))
                {
                    bSuffixReplace8101 = true;
                    suffix8101 = CustomSuffixReplace8101[suffix8101];
                    input_modelname = $"{match.Groups[1].Value}{match.Groups[2].Value} {match.Groups[3].Value} MHz T{suffix8101}{match.Groups[6].Value}";
                }
            }
            return mSettings.SetProductName8101(input_modelname);
        }

        public bool SetProductName8018(string ProductName)
        {
            return mSettings.SetProductName8018(ProductName);
        }

        public bool SetProductName9101(string ProductName)
        {
            return mSettings.SetProductName9101(ProductName);
        }

        /// <summary>
        /// Returns "Undefined" for models other than the three known ones. A blank sample gets
        /// "BlankSample" appended to its only name. Otherwise, a name ending in "A" may gain a "B"
        /// variant, and the list is returned sorted.
        /// </summary>
        public List<string> GetProductName()
        {
            List<string> Result = new List<string>();
            List<string> NextResult = new List<string>();
            switch(mSettings.Model)
            {
                case Model.SG_8101:
                    Result.Add( GetProductName8101() );
                    break;
                case Model.SG_8018:
                    Result.Add( GetProductName8018 () );
                    break;
                case Model.SG_9101:
                    Result.Add( GetProductName9101() );
                    break;
                default:
                    Result.Add("Undefined");
                    break;
            }
            if (IsBlank4SecondWrite())
            {
                Result[0] += "BlankSample";
            }
            else
            {
                NextResult.Clear();
                foreach(string sResult in Result)
                {
                    // Adds the "B" variant only when the rise/fall time was estimated rather than
                    // decoded and the output is above 40.0 MHz. For example, "...A" at 50 MHz
                    // yields both "...A" and "...B".
                    if (mSettings.RiseFallTime == RiseFallTime.EstimatedAsDefault && sResult.Substring(sResult.Length-1,1) == "A" && mSettings.OutputFrequency > 40.0 )
                    {
                        NextResult.Add( sResult.Substring(0 , sResult.Length-1) + "B" );
                    }
                }
                // Sorting puts the original "A" name ahead of its "B" variant.
                Result.AddRange(NextResult);
                Result.Sort();
            }

            return Result;
        }

        /// <summary>
        /// Returns an empty string for NO_PROGRAM, UNDEFINED or any other unlisted model.
        /// </summary>
        public string GetSuffix()
        {
            switch(mSettings.Model)
            {
                case Model.SG_8101:
                    return GetSuffix8101();
                case Model.SG_8018:
                    return GetSuffix8018();
                case Model.SG_9101:
                    return GetSuffix9101();
                default:
                    return "";
            }

        }

        public ErrorWarning ErrorCheck
        {
            get
            {
                ErrorWarning Result = mPROM.ErrorWarning;
                mSettings.ErrorCheck(ref Result , false);
                return Result;
            }
        }

        /// <summary>
        /// Same as ErrorCheck, but passes true for the without-GUI flag to the settings check.
        /// </summary>
        public ErrorWarning ErrorCheckWithoutGUI
        {
            get
            {
                ErrorWarning Result = mPROM.ErrorWarning;
                mSettings.ErrorCheck(ref Result , true);
                return Result;
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing file at filePath. Disposing the writer flushes the
        /// text before the stream closes.
        /// </summary>
        public void GenerateSpecFile(string SpecNo , string filePath , byte[] Memory)
        {
            using( var fs = new FileStream( filePath , FileMode.Create ) )
            {
                using( var  sw = new System.IO.StreamWriter(fs))
                {
                    // An error while building or writing the text is passed on to the caller. The
                    // file, already created, may be left empty or partly written.
                    sw.Write(this.SpecFile(SpecNo,Memory));
                }
            }
            return;
        }

        public string[] DumpReg()
        {
            // Sets the order of the register table in the dump. Each name must exist in
            // mPROM.REGs, or the lookup throws.
            List<string> regname = new List<string>() { "ASSY"
                                                ,       "ErrCor"
                                                ,       "TC_OFF"
                                                ,       "VFIL_MODE"
                                                ,       "SmartStop"
                                                ,       "ForceOE_ODIV"
                                                ,       "SSON"
                                                ,       "FREQ_PROG"
                                                ,       "XOE_ST"
                                                ,       "OE_XEnPUP"
                                                ,       "WeakPDN"
                                                ,       "RiseFallSpeed"
                                                ,       "EN_LockDetect"
                                                ,       "iniDA3T"
                                                ,       "iniDA1T"
                                                ,       "iniDAT0"
                                                ,       "DACG"
                                                ,       "DA3T"
                                                ,       "DA1T"
                                                ,       "DAT0"
                                                ,       "VCOKV"
                                                ,       "ICP"
                                                ,       "FDBIAS"
                                                ,       "CP_BLEED"
                                                ,       "LPFC2"
                                                ,       "LPFC3"
                                                ,       "LPFC4"
                                                ,       "LPFR1"
                                                ,       "LPFR3"
                                                ,       "LPFR4"
                                                ,       "LUNA_CODE"
                                                ,       "SS_EN_1"
                                                ,       "iniODIV"
                                                ,       "iniNINT"
                                                ,       "iniNFRAC"
                                                ,       "TC_EN_2"
                                                ,       "SS_EN_2"
                                                ,       "_ODIV"
                                                ,       "NINT"
                                                ,       "NFRAC"
                                                ,       "SS"
                                                ,       "SS_MODE"
                                                ,       "SS_RATE"
                                                ,       "SSON1"
                                                ,       "SSON2"
                                                ,       "FIX_CSEL"
                                                ,       "AGENCY"
                                                ,       "OPE_TEMP"
                                                ,       "PKG"
                                                ,       "PROG_DATE"
                                                };
            // Has 24 entries, one label per byte of the memory image and printed in the same
            // order. The byte loop indexes this table by memory position, so it relies on GetMem
            // returning no more than 24 bytes.
            byte [] regaddr = {    0
                           ,       4
                           ,     128
                           ,     132
                           ,     136
                           ,     140
                           ,     144
                           ,     148
                           ,     152
                           ,     156
                           ,     160
                           ,     164
                           ,     168
                           ,     172
                           ,     176
                           ,     180
                           ,     184
                           ,     188
                           ,     192
                           ,     196
                           ,     200
                           ,     204
                           ,     208
                           ,     212
                           };
            List<string> dumpResult = new List<string>();
            dumpResult.Add("--- Start of dump -------------------------------");
            dumpResult.Add(string.Format("Assembly:               {0}",mSettings.ASSY.ToString()));
            dumpResult.Add(string.Format("Frequency Programming:  {0}",mSettings.FREQ_PROG.ToString()));
            // For a blank assembly, the model and register sections are skipped, but the raw bytes
            // and error summary are still printed.
            if ( mSettings.ASSY == ASSY.PROG_AS_BLANK )
            {
                dumpResult.Add("This device is not programmed any data");
            }
            else
            {
                dumpResult.Add("----------------------------------");
                dumpResult.Add(string.Format("Model:                  {0}",mSettings.Model.ToString()));
                dumpResult.Add(string.Format("PKG:                    {0}",mSettings.PKG.ToString())  );
                // Without frequency programming, only the reference frequency from Memory2RegValue
                // is meaningful, so output and divider values are left out.
                if (mSettings.FREQ_PROG        == FREQ_PROG.NOT_PROGRAMMED)
                {
                    dumpResult.Add(string.Format("Reference Freq [MHz]:   {0:F9}",this.mFreqCalc.ReferenceFrequency));
                    dumpResult.Add("----------------------------------");
                }
                else
                {
                    dumpResult.Add(string.Format("Output Frequency [MHz]: {0:F6}",mSettings.OutputFrequency));
                    dumpResult.Add(string.Format("Suffix:                 {0}",GetSuffix()));

                    if (mSettings.Model == Model.NO_PROGRAM)
                    {
                        dumpResult.Add(string.Format("Assembly:               {0}",mSettings.ASSY.ToString()));
                        dumpResult.Add(string.Format("This device is not programmed"));
                    }
                    else if (mSettings.Model == Model.SG_8101 || mSettings.Model == Model.SG_8018)
                    {
                        dumpResult.Add("Voltage Range:          T (1.8 ~ 3.3 V Typ)");
                        dumpResult.Add(string.Format("Frequency Tolerance:    {0}",mSettings.FreqTolerance.ToString() ));
                        dumpResult.Add(string.Format("Temperature Range:      {0}",mSettings.Temperature.ToString()   ) );
                        dumpResult.Add(string.Format("Function:               {0}",mSettings.Function.ToString()      ));
                        dumpResult.Add(string.Format("Rise/Fall speed:        {0}",mSettings.RiseFallTime.ToString()  ) );
                    }
                    else if (mSettings.Model == Model.SG_9101 )
                    {
                        dumpResult.Add(string.Format("Modulation Type:        {0}",mSettings.SpreadType.ToString())   );
                        dumpResult.Add(string.Format("Function:               {0}",mSettings.Function.ToString()      ));
                        dumpResult.Add(string.Format("Temperature Range:      {0}",mSettings.Temperature.ToString()   ) );
                        dumpResult.Add(string.Format("Modulation Frequency:   {0}",mSettings.ModulationFrequency.ToString()));
                        dumpResult.Add(string.Format("Modulation Profile:     {0}",mSettings.ModulationProfile.ToString()));
                        dumpResult.Add(string.Format("Rise/Fall speed:        {0}",mSettings.RiseFallTime.ToString()  ) );
                    }
                    else
                    {
                        dumpResult.Add("This device is undefined");
                    }
                    dumpResult.Add("----------------------------------");
                    dumpResult.Add(string.Format("Reference Freq [MHz]:   {0:F9}",this.mFreqCalc.ReferenceFrequency));
                    dumpResult.Add(string.Format("Output Freq [MHz]:      {0:F9}",this.mFreqCalc.OutputFrequency));

                    dumpResult.Add(string.Format("N:                      {0:F9}",this.mFreqCalc.N));
                    dumpResult.Add(string.Format("ODIV_REG:               0x{0:X}",this.mFreqCalc.ODIV_REG));
                    dumpResult.Add(string.Format("NINT_REG:               0x{0:X}",this.mFreqCalc.NINT_REG));
                    dumpResult.Add(string.Format("NFRAC_REG:              0x{0:X}",this.mFreqCalc.NFRAC_REG));

                    dumpResult.Add("----------------------------------");
                    foreach(DateTime dt in this.PROG_DATE())
                    {
                        dumpResult.Add(string.Format("Program Date(s):        {0}",dt.ToString("yyyy-MM-dd")));
                    }
                    dumpResult.Add("----------------------------------");
                }
                foreach(string rn in regname)
                {
                    // Prints each register as name, decimal and hex value, and operation mode. For
                    // example, NINT with value 26 prints "NINT,0d26,0x1A," followed by its mode.
                    // Any name containing "_ODIV" is printed without the underscore.
                    dumpResult.Add(
                                   string.Format("{0},0d{1},0x{1:X},{2}"
                                                 , rn.Replace("_ODIV","ODIV")
                                                 , this.mPROM.REGs[rn].Value
                                                 , this.mPROM.REGs[rn].OperationMode
                                                 )
                                  );
                }
                dumpResult.Add("----------------------------------");
            }
            byte [] MEM = mPROM.GetMem();
            for(int i = 0 ; i < MEM.Length ; i++)
            {
                // Prints two upper-case hex digits for the address and for the byte. For example,
                // address 128 holding 5 prints as "80,05".
                dumpResult.Add( string.Format("{0:X02},{1:X02}" , regaddr[i] , MEM[i])  );
            }
            dumpResult.Add("----------------------------------");
            // Uses the GUI-aware check, the same as the ErrorWarning property.
            ErrorWarning EW = this.ErrorCheck;
            dumpResult.Add( string.Format("{0} Errors, {1} Warnings" , EW.CountError , EW.CountWarning) );
            foreach(string err in EW.ErrorMessage)
            {
                dumpResult.Add(err);
            }
            foreach(string wrn in EW.WarningMessage)
            {
                dumpResult.Add(wrn);
            }
            dumpResult.Add("--- End of Dump -------------------------------");
            dumpResult.Add("");

            return dumpResult.ToArray();
        }

    }
}
