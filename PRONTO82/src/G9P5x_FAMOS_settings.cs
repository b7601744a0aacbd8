/*
 * Holds one product configuration as enum properties plus an output frequency in MHz, and checks
 * it against fixed tables of allowed packages and tolerance/temperature pairs built in the
 * constructor. Properties can be set one by one and then checked with CheckParameter, or filled
 * from a product name: SetProductName picks the 8201 or 8200 pattern, and the matching
 * SetProductName8xxx splits the regex groups, converts each piece with the lookup helpers, then
 * calls CheckParameter. All of these methods write to one shared ErrorWarning object, which
 * CheckParameter and a failed name check clear before adding messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PRONTO82
{
    public enum Model : int
    {
        SG8201 = 0,
        SG8200,
        SG_CBN,
        SG_CBA,
        UNDEFINED
    }
    /// <summary>
    /// CJ_AUTOMOTIVE and UNDEFINED lie past the three-bit codes 0 to 7 that the other packages use.
    /// </summary>
    public enum PKG : uint
    {
        CA = 0b000,
        CB = 0b001,
        CE = 0b010,
        CE_AMUSE = 0b011,
        CG = 0b100,
        CG_AUTOMOTIVE = 0b101,
        CG_AMUSE = 0b110,
        CJ = 0b111,
        CJ_AUTOMOTIVE = 0b001_000,
        UNDEFINED = 0b001_001,
    }
    public enum FreqTolerance : int
    {
        ppm15 = 0,
        ppm20,
        ppm25,
        ppm50,
        ppm100,
        UNDEFINED,
    }
    /// <summary>
    /// UNDEFINED takes the next value, 4, outside the two-bit codes of the four ranges.
    /// </summary>
    public enum Temperature : uint
    {
        m40p125 = 0b00,
        m40p105 = 0b01,
        m40p85 = 0b10,
        m20p70 = 0b11,
        UNDEFINED,
    }
    /// <summary>
    /// The value 2 has no member; UNDEFINED is 6.
    /// </summary>
    public enum Function : uint
    {
        OE = 0,
        XST = 1,
        SSON = 3,
        XOE = 4,
        ST = 5,
        UNDEFINED = 6,
    }
    /// <summary>
    /// UNDEFINED is set well apart from the real entries, which run from 0 to 6.
    /// </summary>
    public enum XTAL : int
    {
        X900_52M_NoIBF = 0,
        X1400_38p4_IBF,
        X1400_39p0625_IBF,
        X1400_49p152_IBF,
        X1400_50_IBF,
        X900_48p5_NoIBF,
        X1400_40_IBF,
        UNDEFINED = 100,
    }
    /// <summary>
    /// CheckParameter warns only for the four codes 0 to 3; Default and UNDEFINED pass with no
    /// warning.
    /// </summary>
    public enum RiseFallTime : uint
    {
        Default = 0b100,
        Fastest = 0b011,
        Faster = 0b010,
        Slower = 0b001,
        Slowest = 0b000,
        UNDEFINED = 5,
    }

    internal class G9P51_Settings
    {
        /// <summary>
        /// Both limits are inclusive in CheckParameter: 1.2 and 170 pass, 170.5 fails.
        /// </summary>
        public const double MIN_OUT_FREQ_MHZ = 1.2; //!< Minimum output frequency
        public const double MAX_OUT_FREQ_MHZ = 170; //!< Maximum output frequency

        /// <summary>
        /// One allowed pairing of frequency tolerance and temperature range; CheckParameter accepts
        /// the settings only when both fields equal those of some pair listed for the model.
        /// </summary>
        internal class TolerancePair
        {
            internal FreqTolerance freq_tolerance;
            internal Temperature temperature;
            public TolerancePair(FreqTolerance freq_tolerance, Temperature temperature)
            {
                this.freq_tolerance = freq_tolerance;
                this.temperature = temperature;
            }
        }

        public Model Model { get; set; }
        public PKG PKG { get; set; }
        public Function Function { get; set; }
        public RiseFallTime RiseFallTime { get; set; }
        public FreqTolerance FreqTolerance { get; set; }
        public Temperature Temperature { get; set; }
        public double OutputFrequency { get; set; }
        /// <summary>
        /// Created once in the constructor and never replaced; the checking methods clear and
        /// refill this same object.
        /// </summary>
        public ErrorWarning ErrorWarning { get; }

        /// <summary>
        /// Allowed tolerance/temperature pairs per model for packages that are not automotive.
        /// </summary>
        private Dictionary<Model, TolerancePair[]> TolerancePairDictionary;
        /// <summary>
        /// Used instead of the table above when PKG is CG_AUTOMOTIVE or CJ_AUTOMOTIVE; it lists
        /// only SG8201, so any other model with one of those packages fails the tolerance check.
        /// </summary>
        private Dictionary<Model, TolerancePair[]> TolerancePairDictionary_for_Auto;
        /// <summary>
        /// Packages per model when CheckParameter allows automotive ones; SG_CBA is in neither
        /// package table, so it always fails the package check.
        /// </summary>
        private Dictionary<Model, PKG[]> PackageDictionary;
        /// <summary>
        /// The same models with the automotive packages removed.
        /// </summary>
        private Dictionary<Model, PKG[]> PackageDictionary_without_Auto;
        /// <summary>
        /// X1400_40_IBF is not listed, so CheckValidXTAL rejects its value 6.
        /// </summary>
        private XTAL[] ValidXTAL;

        /// <summary>
        /// Every enum property starts as UNDEFINED and OutputFrequency at 10, inside the allowed
        /// range. A fresh instance therefore fails CheckParameter with two errors, Model undefined
        /// (which also skips the package and tolerance checks) and Function undefined; RiseFallTime
        /// UNDEFINED matches no case, so no warning is added.
        /// </summary>
        public G9P51_Settings()
        {
            Model = Model.UNDEFINED;
            PKG = PKG.UNDEFINED;
            Function = Function.UNDEFINED;
            RiseFallTime = RiseFallTime.UNDEFINED;
            FreqTolerance = FreqTolerance.UNDEFINED;
            Temperature = Temperature.UNDEFINED;
            OutputFrequency = 10;
            ErrorWarning = new ErrorWarning();
            ValidXTAL = new XTAL[]
            {
                XTAL.X900_52M_NoIBF,
                XTAL.X1400_38p4_IBF,
                XTAL.X1400_39p0625_IBF,
                XTAL.X1400_49p152_IBF,
                XTAL.X1400_50_IBF,
                XTAL.X900_48p5_NoIBF,
            };

            TolerancePairDictionary = new Dictionary<Model, TolerancePair[]>()
            {
                {
                    Model.SG8200,
                    new TolerancePair[]
                    {
                        new TolerancePair(FreqTolerance.ppm50, Temperature.m40p125)
                    }
                },

                {
                    Model.SG8201,
                    new TolerancePair[]
                    {
                        new TolerancePair(FreqTolerance.ppm15, Temperature.m40p105),
                        new TolerancePair(FreqTolerance.ppm25, Temperature.m40p125)
                    }
                },

                {
                    Model.SG_CBN,
                    new TolerancePair[]
                    {
                        new TolerancePair(FreqTolerance.ppm15, Temperature.m40p105),
                        new TolerancePair(FreqTolerance.ppm25, Temperature.m40p125),
                        new TolerancePair(FreqTolerance.ppm50, Temperature.m40p125)
                    }
                }
            };

            TolerancePairDictionary_for_Auto = new Dictionary<Model, TolerancePair[]>()
            {
                {
                    Model.SG8201,
                    new TolerancePair[]
                    {
                        new TolerancePair(FreqTolerance.ppm15, Temperature.m40p105),
                        new TolerancePair(FreqTolerance.ppm25, Temperature.m40p125),
                        new TolerancePair(FreqTolerance.ppm50, Temperature.m40p125)
                    }
                },
            };

            PackageDictionary = new Dictionary<Model, PKG[]>()
            {
                {
                    Model.SG8200,
                    new PKG[]
                    {
                        PKG.CG,
                        PKG.CJ,
                    }
                },

                {
                    Model.SG8201,
                    new PKG[]
                    {
                        PKG.CG,
                        PKG.CG_AUTOMOTIVE,
                        PKG.CJ,
                        PKG.CJ_AUTOMOTIVE,
                    }
                },

                {
                    Model.SG_CBN,
                    new PKG[]
                    {
                        PKG.CG,
                        PKG.CJ,
                    }
                }
            };

            PackageDictionary_without_Auto = new Dictionary<Model, PKG[]>()
            {
                {
                    Model.SG8200,
                    new PKG[]
                    {
                        PKG.CG,
                        PKG.CJ,
                    }
                },

                {
                    Model.SG8201,
                    new PKG[]
                    {
                        PKG.CG,
                        PKG.CJ,
                    }
                },

                {
                    Model.SG_CBN,
                    new PKG[]
                    {
                        PKG.CG,
                        PKG.CJ,
                    }
                }
            };
        }

        /// <summary>
        /// Runs every check in turn instead of stopping at the first failure, so all problems land
        /// in ErrorWarning together. Only errors make it return false; rise/fall warnings leave the
        /// result true. bAutoProductEnable chooses only the package table; the tolerance table is
        /// chosen from PKG.
        /// </summary>
        public bool CheckParameter(bool bAutoProductEnable = true)
        {
            bool bRet = true;

            // Clearing first keeps messages from earlier calls out of this result.
            this.ErrorWarning.Clear();

            // Check Model is set
            if (Model == Model.UNDEFINED)
            {
                this.ErrorWarning.AddErrorMessage("Error: Model is not defined.");
                bRet = false;
            }

            // Check Package and Model are available
            if (Model != Model.UNDEFINED)
            {
                bool bValidFlag = false;
                Dictionary<Model, PKG[]> PackageDictionaryTarget;

                // With the flag false, CG_AUTOMOTIVE and CJ_AUTOMOTIVE are rejected for every
                // model.
                if (bAutoProductEnable)
                {
                    PackageDictionaryTarget = PackageDictionary;
                }
                else
                {
                    PackageDictionaryTarget = PackageDictionary_without_Auto;
                }

                // A model missing from the table leaves bValidFlag false and so counts as an
                // invalid package.
                if (PackageDictionaryTarget.ContainsKey(Model))
                {
                    foreach (PKG validPkg in PackageDictionaryTarget[Model])
                    {
                        if (validPkg == PKG)
                        {
                            bValidFlag = true;
                            break;
                        }
                    }
                }

                if (!bValidFlag)
                {
                    this.ErrorWarning.AddErrorMessage("Error: This package for this model is not available.");
                    bRet = false;
                }
            }

            // Check frequency tolerance and operating temperature are not set invalid value.
            if (Model != Model.UNDEFINED)
            {
                bool bValidFlag = false;

                Dictionary<Model, TolerancePair[]> TolerancePairDictionaryTarget;
                // For example SG8201 with ppm50 and m40p125 passes with CG_AUTOMOTIVE but fails
                // with CG, since only the automotive table holds that pair for SG8201.
                if ((PKG == PKG.CG_AUTOMOTIVE) || (PKG == PKG.CJ_AUTOMOTIVE))
                {
                    TolerancePairDictionaryTarget = TolerancePairDictionary_for_Auto;
                }
                else
                {
                    TolerancePairDictionaryTarget = TolerancePairDictionary;
                }

                if (TolerancePairDictionaryTarget.ContainsKey(Model))
                {
                    foreach (TolerancePair validPair in TolerancePairDictionaryTarget[Model])
                    {
                        if ((validPair.freq_tolerance == FreqTolerance) & (validPair.temperature == Temperature))
                        {
                            bValidFlag = true;
                            break;
                        }
                    }
                }

                if (!bValidFlag)
                {
                    this.ErrorWarning.AddErrorMessage("Error: This combination of the frequency tolerance and the temperature range is not valid.");
                    bRet = false;
                }
            }


            // Check if Output Frequency is set a valid value.
            if ((OutputFrequency < MIN_OUT_FREQ_MHZ) || (OutputFrequency > MAX_OUT_FREQ_MHZ))
            {
                this.ErrorWarning.AddErrorMessage("Error: This output frequency is out of range.");
                bRet = false;
            }

            // Check if Function is set
            if (Function == Function.UNDEFINED)
            {
                this.ErrorWarning.AddErrorMessage("Error: Function is not defined.");
                bRet = false;
            }

            // Check if Tr/Tf suits the output frequency.
            switch(RiseFallTime)
            {
                // Each code fits a frequency band: Slowest up to 50, Slower above 50 up to 75,
                // Faster above 75 up to 125, Fastest above 125. Outside its band a code only adds
                // a warning.
                case RiseFallTime.Fastest:
                    // The bound sits just above 125, so 125 itself warns for Fastest, in line with
                    // the Faster band that ends at 125 inclusive; 130 gives no warning.
                    if(OutputFrequency < 125.0000001)
                    {
                        this.ErrorWarning.AddWarningMessage("Warning: Tr/Tf=B may too fast.");
                    }
                    break;
                case RiseFallTime.Faster:
                    // For example 100 is normal here, while 75 and 130 each warn.
                    if((OutputFrequency <= 125) && (OutputFrequency > 75))
                    {
                        // Normal
                    }
                    else
                    {
                        this.ErrorWarning.AddWarningMessage("Warning: Tr/Tf=C may not suitable.");
                    }
                    break;
                case RiseFallTime.Slower:
                    if ((OutputFrequency <= 75) && (OutputFrequency > 50))
                    {
                        // Normal
                    }
                    else
                    {
                        this.ErrorWarning.AddWarningMessage("Warning: Tr/Tf=D may not suitable.");
                    }
                    break;
                case RiseFallTime.Slowest:
                    if (OutputFrequency <= 50)
                    {
                        // Normal
                    }
                    else
                    {
                        this.ErrorWarning.AddWarningMessage("Warning: Tr/Tf=E may not suitable.");
                    }
                    break;
            }

            return bRet;
        }

        /// <summary>
        /// Compares the integer with each entry of ValidXTAL in turn; 6, 100 and any value not in
        /// the list return false.
        /// </summary>
        public bool CheckValidXTAL(int value) 
        {
            foreach (XTAL validXTAL in ValidXTAL)
            {
                if (value == (int)validXTAL)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only the start is anchored, so text after the four capitals is still accepted. The name
        /// needs SG, any number of hyphens, 8201, a package suffix, optional spaces or underscores,
        /// one to three digits with optional decimal parts, MHz, then T and four capitals, as in
        /// SG-8201CGA 12.5MHz TABCD. The decimal part may repeat, so 1.2.3 passes here and fails
        /// only at Double.Parse. A match leaves ErrorWarning untouched; a mismatch replaces its
        /// contents with one error.
        /// </summary>
        public bool IsValidProductName8201(string ProductName)
        {
            // Check if Product Name is correct format
            if (!Regex.IsMatch(ProductName, @"^SG-*8201(CG|CGA|CJ|CJA)[\s_]*(\d{1,3}([\.,]\d{1,6})*)[\s_]*MHz[\s_]*T([A-Z]{4})"))
            {
                this.ErrorWarning.Clear();
                this.ErrorWarning.AddErrorMessage("This is an invalid product name");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same shape as the 8201 pattern but admits only the CG and CJ packages.
        /// </summary>
        public bool IsValidProductName8200(string ProductName)
        {
            // Check if Product Name is correct format
            if (!Regex.IsMatch(ProductName, @"^SG-*8200(CG|CJ)[\s_]*(\d{1,3}([\.,]\d{1,6})*)[\s_]*MHz[\s_]*T([A-Z]{4})"))
            {
                this.ErrorWarning.Clear();
                this.ErrorWarning.AddErrorMessage("This is an invalid product name");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Chooses the pattern by the Model already set, not by the name; for SG_CBN, SG_CBA or
        /// UNDEFINED it returns false without touching ErrorWarning.
        /// </summary>
        public bool IsValidProductName(string ProductName)
        {
            switch (this.Model)
            {
                case Model.SG8201:
                    return this.IsValidProductName8201(ProductName);

                case Model.SG8200:
                    return this.IsValidProductName8200(ProductName);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns false when the name fails the pattern, when a conversion throws, or when
        /// CheckParameter finds an error. Properties assigned before a throw keep their new values,
        /// and after a failed CheckParameter all of them keep the parsed values, with the reasons
        /// in ErrorWarning.
        /// </summary>
        public bool SetProductName8201 (string ProductName)
		{
            // Check if Product Name is correct format
            if (!IsValidProductName8201(ProductName))
            {
                return false;
            }

            // Check if Out Frequency is not out of range

            try
            {
                // Groups: 1 is the model prefix, 2 the package, 3 the frequency, 4 the last
                // decimal part, 5 the four code letters. For CGA the alternation tries CG first,
                // fails at the A where a digit is needed, and backtracks to CGA.
                MatchCollection matches = Regex.Matches(ProductName, @"(SG-*8201)(CG|CGA|CJ|CJA)[\s_]*(\d{1,3}([\.,]\d{1,6})*)[\s_]*MHz[\s_]*T([A-Z]{4})");

                this.Model = PRONTO82.Model.SG8201;
                this.PKG = PkgExtentions.GetPkg(matches[0].Groups[2].Value);
                // A comma or a dot is the decimal separator, whatever the culture.
                // Any exception from here on, including from the Get* lookups, ends in the catch
                // and returns false.
                this.OutputFrequency = Double.Parse(matches[0].Groups[3].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
                // The four letters after T are read by position: first tolerance, second
                // temperature, third function, fourth rise/fall time.
                this.FreqTolerance = FreqToleranceExtentions.GetFreqTolerance(matches[0].Groups[5].Value.Substring(0, 1));
                this.Temperature = OpeTempExtentions.GetTemperature(matches[0].Groups[5].Value.Substring(1, 1));
                this.Function = FuncExtentions.GetFunction(matches[0].Groups[5].Value.Substring(2, 1));
                this.RiseFallTime = RiseFallExtentions.GetRiseFallTime(matches[0].Groups[5].Value.Substring(3, 1));

                // Called with its default, so automotive packages are allowed here.
                if(!CheckParameter())
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Works like SetProductName8201 for the 8200 model. The extraction pattern also lists CGA
        /// and CJA, but the name has already passed the CG/CJ-only check, so group 2 can hold only
        /// CG or CJ.
        /// </summary>
        public bool SetProductName8200(string ProductName)
        {
            // Check if Product Name is correct format
            if (!IsValidProductName8200(ProductName))
            {
                return false;
            }

            // Check if Out Frequency is not out of range

            try
            {
                MatchCollection matches = Regex.Matches(ProductName, @"(SG-*8200)(CG|CGA|CJ|CJA)[\s_]*(\d{1,3}([\.,]\d{1,6})*)[\s_]*MHz[\s_]*T([A-Z]{4})");

                this.Model = PRONTO82.Model.SG8200;
                this.PKG = PkgExtentions.GetPkg(matches[0].Groups[2].Value);
                this.OutputFrequency = Double.Parse(matches[0].Groups[3].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
                this.FreqTolerance = FreqToleranceExtentions.GetFreqTolerance(matches[0].Groups[5].Value.Substring(0, 1));
                this.Temperature = OpeTempExtentions.GetTemperature(matches[0].Groups[5].Value.Substring(1, 1));
                this.Function = FuncExtentions.GetFunction(matches[0].Groups[5].Value.Substring(2, 1));
                this.RiseFallTime = RiseFallExtentions.GetRiseFallTime(matches[0].Groups[5].Value.Substring(3, 1));

                if (!CheckParameter())
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tries the 8201 pattern first, then the 8200 one; the model digits differ, so a name fits
        /// at most one. A name that fits neither leaves ErrorWarning holding the single
        /// invalid-name error from the second check.
        /// </summary>
        public bool SetProductName(string ProductName)
        {
            if (IsValidProductName8201(ProductName))
            {
                return SetProductName8201(ProductName);
            }

            if (IsValidProductName8200(ProductName))
            {
                return SetProductName8200(ProductName);
            }

            return false;
        }

        /// <summary>
        /// MemberwiseClone copies the enum and frequency values but shares ErrorWarning, the tables
        /// and ValidXTAL with the original, so a check on either instance rewrites the messages
        /// both see.
        /// </summary>
        public G9P51_Settings ShallowCopy()
        {
            return (G9P51_Settings)this.MemberwiseClone();
        }
    }

}
