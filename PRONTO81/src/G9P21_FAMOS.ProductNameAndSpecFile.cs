/*
 * Turns the device settings in mSettings, the PLL state in mFreqCalc and the register values in
 * mPROM into model names and a test specification text. InverseSS reads the SS register back into
 * settings: it adds a fractional part to N, finds which spread rate reproduces the register value,
 * and updates OutputFrequency and SpreadType. The GetProductName methods join a fixed model
 * prefix, a package code, the output frequency and a suffix built by GetSuffix8101 or
 * GetSuffix9101. These methods throw when a needed setting is undefined. SpecFile combines
 * constants chosen by package and model, the PROM memory bytes and a register dump into
 * comma-separated lines, or returns only the error list when ErrorWarning holds errors.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Linq;

namespace PRONTO81
{
    public partial class G9P21_FAMOS
    {
        // SSパラメータからの数値の逆算をします
        private void InverseSS()
        {
            // SSパラメータ、up/downパラメータの取り出し
            uint SS = mPROM.REGs["SS"].Value;
            // Masks off the two low bits and shifts, so bits 2 to 15 of SS index the offset table.
            // For example, SS = 0x0015 gives (0x0014 >> 2) = 5. The index must fall within the
            // array that GetSSparamOffset returns for the current profile.
            uint p = (SS & 0xFFFC) >> 2;
            double[] offs = GetSSparamOffset(mSettings.ModulationProfile);

            // Adds to whatever N already holds, so each call adds the fraction once more. As a
            // worked number, an offset of 262144 adds 262144 / 524288 = 0.5 to N.
            mFreqCalc.N += offs[p] / Math.Pow(2, 19);	// N = 整数部 + (小数部 / 2^19)
                    // 方式を変えてもN値を決める事は出来ない為、整数部に小数部を足した数値をN値とする

            // OutputFreqの更新
            mSettings.OutputFrequency = mFreqCalc.OutputFrequency;
            // Bit 0 of SS selects the down-spread table when set and the center-spread table when
            // clear. The bit is also passed to CalcSSparam for each candidate.
            bool downBit = (SS & 0x0001) == 0x0001;

            List<double> spreadRateList;
            Dictionary<double, SPREAD_TYPE> SpreadTypeList;
            // Used when no rate reproduces SS. Both tables contain the key 0.5, so the lookup at
            // the end still succeeds and gives DOWN_10 or CENTER_05.
            double spreadRate = 0.5;

            if (downBit)
            {
                // Keys are spread rates in percent. Each key maps to the down-spread type that
                // GetSuffix9101 later prints as a D code.
                SpreadTypeList = new Dictionary<double, SPREAD_TYPE>()
                {
                    { 0.0500, SPREAD_TYPE.DOWN_0C },
                    { 0.1000, SPREAD_TYPE.DOWN_0A },
                    { 0.1500, SPREAD_TYPE.DOWN_03 },
                    { 0.2000, SPREAD_TYPE.DOWN_04 },
                    { 0.2500, SPREAD_TYPE.DOWN_05 },
                    { 0.5000, SPREAD_TYPE.DOWN_10 },
                    { 0.7500, SPREAD_TYPE.DOWN_15 },
                    { 1.0000, SPREAD_TYPE.DOWN_20 },
                    { 1.5000, SPREAD_TYPE.DOWN_30 },
                    { 2.0000, SPREAD_TYPE.DOWN_40 },
                    { 2.5000, SPREAD_TYPE.DOWN_50 },
                    { 3.0000, SPREAD_TYPE.DOWN_60 },
                };
            }
            else
            {
                // Same rates as the down table, mapped to center-spread types that GetSuffix9101
                // prints as C codes.
                SpreadTypeList = new Dictionary<double, SPREAD_TYPE>()
                {
                    { 0.0500, SPREAD_TYPE.CENTER_0D },
                    { 0.1000, SPREAD_TYPE.CENTER_0C },
                    { 0.1500, SPREAD_TYPE.CENTER_0B },
                    { 0.2000, SPREAD_TYPE.CENTER_0A },
                    { 0.2500, SPREAD_TYPE.CENTER_02 },
                    { 0.5000, SPREAD_TYPE.CENTER_05 },
                    { 0.7500, SPREAD_TYPE.CENTER_07 },
                    { 1.0000, SPREAD_TYPE.CENTER_10 },
                    { 1.5000, SPREAD_TYPE.CENTER_15 },
                    { 2.0000, SPREAD_TYPE.CENTER_20 },
                    { 2.5000, SPREAD_TYPE.CENTER_25 },
                    { 3.0000, SPREAD_TYPE.CENTER_30 },
                };
            }
            spreadRateList = SpreadTypeList.Keys.ToList();

            // Recomputes the SS parameter for each candidate rate and keeps the first rate whose
            // result equals the register value exactly. CalcSSparam is called after N has already
            // been adjusted above.
            foreach (double RangeRate in spreadRateList)
            {
                if (CalcSSparam(RangeRate, downBit) == SS)
                {
                    spreadRate = RangeRate;
                    break;
                }
            }

            // 下拡散の場合は拡散前の周波数を求める
            if (downBit)
            {
                // Down spread lowers the frequency by the rate in percent, so dividing by (1 -
                // rate/100) gives the frequency before spreading. For example, 24 MHz at 0.5 %
                // gives 24 / 0.995 ≈ 24.1206 MHz. CalcPLLSettings recomputes the PLL for that
                // target, and the result is read back from mFreqCalc on the next line.
                mFreqCalc.CalcPLLSettings(mFreqCalc.OutputFrequency / (1 - (spreadRate * 0.01)));

                // OutputFreqの更新
                mSettings.OutputFrequency = mFreqCalc.OutputFrequency;
            }

            // SpreadTypeの更新
            mSettings.SpreadType = SpreadTypeList[spreadRate];

            return;
        }


        /// <summary>
        /// The 8018 model reuses the 8101 suffix rules unchanged.
        /// </summary>
        private string GetSuffix8018() => GetSuffix8101();

        /// <summary>
        /// サフィックス文字の生成
        /// </summary>
        private string GetSuffix8101()
        {
            // Every 8101/8018 suffix starts with T. After it come two letters for tolerance and
            // temperature, then one letter for the #1 pin and one for Tr/Tf.
            string ret = "T";

            // 周波数確度
            // アルファベットが逆順なので注意
            string suffix = "";

            // The first of the two letters that the custom-suffix lookup below checks as a pair.
            switch (mSettings.FreqTolerance)
            {
                // For example, ppm20 followed by m40p85 builds the pair "CG".
                case FreqTolerance.ppm15: suffix += "B"; break;
                case FreqTolerance.ppm20: suffix += "C"; break;
                case FreqTolerance.ppm50: suffix += "J"; break;
                case FreqTolerance.ppm100: suffix += "L"; break;
                case FreqTolerance.UNDEFINED:
                default:
                    // UNDEFINED and any value not listed stop name building with an exception. The
                    // message names GetProductName8101 because that method is the caller.
                    throw new Exception("GetProductName8101: Undefined frequency tolerance");
            }

            // 動作温度範囲
            // アルファベットが逆順なので注意
            switch (mSettings.Temperature)
            {
                case Temperature.m20p70: suffix += "B"; break;
                case Temperature.m40p85: suffix += "G"; break;
                case Temperature.m40p105: suffix += "H"; break;
                case Temperature.m40p125: suffix += "J"; break;
                case Temperature.UNDEFINED:
                default:
                    throw new Exception("GetProductName8101: Undefined operating temperature range");
            }

            // カスタムサフィックス
            if (bSuffixReplace8101 && CustomSuffixReverse8101.ContainsKey(suffix))
            {
                // Only the two-letter tolerance/temperature pair is replaced. Pairs that have no
                // entry, or a disabled bSuffixReplace8101, keep the letters built above.
                suffix = CustomSuffixReverse8101[suffix];
            }

            ret += suffix;

            // #1端子の機能
            switch (mSettings.Function)
            {
                // The pin letter is appended after the pair and is never affected by the custom
                // replacement.
                case Function.OE: ret += "P"; break;
                case Function.ST: ret += "S"; break;
                case Function.NC: ret += "N"; break;
                case Function.UNDEFINED:
                default:
                    throw new Exception("GetProductName8101: Undefined #1 pin function");
            }

            // Tr/Tf
            switch (mSettings.RiseFallTime)
            {
                // Default and EstimatedAsDefault both print A. The D to J settings print their own
                // letter, so this method accepts more Tr/Tf values than GetSuffix9101.
                case RiseFallTime.Default: ret += "A"; break;
                case RiseFallTime.Fast: ret += "B"; break;
                case RiseFallTime.Slow: ret += "C"; break;
                case RiseFallTime.EstimatedAsDefault: ret += "A"; break;
                case RiseFallTime.D: ret += "D"; break;
                case RiseFallTime.E: ret += "E"; break;
                case RiseFallTime.F: ret += "F"; break;
                case RiseFallTime.G: ret += "G"; break;
                case RiseFallTime.H: ret += "H"; break;
                case RiseFallTime.J: ret += "J"; break;
                default:
                    throw new Exception("GetProductName8101: Undefined Tr/Tf");
            }

            // Worked example: ppm20, m40p85, OE and Default give "T" + "CG" + "P" + "A" = "TCGPA".
            return ret;
        }

        /// <summary>
        /// 製品名称の組み立て8101
        /// </summary>
        private string GetProductName8101()
        {
            // 制品名称ベース
            string name = "SG-8101";

            // PKGの設定
            switch (mSettings.PKG)
            {
                // The package variants CE_AMUSE, CG_AUTOMOTIVE, CG_AMUSE and CJ_AUTOMOTIVE print
                // the same two letters as their base package, so the name cannot tell them apart.
                case PKG.CA: name += "CA"; break;
                case PKG.CB: name += "CB"; break;
                case PKG.CE:
                case PKG.CE_AMUSE:
                    name += "CE"; break;
                case PKG.CG:
                case PKG.CG_AUTOMOTIVE:
                case PKG.CG_AMUSE:
                    name += "CG"; break;
                case PKG.CJ:
                case PKG.CJ_AUTOMOTIVE:
                    name += "CJ"; break;
                case PKG.UNDEFINED:
                default:
                    throw new Exception("GetProductName8101: Undefined PKG size");
            }

            // The space is appended before the blank check, so a blank part still ends with one
            // trailing space, for example "SG-8101CE ".
            name += " ";

            // 全ブランク時は空欄を返す
            if (!IsBlank4SecondWrite())
            {
                // 周波数の設定
                name += string.Format("{0:F6}MHz ", mSettings.OutputFrequency);

                // サフィックス文字
                name += GetSuffix8101();
            }

            // For a non-blank part, the result looks like "SG-8101CE 24.000000MHz TCGPA". The
            // frequency uses six decimals, formatted with the current culture.
            return name;
        }

        /// <summary>
        /// 製品名称の組み立て8018
        /// </summary>
        private string GetProductName8018()
        {
            // 制品名称ベース
            string name = "SG-8018";

            // PKGの設定
            switch (mSettings.PKG)
            {
                // The package mapping matches the 8101 name, including the collapse of the
                // automotive and amusement variants.
                case PKG.CA: name += "CA"; break;
                case PKG.CB: name += "CB"; break;
                case PKG.CE:
                case PKG.CE_AMUSE:
                    name += "CE"; break;
                case PKG.CG:
                case PKG.CG_AUTOMOTIVE:
                case PKG.CG_AMUSE:
                    name += "CG"; break;
                case PKG.CJ:
                case PKG.CJ_AUTOMOTIVE:
                    name += "CJ"; break;
                case PKG.UNDEFINED:
                default:
                    throw new Exception("GetProductName8018: Undefined PKG size");
            }

            // As in the 8101 name, the trailing space stays even when IsBlank4SecondWrite returns
            // true.
            name += " ";

            // 全ブランク時は空欄を返す
            if (!IsBlank4SecondWrite())
            {
                // 周波数の設定
                name += string.Format("{0:F6}MHz ", mSettings.OutputFrequency);

                // サフィックス文字
                name += GetSuffix8101();
            }

            // The suffix comes from GetSuffix8101 directly, so 8018 names and 8101 names carry
            // identical suffix rules.
            return name;
        }

        /// <summary>
        /// サフィックス文字の生成
        /// </summary>
        private string GetSuffix9101()
        {
            // Unlike the 8101 suffix, this one has no leading letter. It starts directly with the
            // three-character spread code.
            string ret = "";

            // 拡散タイプ
            switch (mSettings.SpreadType)
            {
                // Each spread type prints C for center or D for down, followed by the two
                // characters of its enum name. These are the same types that InverseSS assigns
                // from its rate tables.
                case SPREAD_TYPE.CENTER_0D: ret += "C0D"; break;
                case SPREAD_TYPE.CENTER_0C: ret += "C0C"; break;
                case SPREAD_TYPE.CENTER_0B: ret += "C0B"; break;
                case SPREAD_TYPE.CENTER_0A: ret += "C0A"; break;
                case SPREAD_TYPE.CENTER_02: ret += "C02"; break;
                case SPREAD_TYPE.CENTER_05: ret += "C05"; break;
                case SPREAD_TYPE.CENTER_07: ret += "C07"; break;
                case SPREAD_TYPE.CENTER_10: ret += "C10"; break;
                case SPREAD_TYPE.CENTER_15: ret += "C15"; break;
                case SPREAD_TYPE.CENTER_20: ret += "C20"; break;
                case SPREAD_TYPE.CENTER_25: ret += "C25"; break;
                case SPREAD_TYPE.CENTER_30: ret += "C30"; break;
                case SPREAD_TYPE.DOWN_0C: ret += "D0C"; break;
                case SPREAD_TYPE.DOWN_0A: ret += "D0A"; break;
                case SPREAD_TYPE.DOWN_03: ret += "D03"; break;
                case SPREAD_TYPE.DOWN_04: ret += "D04"; break;
                case SPREAD_TYPE.DOWN_05: ret += "D05"; break;
                case SPREAD_TYPE.DOWN_10: ret += "D10"; break;
                case SPREAD_TYPE.DOWN_15: ret += "D15"; break;
                case SPREAD_TYPE.DOWN_20: ret += "D20"; break;
                case SPREAD_TYPE.DOWN_30: ret += "D30"; break;
                case SPREAD_TYPE.DOWN_40: ret += "D40"; break;
                case SPREAD_TYPE.DOWN_50: ret += "D50"; break;
                case SPREAD_TYPE.DOWN_60: ret += "D60"; break;
                case SPREAD_TYPE.UNDEFINED:
                default:
                    throw new Exception("GetProductName9101: Undefined Spread function setting");
            }

            // #1端子の機能
            switch (mSettings.Function)
            {
                // The #1 pin letters are the same as in the 8101 suffix, but here they come right
                // after the spread code.
                case Function.OE: ret += "P"; break;
                case Function.ST: ret += "S"; break;
                case Function.NC: ret += "N"; break;
                case Function.UNDEFINED:
                default:
                    throw new Exception("GetProductName9101: Undefined #1 pin function");
            }

            // 動作温度範囲
            switch (mSettings.Temperature)
            {
                // The temperature letter is the same as the second letter of the 8101 pair, but
                // here it is not subject to custom replacement.
                case Temperature.m20p70: ret += "B"; break;
                case Temperature.m40p85: ret += "G"; break;
                case Temperature.m40p105: ret += "H"; break;
                case Temperature.m40p125: ret += "J"; break;
                case Temperature.UNDEFINED:
                default:
                    throw new Exception("GetProductName9101: Undefined operating temperature range");
            }

            // 変調周波数
            switch (mSettings.ModulationFrequency)
            {
                // Each modulation frequency setting gets its own letter, A to D. UNDEFINED and
                // unlisted values throw.
                case MODULATION_FREQUENCY.RATE25p4k: ret += "A"; break;
                case MODULATION_FREQUENCY.RATE12p7k: ret += "B"; break;
                case MODULATION_FREQUENCY.RATE8p5k: ret += "C"; break;
                case MODULATION_FREQUENCY.RATE6p3k: ret += "D"; break;
                case MODULATION_FREQUENCY.UNDEFINED:
                default:
                    throw new Exception("GetProductName9101: Undefined modulation frequency");
            }

            // 変調波形
            switch (mSettings.ModulationProfile)
            {
                // The letters do not follow declaration order: TRIANGLE is C, HERSHEY_KISS is A
                // and SINE is B.
                case MODULATION_PROFILE.TRIANGLE: ret += "C"; break;
                case MODULATION_PROFILE.HERSHEY_KISS: ret += "A"; break;
                case MODULATION_PROFILE.SINE: ret += "B"; break;
                default:
                    throw new Exception("GetProductName9101: Undefined modulation profile");
            }

            // Tr/Tf
            switch (mSettings.RiseFallTime)
            {
                // Only four Tr/Tf settings are accepted here. D to J fall to the default branch
                // and throw, although the 8101 suffix accepts them.
                case RiseFallTime.Default: ret += "A"; break;
                case RiseFallTime.Fast: ret += "B"; break;
                case RiseFallTime.Slow: ret += "C"; break;
                case RiseFallTime.EstimatedAsDefault: ret += "A"; break;
                case RiseFallTime.UNDEFINED:
                default:
                    throw new Exception("GetProductName9101: Undefined Tr/Tf");
            }

            // Worked example: CENTER_05, OE, m40p85, RATE25p4k, TRIANGLE and Default give "C05" +
            // "P" + "G" + "A" + "C" + "A" = "C05PGACA".
            return ret;
        }

        /// <summary>
        /// 製品名称の組み立て9101
        /// </summary>
        private string GetProductName9101()
        {
            // 制品名称ベース
            string name = "SG-9101";

            // PKGの設定
            switch (mSettings.PKG)
            {
                case PKG.CA: name += "CA"; break;
                case PKG.CB: name += "CB"; break;
                case PKG.CE:
                case PKG.CE_AMUSE:
                    name += "CE"; break;
                case PKG.CG:
                case PKG.CG_AMUSE:
                    name += "CG"; break;
                // Unlike the 8101 and 8018 names, the automotive variants get their own codes, CGA
                // and CJA. CE_AMUSE and CG_AMUSE still share CE and CG.
                case PKG.CG_AUTOMOTIVE:
                    name += "CGA"; break;
                case PKG.CJ:
                    name += "CJ"; break;
                case PKG.CJ_AUTOMOTIVE:
                    name += "CJA"; break;
                case PKG.UNDEFINED:
                default:
                    throw new Exception("GetProductName9101: Undefined PKG size");
            }

            // The trailing space is kept for blank parts, as in the other model names.
            name += " ";

            // 全ブランク時は空欄を返す
            if (!IsBlank4SecondWrite())
            {
                // 周波数の設定
                name += string.Format("{0:F6}MHz ", mSettings.OutputFrequency);

                // サフィックス文字
                name += GetSuffix9101();
            }

            // For a non-blank part, the result looks like "SG-9101CE 24.000000MHz C05PGACA".
            return name;
        }

        // 工番記入
        private string SpecFile(string SpecNo, byte[] Memory)
        {
            // PROMのアドレスデータ
            string[] PROMAdd = {
                "00",
                "04",
                "80",
                "84",
                "88",
                "8C",
                "90",
                "94",
                "98",
                "9C",
                "A0",
                "A4",
                "A8",
                "AC",
                "B0",
                "B4",
                "B8",
                "BC",
                "C0",
                "C4",
                "C8",
                "CC",
                "D0",
                "D4",
            };

            /* 各型名でパラメータが異なります */
            double Drift_A;
            double Drift_B;
            double Drift_Wait;
            int GateTime;
            int DriftStatableTime;
            int TsencerTuning1;
            int TsencerTuning2;
            int TsencerTuning3;
            int VcxoKvMeasure1;
            int VcxoKvMeasure2;
            int VcxoKvMeasure3;
            double Drift1_Dijit;
            double Drift2_Dijit;
            double Drift3_Dijit;
            double Drift4_Dijit;
            // Package picks the drift constants. Only Drift_A, Drift_B, Drift_Wait,
            // DriftStatableTime, Drift1_Dijit and Drift2_Dijit differ between branches; the gate
            // time, tuning, Kv, Drift3 and Drift4 values are the same in every branch.
            // CG_AUTOMOTIVE is not listed, so it takes the default branch together with CG, CJ and
            // UNDEFINED.
            switch (mSettings.PKG)
            {
                case PKG.CA:
                    Drift_A = -827.57;
                    Drift_B = 8.904;
                    Drift_Wait = 0.3;
                    GateTime = 100;
                    DriftStatableTime = 900;
                    TsencerTuning1 = 20;
                    TsencerTuning2 = 50;
                    TsencerTuning3 = 47;
                    VcxoKvMeasure1 = 62;
                    VcxoKvMeasure2 = -15;
                    VcxoKvMeasure3 = 25;
                    Drift1_Dijit = -0.011;
                    Drift2_Dijit = 0.014;
                    Drift3_Dijit = -0.0120;
                    Drift4_Dijit = 0.012;
                    break;

                case PKG.CB:
                    Drift_A = -350.89;
                    Drift_B = 9.428;
                    Drift_Wait = 0.2;
                    GateTime = 100;
                    DriftStatableTime = 300;
                    TsencerTuning1 = 20;
                    TsencerTuning2 = 50;
                    TsencerTuning3 = 47;
                    VcxoKvMeasure1 = 62;
                    VcxoKvMeasure2 = -15;
                    VcxoKvMeasure3 = 25;
                    Drift1_Dijit = -0.010;
                    Drift2_Dijit = 0.015;
                    Drift3_Dijit = -0.0120;
                    Drift4_Dijit = 0.012;
                    break;

                case PKG.CE:
                case PKG.CE_AMUSE:
                    Drift_A = -328.07;
                    Drift_B = 13.079;
                    Drift_Wait = 0.1;
                    GateTime = 100;
                    DriftStatableTime = 300;
                    TsencerTuning1 = 20;
                    TsencerTuning2 = 50;
                    TsencerTuning3 = 47;
                    VcxoKvMeasure1 = 62;
                    VcxoKvMeasure2 = -15;
                    VcxoKvMeasure3 = 25;
                    Drift1_Dijit = -0.010;
                    Drift2_Dijit = 0.015;
                    Drift3_Dijit = -0.0120;
                    Drift4_Dijit = 0.012;
                    break;

                case PKG.CG:
                case PKG.CG_AMUSE:
                case PKG.CJ:
                case PKG.CJ_AUTOMOTIVE:
                case PKG.UNDEFINED:
                default:
                    Drift_A = -255.07;
                    Drift_B = 14.268;
                    Drift_Wait = 0.1;
                    GateTime = 100;
                    DriftStatableTime = 300;
                    TsencerTuning1 = 20;
                    TsencerTuning2 = 50;
                    TsencerTuning3 = 47;
                    VcxoKvMeasure1 = 62;
                    VcxoKvMeasure2 = -15;
                    VcxoKvMeasure3 = 25;
                    Drift1_Dijit = -0.005;
                    Drift2_Dijit = 0.020;
                    Drift3_Dijit = -0.0120;
                    Drift4_Dijit = 0.012;
                    break;
            }

            /* 製品型名で決まる固定パラメータ */
            string OutputFreqOffset = "0";
            string ChipID;
            // CG_AUTOMOTIVE is the only package that changes the chip ID written to the
            // ChipID_Cheak line. It also gets a -20 ppm output offset, but only when m40p125 is
            // combined with ppm50.
            if (mSettings.PKG== PKG.CG_AUTOMOTIVE)
            {
                ChipID = "2G002-A2";
                if (mSettings.Temperature == Temperature.m40p125 && mSettings.FreqTolerance == FreqTolerance.ppm50)
                {
                    OutputFreqOffset = "-20";
                }
            }
            else
            {
                ChipID = "G9P21-A2";
            }

            // These limits are filled by the model switch and printed with two decimals on the
            // Current3 and Current4 lines.
            double Current3Min;
            double Current3Max;
            double Current4Min;
            double Current4Max;
            string MPBlank = "";
            string TsencerTuning = "";
            string VcxoKvMeasure = "";
            string XtalRotationMeasure = "";
            string Freq1Measure = "";
            string Freq2Measure = "";
            // SG_8018 and SG_8101 use the same current formulas. They differ in the MPBlankFreq
            // value, and 8018 turns off every tuning and drift measurement.
            switch (mSettings.Model)
            {
                case Model.SG_8018:
                    // The formula is rounded to one decimal with banker's rounding before the
                    // margin is applied. For example, VCOFreq 2400 and output 24 give 7.2 + 1.588
                    // + 0.0096 = 8.7976. That rounds to 8.8, so the minimum is 8.0 and the maximum
                    // (next line) is 9.1.
                    Current3Min = Math.Round((0.0030 * mFreqCalc.VCOFreq) + 1.588 + (0.0004 * mSettings.OutputFrequency), 1, MidpointRounding.ToEven) - 0.8;
                    Current3Max = Math.Round((0.0030 * mFreqCalc.VCOFreq) + 1.588 + (0.0004 * mSettings.OutputFrequency), 1, MidpointRounding.ToEven) + 0.3;
                    // The same example gives 7.2 + 1.758 + 0.6264 = 9.5844. Times 0.75 that is
                    // 7.1883, which rounds to 7.2; times 1.25 (next line) it is 11.9805, which
                    // rounds to 12.0.
                    Current4Min = Math.Round(((0.0030 * mFreqCalc.VCOFreq) + 1.758 + (0.0261 * mSettings.OutputFrequency))*0.75, 1, MidpointRounding.ToEven);// 25%ダウン
                    Current4Max = Math.Round(((0.0030 * mFreqCalc.VCOFreq) + 1.758 + (0.0261 * mSettings.OutputFrequency))*1.25, 1, MidpointRounding.ToEven);// 25%アーップ
                    MPBlank = "11";
                    TsencerTuning = "OFF";
                    VcxoKvMeasure = "OFF";
                    XtalRotationMeasure = "OFF";
                    Freq1Measure = "OFF";
                    Freq2Measure = "OFF";
                    break;

                case Model.SG_8101:
                // Any model other than SG_8018 and SG_9101 takes this branch and is treated like
                // SG_8101.
                default:
                    Current3Min = Math.Round((0.0030 * mFreqCalc.VCOFreq) + 1.588 + (0.0004 * mSettings.OutputFrequency), 1, MidpointRounding.ToEven) - 0.8;
                    Current3Max = Math.Round((0.0030 * mFreqCalc.VCOFreq) + 1.588 + (0.0004 * mSettings.OutputFrequency), 1, MidpointRounding.ToEven) + 0.3;
                    Current4Min = Math.Round(((0.0030 * mFreqCalc.VCOFreq) + 1.758 + (0.0261 * mSettings.OutputFrequency))*0.75, 1, MidpointRounding.ToEven);// 25%ダウン
                    Current4Max = Math.Round(((0.0030 * mFreqCalc.VCOFreq) + 1.758 + (0.0261 * mSettings.OutputFrequency))*1.25, 1, MidpointRounding.ToEven);// 25%アーップ
                    MPBlank = "10";
                    TsencerTuning = "ON";
                    VcxoKvMeasure = "ON";
                    XtalRotationMeasure = "ON";
                    // Tolerance decides which drift check is enabled. FreqDrift1 uses the
                    // Drift1/Drift2 limits and FreqDrift2 uses the Drift3/Drift4 limits. A value
                    // not listed here leaves both flags empty.
                    switch (mSettings.FreqTolerance)
                    {
                        case FreqTolerance.ppm15:
                            Freq1Measure = "ON";
                            Freq2Measure = "OFF";
                            break;
                        case FreqTolerance.ppm20:
                            Freq1Measure = "OFF";
                            Freq2Measure = "ON";
                            break;
                        case FreqTolerance.ppm50:
                            // This package and temperature pair is the same one that receives the
                            // -20 ppm OutputFreqOffset above. For it, ppm50 uses the second drift
                            // check instead of the first.
                            if (mSettings.PKG == PKG.CG_AUTOMOTIVE && mSettings.Temperature == Temperature.m40p125)
                            {
                                Freq1Measure = "OFF";
                                Freq2Measure = "ON";
                            }
                            else
                            {
                                Freq1Measure = "ON";
                                Freq2Measure = "OFF";
                            }
                            break;
                        case FreqTolerance.ppm100:
                            Freq1Measure = "OFF";
                            Freq2Measure = "ON";
                            break;
                        case FreqTolerance.UNDEFINED:
                            Freq1Measure = "OFF";
                            Freq2Measure = "OFF";
                            break;
                    }
                    break;
                case Model.SG_9101:
                    // SG_9101 has the same formula shape as the other models, but with 1.700 and
                    // 1.800 as the constant terms instead of 1.588 and 1.758.
                    Current3Min = Math.Round((0.0030 * mFreqCalc.VCOFreq) + 1.700 + (0.0004 * mSettings.OutputFrequency), 1, MidpointRounding.ToEven) - 0.8;
                    Current3Max = Math.Round((0.0030 * mFreqCalc.VCOFreq) + 1.700 + (0.0004 * mSettings.OutputFrequency), 1, MidpointRounding.ToEven) + 0.3;
                    Current4Min = Math.Round(((0.0030 * mFreqCalc.VCOFreq) + 1.800 + (0.0261 * mSettings.OutputFrequency))*0.75, 1, MidpointRounding.ToEven);// 25%ダウン
                    Current4Max = Math.Round(((0.0030 * mFreqCalc.VCOFreq) + 1.800 + (0.0261 * mSettings.OutputFrequency))*1.25, 1, MidpointRounding.ToEven);// 25%アーップ
                    MPBlank = "10";
                    TsencerTuning = "ON";
                    VcxoKvMeasure = "ON";
                    XtalRotationMeasure = "ON";
                    // For SG_9101 the drift check follows temperature, not tolerance. Ranges up to
                    // 85 °C use FreqDrift1; 105 °C, 125 °C and UNDEFINED use FreqDrift2.
                    switch (mSettings.Temperature)
                    {
                        case Temperature.m20p70:
                            Freq1Measure = "ON";
                            Freq2Measure = "OFF";
                            break;
                        case Temperature.m40p85:
                            Freq1Measure = "ON";
                            Freq2Measure = "OFF";
                            break;
                        case Temperature.m40p105:
                            Freq1Measure = "OFF";
                            Freq2Measure = "ON";
                            break;
                        case Temperature.m40p125:
                            Freq1Measure = "OFF";
                            Freq2Measure = "ON";
                            break;
                        case Temperature.UNDEFINED:
                            Freq1Measure = "OFF";
                            Freq2Measure = "ON";
                            break;
                    }
                    break;
            }

            //エラーメッセージがあった場合、抜ける、SpecFile文字列作成を止める
            string text = "";
            // When errors were recorded, the method returns only an error heading plus one line
            // per message, and writes none of the spec lines below. The work done above is
            // discarded.
            if (this.ErrorWarning.CountError != 0)
            {
                text = "--- Error ---" + System.Environment.NewLine;
                foreach(string errmsg in this.ErrorWarning.ErrorMessage)
                {
                    text = text + errmsg + System.Environment.NewLine;
                }

                    return text;
            }

            // The header lines start with // and carry the executable file name, its file version
            // and today's date.
            text = "//------------------------------------------------------------" + System.Environment.NewLine;
            text = text + $"// SpecFile: {SpecNo}" + System.Environment.NewLine;
            text = text + $"//   Generated by {Path.GetFileName(Assembly.GetExecutingAssembly().Location)}" + System.Environment.NewLine;
            text = text + $"//      Version: {FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion}" + System.Environment.NewLine;
            text = text + $"//      Date:    {DateTime.Now.ToString("yyyy-MM-dd")}" + System.Environment.NewLine;
            text = text + "//------------------------------------------------------------" + System.Environment.NewLine;
            text = text + $"SpecFileVersion,{FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.ToString().Replace(".", "")}" + System.Environment.NewLine;
            text = text + $"GenerationDate,{DateTime.Now.ToString("yyyy/M/d H:mm")}" + System.Environment.NewLine;
            text = text + $"SpecNo,{SpecNo}" + System.Environment.NewLine;
            // The enum name is printed with underscores changed to hyphens, for example SG_9101
            // becomes SG-9101.
            text = text + $"Model,{mSettings.Model.ToString().Replace("_", "-")}" + System.Environment.NewLine;
            text = text + $"Package,{mSettings.PKG.ToString()}" + System.Environment.NewLine;
            text = text + $"OutputFreq,{mSettings.OutputFrequency:F6},[MHz]" + System.Environment.NewLine;
            text = text + $"OutputFreqOffset,{OutputFreqOffset},[ppm]" + System.Environment.NewLine;
            text = text + $"MPBlankFreq,{MPBlank},[MHz]" + System.Environment.NewLine;
            text = text + $"XtalFreq,-5000,[ppm]" + System.Environment.NewLine;
            text = text + $"Safix,{GetSuffix()}" + System.Environment.NewLine;
            // StopFunction is derived from the XOE_ST and SmartStop register values, not from
            // mSettings.Function. A nonzero XOE_ST gives ST. A zero XOE_ST gives OE when SmartStop
            // is 1, otherwise NC.
            if (mPROM.REGs["XOE_ST"].Value == 0)
            {
                if (mPROM.REGs["SmartStop"].Value == 1)
                {
                    text = text + $"StopFunction,OE" + System.Environment.NewLine;
                }
                else
                {
                    text = text + $"StopFunction,NC" + System.Environment.NewLine;
                }
            }
            else
            {
                text = text + $"StopFunction,ST" + System.Environment.NewLine;
            }
            text = text + "OperatingMode,1" + System.Environment.NewLine;
            text = text + "Vcc(Low),1.62,[V]" + System.Environment.NewLine;
            text = text + "Vcc(Mid),2.5,[V]" + System.Environment.NewLine;
            text = text + "Vcc(High),3,[V]" + System.Environment.NewLine;
            text = text + "Vp,6,[V]" + System.Environment.NewLine;
            // Writes one FAMOS line per memory byte, pairing index i with the i-th address in
            // PROMAdd and printing the byte as two uppercase hex digits. PROMAdd holds 24
            // addresses, so a Memory array longer than that throws IndexOutOfRangeException.
            for (int i=0;i < Memory.Count(); i++)
            {
                text = text + $"FAMOS,{PROMAdd[i]},{Memory[i]:X02}" + System.Environment.NewLine;
            }
            text = text + "TS_A,-0.0077" + System.Environment.NewLine;
            text = text + "TS_B,0.2467" + System.Environment.NewLine;
            text = text + "DAT0_Dijit,0.0025" + System.Environment.NewLine;
            text = text + "Kv_A,-0.2487" + System.Environment.NewLine;
            text = text + "Kv_B,16.347" + System.Environment.NewLine;
            // These package-dependent values are printed with default double formatting, which
            // follows the current culture.
            text = text + $"Drift_A,{Drift_A}" + System.Environment.NewLine;
            text = text + $"Drift_B,{Drift_B}" + System.Environment.NewLine;
            text = text + $"Drift_Wait,{Drift_Wait},sec" + System.Environment.NewLine;
            text = text + $"GateTime,{GateTime},msec" + System.Environment.NewLine;
            text = text + "Margin read setting_A,C87" + System.Environment.NewLine;
            text = text + "Margin read setting_B,CAB" + System.Environment.NewLine;
            text = text + "Drift1_DAT1T,62" + System.Environment.NewLine;
            text = text + "Drift2_DAT1T,45" + System.Environment.NewLine;
            text = text + $"Drift_Statable_time,{DriftStatableTime},msec" + System.Environment.NewLine;
            // Carries the chip ID chosen above from the package.
            text = text + $"ChipID_Cheak,ON,{ChipID}" + System.Environment.NewLine;
            // The six tuning integers are printed in pairs that cross the variable names: the
            // TsencerTuning line gets values 1 and 2, the VCXO_KvMeasure line gets TsencerTuning3
            // and VcxoKvMeasure1, and the Xtal line gets VcxoKvMeasure2 and VcxoKvMeasure3.
            text = text + $"TsencerTuning,{TsencerTuning},{TsencerTuning1},{TsencerTuning2}" + System.Environment.NewLine;
            text = text + $"VCXO_KvMeasure,{VcxoKvMeasure},{TsencerTuning3},{VcxoKvMeasure1}" + System.Environment.NewLine;
            text = text + $"Xtal_1stRotationMeasure,{XtalRotationMeasure},{VcxoKvMeasure2},{VcxoKvMeasure3}" + System.Environment.NewLine;
            text = text + "RefarenceFreqMesure,ON,25740000,26000000" + System.Environment.NewLine;
            text = text + "MPBLANKCurrentMode,OFF" + System.Environment.NewLine;
            text = text + "FAMOS_ErasingCheak,ON" + System.Environment.NewLine;
            text = text + "FAMOS_Write1,ON" + System.Environment.NewLine;
            text = text + "MarginRead1,ON" + System.Environment.NewLine;
            text = text + "FAMOS_Write2,ON" + System.Environment.NewLine;
            text = text + "MarginRead2,ON" + System.Environment.NewLine;
            text = text + "OutTerminal1,ON,4.5,10,mA" + System.Environment.NewLine;
            text = text + "OutTerminal2,ON,-10,-4.5,mA" + System.Environment.NewLine;
            text = text + "OE_Leak,ON,-300,300,nA" + System.Environment.NewLine;
            text = text + "Out_Leak,ON,-300,300,nA" + System.Environment.NewLine;
            text = text + "Freq,ON,-1,1,MHz" + System.Environment.NewLine;
            // The ON/OFF flags chosen by the model switch pick which of the two drift windows is
            // active. The package switch supplies the limits.
            text = text + $"FreqDrift1,{Freq1Measure},{Drift1_Dijit},{Drift2_Dijit},ppm" + System.Environment.NewLine;
            text = text + $"FreqDrift2,{Freq2Measure},{Drift3_Dijit},{Drift4_Dijit},ppm" + System.Environment.NewLine;
            text = text + "Current1,ON,-50,250,uA" + System.Environment.NewLine;
            text = text + "Current2,ON,-1,1,uA" + System.Environment.NewLine;
            // Prints the model-derived current limits with two decimals, for example 8.00 to 9.10
            // mA in the worked example above.
            text = text + $"Current3,ON,{Current3Min:F2},{Current3Max:F2},mA" + System.Environment.NewLine;
            text = text + $"Current4,ON,{Current4Min:F2},{Current4Max:F2},mA" + System.Environment.NewLine;
            // Only SG_9101 gets active spread-rate windows; the other models print OFF with zero
            // bounds. Bounds are in Hz. At 5 MHz and above the windows are 0.1 % to 0.3 % above
            // and below the output frequency; below 5 MHz they are 0.05 % to 0.35 %.
            if (mSettings.Model == Model.SG_9101)
            {
                if (mSettings.OutputFrequency >= 5)
                {
                    // For example, 24 MHz gives a high window of 24024000.000 to 24072000.000 Hz.
                    // The low window on the next line is 23928000.000 to 23976000.000 Hz.
                    text = text + $"SS_RateHigh,ON,{mSettings.OutputFrequency*1.001*Math.Pow(10,6):F3},{mSettings.OutputFrequency*1.003*Math.Pow(10,6):F3},Hz" + System.Environment.NewLine;
                    text = text + $"SS_RateLow,ON,{mSettings.OutputFrequency*0.997*Math.Pow(10,6):F3},{mSettings.OutputFrequency*0.999*Math.Pow(10,6):F3},Hz" + System.Environment.NewLine;
                }
                else
                {
                    text = text + $"SS_RateHigh,ON,{mSettings.OutputFrequency*1.0005*Math.Pow(10,6):F3},{mSettings.OutputFrequency*1.0035*Math.Pow(10,6):F3},Hz" + System.Environment.NewLine;
                    text = text + $"SS_RateLow,ON, {mSettings.OutputFrequency*0.9965*Math.Pow(10,6):F3},{mSettings.OutputFrequency*0.9995*Math.Pow(10,6):F3},Hz" + System.Environment.NewLine;
                }
            }
            else
            {
                text = text + $"SS_RateHigh,OFF,0,0,Hz" + System.Environment.NewLine;
                text = text + $"SS_RateLow,OFF,0,0,Hz" + System.Environment.NewLine;
            }
            // Each register dump line is appended as a // line, so the register state comes after
            // the spec lines.
            foreach (string line in DumpReg())
            {
                text = text + $"// {line}" + System.Environment.NewLine;
            }
            // The text ends with a newline after its last line.
            return text;
        }
    }
}
