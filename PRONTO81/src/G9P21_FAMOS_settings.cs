using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PRONTO81
{
    public enum Model : int
    {
        SG_8101 = 0,
        SG_8018,
        SG_9101,
        NO_PROGRAM,
        UNDEFINED
    }
    /// <summary>
    /// Stored as-is in the 4-bit PKG register. TSSOP, TSSOP_REF, SOP and LGA name the packages
    /// CA, CB, CE and CG; ERROR stands for no package.
    /// </summary>
    public enum PKG : uint
    {
        CA = 0,
        CB = 1,
        CE = 2,
        CE_AMUSE = 3,
        CG = 4,
        CG_AUTOMOTIVE = 5,
        CG_AMUSE = 6,
        CJ = 7,
        CJ_AUTOMOTIVE = 8,
        UNDEFINED = 9,
        TSSOP = CA,
        TSSOP_REF = CB,
        SOP = CE,
        LGA = CG,
        ERROR = 10,
    }
    public enum FreqTolerance : int
    {
        ppm15 = 0,
        ppm20,
        ppm50,
        ppm100,
        UNDEFINED,
    }
    public enum Temperature : uint
    {
        m40p125 = 0b00,
        m40p105 = 0b01,
        m40p85 = 0b10,
        m20p70 = 0b11,
        UNDEFINED,
    }
    public enum Function : uint
    {
        OE = 0,
        ST = 1,
        NC,
        SSON,
        UNDEFINED,
    }
    public enum RiseFallTime : int
    {
        Default = 0,
        Fast,
        Slow,
        EstimatedAsDefault,
        D,
        E,
        F,
        G,
        H,
        J,
        UNDEFINED,
    }
    public enum ASSY : uint
    {
        PROG_AS_BLANK = 0b10,
    }
    public enum FREQ_PROG : uint
    {
        NOT_PROGRAMMED = 0,
        SGWRITER2,
        AUTHORISED_REP,
        MIVOLIX_DOG,
    }
    public enum SPREAD_TYPE : int
    {
        CENTER_0D = 0,
        CENTER_0C,
        CENTER_0B,
        CENTER_0A,
        CENTER_02,
        CENTER_05,
        CENTER_07,
        CENTER_10,
        CENTER_15,
        CENTER_20,
        CENTER_25,
        CENTER_30,
        DOWN_0C,
        DOWN_0A,
        DOWN_03,
        DOWN_04,
        DOWN_05,
        DOWN_10,
        DOWN_15,
        DOWN_20,
        DOWN_30,
        DOWN_40,
        DOWN_50,
        DOWN_60,
        UNDEFINED,
    }
    public enum MODULATION_FREQUENCY : uint
    {
        RATE25p4k = 0,
        RATE12p7k = 1,
        RATE8p5k = 2,
        RATE6p3k = 3,
        UNDEFINED = 4,
    }
    public enum MODULATION_PROFILE : uint
    {
        UNDEFINED = 0,
        TRIANGLE = 1,
        HERSHEY_KISS = 2,
        SINE = 3,
    }

    /// <summary>
    /// The GUI* properties hold what the user asked for, the others what the image or the request
    /// resolves to.
    /// </summary>
    internal class G9P21_Settings
    {
        private const string FrequencyPattern = @"[\s_]*(\d{1,3}([\.,]\d{1,6})*)[\s_]*MHz[\s_]*";
        private const string Pattern8101 = @"^SG-*8101(CA|CB|CE|CG|CGA|CJ)" + FrequencyPattern + "T([A-Z]{4})";
        private const string Pattern8018 = @"^SG-*8018(CA|CB|CE|CG|CGA|CJ)" + FrequencyPattern + "T([A-Z]{4})";
        private const string Pattern9101 = @"^SG-*9101(CA|CB|CE|CG|CGA|CJ|CJA)" + FrequencyPattern + "([CD][0-9A-D]{2}[A-Z]{4}[ABC])";

        private static readonly Dictionary<string, PKG> PackageCodes = new Dictionary<string, PKG>()
        {
            { "CA", PKG.CA }, { "CB", PKG.CB }, { "CE", PKG.CE }, { "CG", PKG.CG },
            { "CGA", PKG.CG_AUTOMOTIVE }, { "CJ", PKG.CJ }, { "CJA", PKG.CJ_AUTOMOTIVE },
        };
        // Suffix letters in the order of the enum values they stand for; '-' marks a value that has
        // no letter.
        private const string ToleranceLetters = "BCJL";        // ppm15, ppm20, ppm50, ppm100
        private const string TemperatureLetters = "JHGB";      // m40p125, m40p105, m40p85, m20p70
        private const string FunctionLetters = "PSN";          // OE, ST, NC
        private const string RiseFallLetters = "ABC-DEFGHJ";   // Default, Fast, Slow, -, D to J
        private const string RateLetters = "ABCD";             // 25.4, 12.7, 8.5, 6.3 kHz
        private const string ProfileLetters = "-CAB";          // -, triangle, Hershey kiss, sine
        private static readonly string[] SpreadCodes = "C0D C0C C0B C0A C02 C05 C07 C10 C15 C20 C25 C30 D0C D0A D03 D04 D05 D10 D15 D20 D30 D40 D50 D60".Split(' ');

        public Model Model { get; set; } = Model.UNDEFINED;
        public Model GUIModel { get; set; } = Model.UNDEFINED;
        public PKG PKG { get; set; } = PKG.UNDEFINED;
        public PKG GUIPKG { get; set; } = PKG.UNDEFINED;
        public Temperature Temperature { get; set; } = Temperature.UNDEFINED;
        public FreqTolerance FreqTolerance { get; set; } = FreqTolerance.UNDEFINED;
        public Function Function { get; set; } = Function.UNDEFINED;
        public Function GUIFunction { get; set; } = Function.UNDEFINED;
        public RiseFallTime RiseFallTime { get; set; } = RiseFallTime.UNDEFINED;
        public double OutputFrequency { get; set; } = 10;
        public ASSY ASSY { get; set; }
        public FREQ_PROG FREQ_PROG { get; set; }
        public SPREAD_TYPE SpreadType { get; set; } = SPREAD_TYPE.UNDEFINED;
        public MODULATION_FREQUENCY ModulationFrequency { get; set; } = MODULATION_FREQUENCY.UNDEFINED;
        public MODULATION_PROFILE ModulationProfile { get; set; }

        public bool IsValidProductName8101(string ProductName) => Regex.IsMatch(ProductName, Pattern8101);

        public bool IsValidProductName8018(string ProductName) => Regex.IsMatch(ProductName, Pattern8018);

        public bool IsValidProductName9101(string ProductName) => Regex.IsMatch(ProductName, Pattern9101);

        public bool IsValidProductName(string ProductName)
        {
            return IsValidProductName8101(ProductName) || IsValidProductName8018(ProductName) || IsValidProductName9101(ProductName);
        }

        public bool SetProductName8101(string ProductName) => SetProductName(Model.SG_8101, Regex.Match(ProductName, Pattern8101));

        public bool SetProductName8018(string ProductName) => SetProductName(Model.SG_8018, Regex.Match(ProductName, Pattern8018));

        public bool SetProductName9101(string ProductName) => SetProductName(Model.SG_9101, Regex.Match(ProductName, Pattern9101));

        /// <summary>
        /// Group 1 is the package, group 2 the frequency and group 4 the suffix letters: tolerance,
        /// temperature, function and Tr/Tf for SG-8101 and SG-8018; spread code, function,
        /// temperature, modulation frequency, profile and Tr/Tf for SG-9101. Nothing is set when a
        /// letter has no meaning there.
        /// </summary>
        private bool SetProductName(Model model, Match Name)
        {
            double frequency;
            if (!Name.Success || !double.TryParse(Name.Groups[2].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out frequency))
            {
                return false;
            }
            string s = Name.Groups[4].Value;
            int[] code = model == Model.SG_9101
                ? new int[] { 0, TemperatureLetters.IndexOf(s[4]), FunctionLetters.IndexOf(s[3]), RiseFallLetters.IndexOf(s[7]), Array.IndexOf(SpreadCodes, s.Substring(0, 3)), RateLetters.IndexOf(s[5]), ProfileLetters.IndexOf(s[6]) }
                : new int[] { ToleranceLetters.IndexOf(s[0]), TemperatureLetters.IndexOf(s[1]), FunctionLetters.IndexOf(s[2]), RiseFallLetters.IndexOf(s[3]) };
            if (code.Min() < 0)
            {
                return false;
            }

            Model = GUIModel = model;
            PKG = GUIPKG = PackageCodes[Name.Groups[1].Value];
            OutputFrequency = frequency;
            FreqTolerance = (FreqTolerance)code[0];
            Temperature = (Temperature)code[1];
            Function = GUIFunction = (Function)code[2];
            RiseFallTime = (RiseFallTime)code[3];
            if (model == Model.SG_9101)
            {
                SpreadType = (SPREAD_TYPE)code[4];
                ModulationFrequency = (MODULATION_FREQUENCY)code[5];
                ModulationProfile = (MODULATION_PROFILE)code[6];
                SG9101TemperatureToFrequencyPrecision();
            }
            return true;
        }

        /// <summary>
        /// SG-9101 has no tolerance of its own: it follows from the temperature range.
        /// </summary>
        public void SG9101TemperatureToFrequencyPrecision()
        {
            if (Model == Model.SG_9101)
            {
                FreqTolerance = Tolerance9101(Temperature);
            }
        }

        private static FreqTolerance Tolerance9101(Temperature temperature) => temperature switch
        {
            Temperature.m20p70 or Temperature.m40p85 => FreqTolerance.ppm15,
            Temperature.m40p125 => FreqTolerance.ppm100,
            _ => FreqTolerance.ppm20,
        };

        /// <summary>
        /// The tolerances to try first when the tolerance is decoded from DA1T, where several
        /// tolerances give the same DA1T.
        /// </summary>
        public IEnumerable<FreqTolerance> AllowedTolerance(Temperature temperature)
        {
            if (Model == Model.SG_9101)
            {
                yield return Tolerance9101(temperature);
            }
            else if (Model == Model.SG_8101 && PKG == PKG.CG_AUTOMOTIVE && temperature == Temperature.m40p125)
            {
                yield return FreqTolerance.ppm50;
            }
        }

        /// <summary>
        /// Adds the settings' own errors. Unless withoutGUI is set, it also reports where the device
        /// disagrees with what the user asked for.
        /// </summary>
        public void ErrorCheck(ref ErrorWarning ErrorWarning, bool withoutGUI)
        {
            if (Model != Model.SG_8101 && Model != Model.SG_8018 && Model != Model.SG_9101)
            {
                ErrorWarning.AddErrorMessage("Error: Model is not defined.");
            }
            // Every model is named in each of the packages up to CJ_AUTOMOTIVE.
            if (PKG > PKG.CJ_AUTOMOTIVE)
            {
                ErrorWarning.AddErrorMessage("Error: This package for this model is not available.");
            }
            if (Temperature == Temperature.UNDEFINED)
            {
                ErrorWarning.AddErrorMessage("Error: Temperature range is not defined.");
            }
            if (FreqTolerance == FreqTolerance.UNDEFINED)
            {
                ErrorWarning.AddErrorMessage("Error: Frequency tolerance is not defined.");
            }
            if (Function == Function.UNDEFINED)
            {
                ErrorWarning.AddErrorMessage("Error: Function is not defined.");
            }
            if (RiseFallTime == RiseFallTime.UNDEFINED)
            {
                ErrorWarning.AddErrorMessage("Error: Tr/Tf is not defined.");
            }
            // The lowest output the PLL makes is N = 6 from the 26 MHz reference, divided by 256.
            if (!(OutputFrequency >= 6 * 26 / 256.0 && OutputFrequency <= 170))
            {
                ErrorWarning.AddErrorMessage("Error: This output frequency is out of range.");
            }
            if (withoutGUI)
            {
                return;
            }
            if (GUIModel != Model)
            {
                ErrorWarning.AddErrorMessage("Error: The device is not the requested model.");
            }
            if (GUIPKG != PKG)
            {
                ErrorWarning.AddErrorMessage("Error: The device is not in the requested package.");
            }
            // Decoding an image leaves GUIFunction as it was: with no request there is nothing to
            // compare.
            if (GUIFunction != Function.UNDEFINED && GUIFunction != Function)
            {
                ErrorWarning.AddErrorMessage("Error: The device cannot take the requested #1 pin function.");
            }
        }
    }
}
