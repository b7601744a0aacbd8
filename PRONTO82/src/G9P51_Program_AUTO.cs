
/*
 * Converts the product option enums (model, package, frequency tolerance, temperature range,
 * output function, rise/fall time and crystal) into display text and, for most of them, one-letter
 * symbols. It also parses those strings back into enum values. Every class except the crystal one
 * pairs its extensions with a static parser that inverts the text or symbol mapping, so output
 * reads back to the same value wherever both switches list it. Parsing is exact and
 * case-sensitive, and any unlisted string, including null, falls to the UNDEFINED member instead
 * of throwing.
 */
namespace PRONTO82;

internal static class ModelExtentions
{
    /// <summary>
    /// Enum values without an arm, such as an integer cast to Model, give "Model Code Error" rather
    /// than "Undefined", so they stay distinguishable from Model.UNDEFINED.
    /// </summary>
    public static string GetString(this Model model) => model switch
    {
        Model.SG8200 => "SG-8200",
        Model.SG8201 => "SG-8201",
        Model.SG_CBN => "SG_CBN",
        Model.UNDEFINED => "Undefined",
        _ => "Model Code Error"
    };

    /// <summary>
    /// The "Undefined" arm and the default both give UNDEFINED, so text without the hyphen, such as
    /// "SG8200", parses as UNDEFINED.
    /// </summary>
    public static Model GetModel(string model) => model switch
    {
        "SG-8200" => Model.SG8200,
        "SG-8201" => Model.SG8201,
        "SG_CBN" => Model.SG_CBN,
        "Undefined" => Model.UNDEFINED,
        _ => Model.UNDEFINED
    };
}

internal static class PkgExtentions
{
    /// <summary>
    /// The amusement variants share their base package's text, so CE_AMUSE prints "CE", and
    /// GetPkg("CE") returns PKG.CE. The amusement distinction is therefore lost when the text is
    /// parsed back, while the automotive variants keep it through their "A" suffix.
    /// </summary>
    public static string GetString(this PKG pkg) => pkg switch
    {
        PKG.CA => "CA",
        PKG.CB => "CB",
        PKG.CE => "CE",
        PKG.CE_AMUSE => "CE",
        PKG.CG => "CG",
        PKG.CG_AUTOMOTIVE => "CGA",
        PKG.CG_AMUSE => "CG",
        PKG.CJ => "CJ",
        PKG.CJ_AUTOMOTIVE => "CJA",
        _ => "Undefined"
    };

    public static PKG GetPkg(string pkg) =>
    pkg switch
    {
        "CA" => PKG.CA,
        "CB" => PKG.CB,
        "CE" => PKG.CE,
        "CG" => PKG.CG,
        "CGA" => PKG.CG_AUTOMOTIVE,
        "CJ" => PKG.CJ,
        "CJA" => PKG.CJ_AUTOMOTIVE,
        _ => PKG.UNDEFINED,
    };
}

internal static class FreqToleranceExtentions
{
    public static string GetString(this FreqTolerance tol) => tol switch
    {
        FreqTolerance.ppm15 => "±15 ppm",
        FreqTolerance.ppm25 => "±25 ppm",
        FreqTolerance.ppm50 => "±50 ppm",
        FreqTolerance.ppm100 => "±100 ppm",
        _ => "Undefined",
    };

    /// <summary>
    /// ppm100 has display text but no letter, so it maps to "X" like UNDEFINED.
    /// GetFreqTolerance("X") then returns UNDEFINED, so ±100 ppm cannot be recovered from its
    /// symbol.
    /// </summary>
    public static string GetSymbol(this FreqTolerance tol) => tol switch
    {
        FreqTolerance.ppm15 => "B",
        FreqTolerance.ppm25 => "D",
        FreqTolerance.ppm50 => "J",
        _ => "X"
    };

    public static FreqTolerance GetFreqTolerance(string str) => str switch
    {
        "B" => FreqTolerance.ppm15,
        "D" => FreqTolerance.ppm25,
        "J" => FreqTolerance.ppm50,
        _ => FreqTolerance.UNDEFINED,
    };
}

internal static class OpeTempExtentions
{
    public static string GetString(this Temperature temp) => temp switch
    {
        Temperature.m40p125 => "-40 °C ~ +125 °C",
        Temperature.m40p105 => "-40 °C ~ +105 °C",
        _=>"undefined"
    };
    /// <summary>
    /// Letters do not follow range order: the wider -40 to +125 °C range is J, and -40 to +105 °C
    /// is H. Anything else gives "X", which GetTemperature reads as UNDEFINED.
    /// </summary>
    public static string GetSymbol(this Temperature temp) => temp switch
    {
        Temperature.m40p125 => "J",
        Temperature.m40p105 => "H",
        _=>"X"
    };
    public static Temperature GetTemperature(string str) => str switch
    {
        "H" => Temperature.m40p105,
        "J" => Temperature.m40p125,
        _=>Temperature.UNDEFINED
    };
}

internal static class FuncExtentions
{
    public static string GetString(this Function funct) => funct switch
    {
        Function.OE => "P: OE",
        Function.XST => "S: XST",
        Function.XOE => "Q: XOE",
        Function.ST => "T: ST",
        _=>"undefined"
    };
    /// <summary>
    /// Unlike the other symbol methods, an unlisted value yields the word "undefined" instead of
    /// "X", which GetFunction still maps to UNDEFINED. The letters match the prefixes GetString
    /// puts before each label.
    /// </summary>
    public static string GetSymbol(this Function funct) => funct switch
    {
        Function.OE => "P",
        Function.XST => "S",
        Function.XOE => "Q",
        Function.ST => "T",
        _=>"undefined"
    };

    public static Function GetFunction(string func) => func switch
    {
        "P" => Function.OE,
        "S" => Function.XST,
        "Q" => Function.XOE,
        "T" => Function.ST,
        _=>Function.UNDEFINED
    };
}

internal static class RiseFallExtentions
{
    public static string GetString(this RiseFallTime rise_fall) => rise_fall switch
    {
        RiseFallTime.Default => "Default",
        RiseFallTime.Faster => "Faster",
        RiseFallTime.Fastest => "Fastest",
        RiseFallTime.Slower => "Slower",
        RiseFallTime.Slowest => "Slowest",
        _ => "undefined"
    };

    /// <summary>
    /// Letters are a fixed code, not speed order: B is Fastest and C is Faster. GetRiseFallTime
    /// uses the same table, so all five named values round-trip.
    /// </summary>
    public static string GetSymbol(this RiseFallTime rise_fall) => rise_fall switch
    {
        RiseFallTime.Default => "A",
        RiseFallTime.Fastest => "B",
        RiseFallTime.Faster => "C",
        RiseFallTime.Slower => "D",
        RiseFallTime.Slowest => "E",
        _ => "X"
    };

    public static RiseFallTime GetRiseFallTime(string str) => str switch
    {
        "A" => RiseFallTime.Default,
        "B" => RiseFallTime.Fastest,
        "C" => RiseFallTime.Faster,
        "D" => RiseFallTime.Slower,
        "E" => RiseFallTime.Slowest,
        _ => RiseFallTime.UNDEFINED,
    };

}

internal static class XtalExtentions
{
    /// <summary>
    /// Gives display text only, and an unlisted value prints "undefined".
    /// </summary>
    public static string GetString(this XTAL xtal) => xtal switch
    {
        XTAL.X900_52M_NoIBF => "x900, 52 MHz, without IBF",
        XTAL.X1400_38p4_IBF => "x1400, 38.4 MHz, IBF",
        XTAL.X1400_39p0625_IBF => "x1400, 39.0625 MHz, IBF",
        XTAL.X1400_49p152_IBF => "x1400, 49.152 MHz, IBF",
        XTAL.X1400_50_IBF => "x1400, 50 MHz, IBF",
        XTAL.X900_48p5_NoIBF =>  "x900, 48.5 MHz, without IBF",
        XTAL.X1400_40_IBF =>     "x1400, 40 MHz, IBF",
        _ => "undefined",
    };
}
