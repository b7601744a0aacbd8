/*
 * Converts between a 32-byte device memory image and the settings of a device whose output
 * frequency comes from PLL divider values, and builds the image for a second write. CheckParameter
 * captures a GUI request into mSettings_GUI and validates it. DecodeMem splits the bytes into the
 * registers of mPROM, derives model, package, temperature, tolerance, function, slew rate and
 * output frequency into mSettings_Work, and names the part. CheckDevice runs both, compares the
 * request with the device, checks fixed bytes and flags, computes PLL values in mFreqCalc and,
 * when everything passes, packs them into a 10-byte frame. GetMemory4SGWriter stages the requested
 * settings and those PLL values into the registers, applies them, adds the checksum from CalcCRC
 * and returns the new image, so it expects CheckDevice to have run on the same instance first.
 * Messages gather in mErrorWarning and the write permission in bBlank4SecondWrite, and several
 * methods share and rewrite both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace PRONTO82
{
    /// <summary>
    /// One instance carries a single device through its whole cycle: every public method reads or
    /// replaces the same fields, so a decode, check or write for another device on the same
    /// instance overwrites what the previous calls left.
    /// </summary>
    public class G9P51_FAMOS
    {
        /// <summary>
        /// Null until CheckDevice or DecodeMem assigns it; DecodeMem replaces it with a new object
        /// on every call, so CheckDevice makes its own updates to it only after its DecodeMem call.
        /// </summary>
        private G9P51_Settings mSettings_Work;                  // 作業用設定。ファイル読み込み時・デバイスからの読み出し時に、ファイルまたはデバイスから、読み出された設定のこと。
        /// <summary>
        /// Null until CheckParameter runs; CheckDevice calls CheckParameter first, and
        /// GetMemory4SGWriter and DecodeMem with its flag set read the requested values from here.
        /// </summary>
        private G9P51_Settings mSettings_GUI;                   // GUIの設定。GUIからインプットされた希望仕様を表現している。
        /// <summary>
        /// Created in the constructor and created again by DecodeMem, which also adds the
        /// package-dependent lot registers; values staged with SetNextValue show in Value and
        /// GetMem only after ApplyNextValue2CurrentValue.
        /// </summary>
        private PROM mPROM;                                     // レジスタとメモリを行き来しやすいクラス

        /// <summary>
        /// Replaced, not cleared, by CheckParameter and ClearErrorWarning, so a reference taken
        /// earlier from the ErrorWarning property keeps only the old messages.
        /// </summary>
        private ErrorWarning mErrorWarning;                     // エラー警告処理クラス
        /// <summary>
        /// Holds the result of the last CheckParameter; CheckDevice clears the write flag when it
        /// is false.
        /// </summary>
        private bool bCheckParameter_Result;                    // パラメータのチェックが大丈夫かどうかのフラグ。

        /// <summary>
        /// Also written by SolveProductName_from_NVM, which sets it true for a blank image and
        /// false for a shipped one or a failed checksum, so its value is whatever the last of
        /// CheckDevice, DecodeMem or GetMemory4SGWriter left.
        /// </summary>
        private bool bBlank4SecondWrite;                        // デバイスは2回目書き込みOK（CheckDevice Method専用）

        /// <summary>
        /// Built in the constructor and rebuilt by DecodeMem; CheckDevice fills its ODIVH, ODIVL,
        /// NINT and NFRAC through CalcPLLSettings, and GetMemory4SGWriter writes those same fields
        /// into the image.
        /// </summary>
        private G9P51_FrequencyCalculator mFreqCalc;            // 周波数計算クラス

        /// <summary>
        /// Its only use here is as the argument to G9P51_Settings.CheckParameter.
        /// </summary>
        private bool bAutoProductEnable;                        // ProductName算出を自動EnableとするFlag。true で自動。   SGSettings.AutoProduct
        public bool AutoProductEnable                       // bAutoProduct の Property
        {
            get { return bAutoProductEnable; }
            set { bAutoProductEnable = value; }
        }

        /// <summary>
        /// Read only by CheckDevice: when true, a failed SupriousCheck blocks the second write.
        /// </summary>
        private bool bSpurCheckEnable;              // Surius Check Enable Flag. SGSettings.SpurCheckEnable
        public bool SpurCheckEnable
        {
            get { return bSpurCheckEnable; }
            set { bSpurCheckEnable = value; }
        }

        /// <summary>
        /// Returns the object current at the time of the call; several methods swap the field for a
        /// new one, so read it again after each operation.
        /// </summary>
        public ErrorWarning ErrorWarning        // Error Warning Property
        {
            get { return mErrorWarning; }
        }

        /// <summary>
        /// Null until a naming method or the factory-blank branch of CheckDevice sets it;
        /// SolveProductName only returns this stored value and never recomputes it.
        /// </summary>
        private string sProductName;

        /// <summary>
        /// 新しいインスタンスを返す
        /// </summary>
        public static G9P51_FAMOS Instance
        {
            // Every read of this property creates a new, separate object; nothing is shared
            // between reads.
            get { return new G9P51_FAMOS(); }
        }

        /// <summary>
        /// プライベートなコンストラクター
        /// </summary>
        private G9P51_FAMOS()
        {
            // The register map added below is the part shared by all packages; DecodeMem adds the
            // lot or wafer registers once the package is known.
            mPROM = new PROM(32);
            mErrorWarning = new ErrorWarning();
            mFreqCalc = new G9P51_FrequencyCalculator(ref mErrorWarning);
            G9P51_FAMOS_UTIL.AddRegister(mPROM);
            // Every flag starts false, so IsBlank4SecondWrite reports no permission before any
            // check has run.
            bCheckParameter_Result = false;
            bBlank4SecondWrite = false;
            bAutoProductEnable = false;
            bSpurCheckEnable = false;
        }

        /// <summary>
        /// GUIのチェックボタンが押された時に、パラメータチェックを行う。（エラーも表示）
        /// </summary>
        public bool CheckParameter(Model Model, PKG PKG, FreqTolerance FreqTolerance, Temperature Temperature, Function Function, RiseFallTime RiseFallTime , double OutputFrequency)
        {
            // ユーザインプットのパラメータキャプチャ
            mSettings_GUI = new G9P51_Settings();
            // The arguments go into a new settings object on each call, so an earlier request is
            // never merged with this one.
            mSettings_GUI.Model = Model;
            mSettings_GUI.PKG = PKG;
            mSettings_GUI.FreqTolerance = FreqTolerance;
            mSettings_GUI.Temperature = Temperature;
            mSettings_GUI.Function = Function;
            mSettings_GUI.RiseFallTime = RiseFallTime;
            mSettings_GUI.OutputFrequency = OutputFrequency;
            // パタメータチェック
            bCheckParameter_Result = mSettings_GUI.CheckParameter(bAutoProductEnable);
            // The GUI-based name is stored in sProductName even when the check fails; a later
            // DecodeMem or GetMemory4SGWriter replaces it with the name derived from the device.
            SolveProductName_from_GUISettings();
            // ErrWarnのシャローコピー
            mErrorWarning = mSettings_GUI.ErrorWarning.ShallowCopy();
            // mErrorWarning was replaced just above by the settings object's copy, so messages
            // added to the old object before this call are not in the current one.
            return bCheckParameter_Result;
        }

        /// <summary>
        /// GUIの書き込みボタンが押された時や、ゴースト書き込みするとき
        /// </summary>
        /// <param name="Memory">サイズ32バイトブランクデバイス</param>
        /// <param name="Memory_4_CSEL_Search">サイズ10バイトブランクデバイス</param>
        public bool CheckDevice(byte[] Memory,
                                Model Model, PKG PKG, FreqTolerance FreqTolerance, Temperature Temperature, Function Function, RiseFallTime RiseFallTime, double OutputFrequency,
                                out byte[] Memory_4_CSEL_Search)
        {
            // Each check below clears bBlank4SecondWrite when it fails and keeps going, so all the
            // faults are collected into messages.
            mErrorWarning.Clear();
            bBlank4SecondWrite = true;
            // DecodeMem replaces this object once the length check passes, so this one remains
            // only after the early return for a wrong length.
            mSettings_Work = new G9P51_Settings();
            // Always allocated, so the out parameter is never null; it stays all zero unless every
            // check passes.
            Memory_4_CSEL_Search = new byte[10];

            // 現在のGUIのパラメータはどんなものか表示&リストインスタンスを作る
            // 続いてmemoryをデコードし、そのリストに整理&記憶
            // できたら、リストをGUIのパラメータと比較し、説明する
            // リストにワークを反映させる
            // OKならmemory_4_csel_searchに該当するメモリを代入してかえる。

            /// =====================================
            /// GUIの設定をキャプチャする。
            /// =====================================
            CheckParameter(Model, PKG, FreqTolerance, Temperature, Function, RiseFallTime, OutputFrequency);

            /// =====================================
            /// Memoryの長さチェック
            /// =====================================
            if (Memory.Length != 32)
            {
                // A wrong length returns before decoding, so mPROM, mFreqCalc and the decoded
                // settings still hold whatever the previous device left.
                mErrorWarning.AddErrorMessage("Error: Input memory byte length is not 32 (byte).");
                bBlank4SecondWrite = false;
                return false;
            }

            /// =====================================
            /// デバイスのモードはどうか。Blankか。
            /// =====================================
            DecodeMem(Memory, true);
            // An assembly type of 0 marks a factory blank device, which cannot take the second
            // write.
            if (mPROM.REGs["Sys_assembleType"].Value == 0)
            {
                // DecodeMem returned early for this device, so the model and package compared
                // below keep the defaults of a new settings object.
                bBlank4SecondWrite = false;
                // DecodeMem skips naming for a factory blank, so the name is set here in place of
                // the GUI-based one from CheckParameter.
                sProductName = "Factory Blank";
            }
            // DecodeMem marks a blank as writable: a request the model refuses still is not.
            if (!bCheckParameter_Result)
            {
                bBlank4SecondWrite = false;
            }

            /// =====================================
            /// 機種チェック
            /// =====================================
            if (mSettings_GUI.Model == mSettings_Work.Model) { /* 何もしない */}
            else
            {
                // Any difference is an error, including a device decoded as SG_CBN or SG_CBA
                // against an SG8201 or SG8200 request.
                bBlank4SecondWrite = false;
                mErrorWarning.AddErrorMessage(string.Format("Model does not match. This device is not {0}, but {1}",
                                                   ModelExtentions.GetString(mSettings_GUI.Model),
                                                   ModelExtentions.GetString(mSettings_Work.Model)));
            }

            /// =====================================
            /// パッケージサイズ
            /// =====================================
            if (mSettings_GUI.PKG == mSettings_Work.PKG) {}
            else
            {
                bBlank4SecondWrite = false;
                mErrorWarning.AddErrorMessage(string.Format("Package Size does not match. This device is not {0}, but {1}",
                                                   PkgExtentions.GetString(mSettings_GUI.PKG),
                                                   PkgExtentions.GetString(mSettings_Work.PKG)));
            }
            
            /// =====================================
            /// Zero check
            /// =====================================
            foreach (int j in new int[] {5, 10, 11, 25, 26, 28, 29, 30, 31 })
            {
                // The nine listed addresses must read zero on a device ready for the second write;
                // byte 25 is also the byte CalcCRC uses as the stored checksum. Each nonzero byte
                // adds its own message, giving address and value in decimal.
                if(Memory[j] != 0) {
                    bBlank4SecondWrite = false;
                    mErrorWarning.AddErrorMessage(string.Format("Error: NVM addr; {0} shall be zero, but {1}.", j, Memory[j]));
                }
            }

            /// =====================================
            /// One check
            /// =====================================
            Dictionary<string, int> expectedValues = new Dictionary<string, int>{
                                        { "Shipment", 0},
                                        { "Shipment_Kill", 0},
                                        { "Sys_assembleType", 1 }
                                    };
            // Shipment and Shipment_Kill must both be 0 and Sys_assembleType must be 1, so an
            // already shipped device and a factory blank both fail here; each mismatch adds one
            // message.
            foreach (string key in expectedValues.Keys)
            {
                // The values compared are the ones DecodeMem read from the device, before anything
                // is staged.
                if (mPROM.REGs[key].Value != expectedValues[key])
                {
                    bBlank4SecondWrite = false;
                    mErrorWarning.AddErrorMessage(string.Format("Error: NVM '{0}' shall be {1}, but {2}.", key, expectedValues[key], mPROM.REGs[key].Value));
                }
            }

            /// =====================================
            /// 周波数許容差、機種はどうか。
            /// =====================================
            if (mPROM.REGs["TC_gain3rdLT"].Value % 2 == 0)
            {
                // An even TC_gain3rdLT is the SG-8201 case, as in DecodeMem, and accepts
                // Temperature.m40p105 with FreqTolerance.ppm15 or Temperature.m40p125 with
                // FreqTolerance.ppm25. A supported pair goes into the work settings and overrides
                // what DecodeMem read from OPE_TEMP.
                if (Temperature == Temperature.m40p105 && FreqTolerance == FreqTolerance.ppm15)
                {
                    mSettings_Work.Temperature = Temperature.m40p105;
                    mSettings_Work.FreqTolerance = FreqTolerance.ppm15;
                }
                else if (Temperature == Temperature.m40p125 && FreqTolerance == FreqTolerance.ppm25)
                {
                    mSettings_Work.Temperature = Temperature.m40p125;
                    mSettings_Work.FreqTolerance = FreqTolerance.ppm25;
                }
                else
                {
                    bBlank4SecondWrite = false;
                    mErrorWarning.AddErrorMessage(string.Format("Error: SG-8201 doesn't support a conbination of the operating temperature range: {0} and the frequency tolerance {1}.",
                                                                OpeTempExtentions.GetSymbol(Temperature),
                                                                FreqToleranceExtentions.GetSymbol(FreqTolerance)));
                }
            }
            else
            {
                // An odd value is the SG-8200 case, which accepts only Temperature.m40p125 with
                // FreqTolerance.ppm50.
                if (Temperature == Temperature.m40p125 && FreqTolerance == FreqTolerance.ppm50)
                {
                    mSettings_Work.Temperature = Temperature.m40p125;
                    mSettings_Work.FreqTolerance = FreqTolerance.ppm50;
                }
                else
                {
                    bBlank4SecondWrite = false;
                    mErrorWarning.AddErrorMessage(string.Format("Error: SG-8200 doesn't support a conbination of the operating temperature range: {0} and the frequency tolerance {1}.",
                                                                OpeTempExtentions.GetSymbol(Temperature),
                                                                FreqToleranceExtentions.GetSymbol(FreqTolerance)));
                }
            }
            
            /// =====================================
            /// Xtal frequency IDE
            /// =====================================
            if (! mSettings_Work.CheckValidXTAL((int)mPROM.REGs["XTAL"].Value))
            {
                // The validity test runs on the XTAL register value read from the device, cast to
                // int.
                bBlank4SecondWrite = false;
                mErrorWarning.AddErrorMessage(string.Format("XTAL value is not correct: {0}", mPROM.REGs["XTAL"].Value));
            }

            /// =====================================
            /// パッケージサイズがチェック
            /// =====================================
            if (mSettings_GUI.PKG == mSettings_Work.PKG) { /* 何もしない */}
            else
            {
                bBlank4SecondWrite = false;
                mErrorWarning.AddErrorMessage(string.Format("Package mismatch between the GUI setting and the device. Please double check the device."));
            }

            /// =============================
            /// Memory 長肩チェック
            /// =============================
            if (Memory_4_CSEL_Search.Length != 10)
            {
                mErrorWarning.AddErrorMessage("Internal Error. Memory_4_CSEL_Search length shall be 10");
                bBlank4SecondWrite = false;
            }
            else
            {
                // 周波数の設定データは CSEL_SearchMemory に当たるのでデバイスにも書き込む。
                mFreqCalc.CalcPLLSettings(OutputFrequency);
                // The CalcPLLSettings call just above fills ODIVH, ODIVL, NINT and NFRAC for the
                // requested frequency; the frame below and GetMemory4SGWriter both read them, so
                // that method depends on this call having run. With SpurCheckEnable false the
                // jitter check is skipped.
                if (bSpurCheckEnable==true && !(mFreqCalc.SupriousCheck()))
                {
                    mErrorWarning.AddErrorMessage("Error: This combination of the device and the output frequency is expected the larger jitter than the others.");
                    bBlank4SecondWrite = false;
                }
            }

            /// =====================================
            /// 2回目書き込みOKの場合だけ、SGWriterに送信するデータを作る
            /// =====================================
            if (bBlank4SecondWrite)
            {
                // Packs the same flags that DecodeMem reads: bit 3 is Shipment, bit 2 is
                // Shipment_Kill, bits 1-0 are Sys_assembleType.
                Memory_4_CSEL_Search[0] = (byte)((mPROM.REGs["Shipment"].Value      & 1)<<3 |
                                                 (mPROM.REGs["Shipment_Kill"].Value & 1)<<2 |
                                                 (mPROM.REGs["Sys_assembleType"].Value & 3)<<0 );
                // Byte 1 stays zero; bytes 2-9 carry the PLL values.
                Memory_4_CSEL_Search[1] = 0;
                // The 10-byte frame carries 4 bits per byte: ODIVH is split 2+1 bits, NINT 4+2
                // bits, and NFRAC 2+4+4+4+4 = 18 bits, from most to least significant.
                Memory_4_CSEL_Search[2] = (byte)((mFreqCalc.ODIVH & 0b110) >> 1);
                // Example: ODIVH = 5 (0b101) puts 2 in byte 2 and 0b1000 in byte 3, with ODIVL in
                // bits 2-0 of byte 3.
                Memory_4_CSEL_Search[3] = (byte)((mFreqCalc.ODIVH & 0b001) << 3 | 
                                                 (mFreqCalc.ODIVL ) );
                // Example: NINT = 45 (0b101101) puts 0b1011 = 11 in byte 4 and 0b01 << 2 = 4 in
                // the upper half of byte 5.
                Memory_4_CSEL_Search[4] = (byte)((mFreqCalc.NINT & 0b111100) >> 2);
                // Byte 5 holds the low two bits of NINT in bits 3-2 and NFRAC bits 17-16 in bits
                // 1-0.
                Memory_4_CSEL_Search[5] = (byte)((mFreqCalc.NINT & 0b000011) << 2 |
                                                 (mFreqCalc.NFRAC & 0b110000000000000000) >> 16);
                // Example: NFRAC = 0x2ABCD gives 2 in the low bits of byte 5 and 0xA, 0xB, 0xC and
                // 0xD in bytes 6 to 9.
                Memory_4_CSEL_Search[6] = (byte)((mFreqCalc.NFRAC & 0b001111000000000000) >> 12);
                Memory_4_CSEL_Search[7] = (byte)((mFreqCalc.NFRAC & 0b000000111100000000) >> 8);
                Memory_4_CSEL_Search[8] = (byte)((mFreqCalc.NFRAC & 0b000000000011110000) >> 4);
                Memory_4_CSEL_Search[9] = (byte)( mFreqCalc.NFRAC & 0b000000000000001111);
            }

            // The same value stays readable through IsBlank4SecondWrite until a later decode or
            // naming call changes it.
            return bBlank4SecondWrite;
        }

        /// <summary>
        /// CheckDevice Method のチェックが終わった後で、OKだった場合はTrueを返す。
        /// </summary>
        public bool IsBlank4SecondWrite()
        {
            // DecodeMem and GetMemory4SGWriter both reach SolveProductName_from_NVM, which
            // rewrites this flag, so the value reflects the last such call and not necessarily
            // CheckDevice.
            return bBlank4SecondWrite;
        }

        /// <summary>
        /// SGWriterの書き込みに使うメモリを、SGWriterに渡される後の32バイトを作成して返す。
        /// CheckDeviceに成功していることを確認した上でこのメソッドを使うこと。
        /// </summary>
        /// <param name="CSEL">CSEL Index of SG_CmnDrv.ControlCSEL_CIN65/85NCB98M304()</param>
        public byte[] GetMemory4SGWriter(Int32 CSEL, Int32 AgencyCode, out string ProductName)
        {
            
            /// =====================================
            /// Memory用のRegVauleを作る
            /// =====================================
            mPROM.REGs["Shipment"].SetNextValue(1);

            // From here on values are only staged: Value still returns what the device held until
            // the apply loop further down, so the loop-filter trims and TC_gainDC below read the
            // device's own values. Each function writes the four output-control registers in the
            // combination DecodeMem matches, so the two tables must change together.
            switch (mSettings_GUI.Function)
            {
                case PRONTO82.Function.OE:              // 'O'E'
                    mPROM.REGs["Sys_OePolarity"].SetNextValue(0);
                    mPROM.REGs["IO_OeTerminal" ].SetNextValue(1);   // OE
                    mPROM.REGs["Sys_OeType"    ].SetNextValue(0);   // 出力だけON
                    mPROM.REGs["IO_OutTerminal"].SetNextValue(1);   // OUT
                    break;
                case PRONTO82.Function.XST:             // 'X'_'S'T
                    mPROM.REGs["Sys_OePolarity"].SetNextValue(0);
                    mPROM.REGs["IO_OeTerminal" ].SetNextValue(0);   // なし
                    mPROM.REGs["Sys_OeType"    ].SetNextValue(1);   // 全体回路停止
                    mPROM.REGs["IO_OutTerminal"].SetNextValue(1);
                    break;
                case PRONTO82.Function.XOE:             // X
                    mPROM.REGs["Sys_OePolarity"].SetNextValue(1);
                    mPROM.REGs["IO_OeTerminal" ].SetNextValue(4);   // E
                    mPROM.REGs["Sys_OeType"    ].SetNextValue(0);   // 出力だけON
                    mPROM.REGs["IO_OutTerminal"].SetNextValue(1);
                    break;
                case PRONTO82.Function.ST:              // 'S'_'T'
                    mPROM.REGs["Sys_OePolarity"].SetNextValue(1);
                    mPROM.REGs["IO_OeTerminal" ].SetNextValue(1);   // S
                    mPROM.REGs["Sys_OeType"    ].SetNextValue(1);   // 全体回路停止
                    mPROM.REGs["IO_OutTerminal"].SetNextValue(1);
                    break;
                // UNDEFINED or any other value falls back to the OE combination.
                default:
                    mPROM.REGs["Sys_OePolarity"].SetNextValue(0);   // デフォルトではこの設定にしておく
                    mPROM.REGs["IO_OeTerminal" ].SetNextValue(1);
                    mPROM.REGs["Sys_OeType"    ].SetNextValue(0);
                    mPROM.REGs["IO_OutTerminal"].SetNextValue(1);
                    break;
            }

            // UserがDefault方式でレートを指定された場合は、周波数から表作りを行ってEEPROMに書き込みする。
            RiseFallTime tmpRiseFallTime = mSettings_GUI.RiseFallTime;
            // Default is resolved using the same frequency bands that DecodeMem uses to recognise
            // Default, so the two have to stay in step.
            if(mSettings_GUI.OutputFrequency <= 50.0)
            {
                // Only a Default request changes; an explicit choice is kept in every band. 50.0
                // MHz exactly belongs to this first band.
                if (tmpRiseFallTime == RiseFallTime.Default)
                {
                    tmpRiseFallTime = RiseFallTime.Slowest;
                }
            }
            else if(mSettings_GUI.OutputFrequency > 50.0 & mSettings_GUI.OutputFrequency <= 75.0)
            {
                // Example: Default at 60 MHz becomes Slower here and later writes slew rate 1.
                if (tmpRiseFallTime == RiseFallTime.Default)
                {
                    tmpRiseFallTime = RiseFallTime.Slower;
                }
            }
            else if(mSettings_GUI.OutputFrequency > 75.0 & mSettings_GUI.OutputFrequency <= 125.0)
            {
                if (tmpRiseFallTime == RiseFallTime.Default)
                {
                    tmpRiseFallTime = RiseFallTime.Faster;
                }
            }
            else if(mSettings_GUI.OutputFrequency > 125.0)
            {
                if (tmpRiseFallTime == RiseFallTime.Default)
                {
                    tmpRiseFallTime = RiseFallTime.Fastest;
                }
            }
            // Example: Default at 100 MHz becomes Faster and writes 2; an explicit Slowest at 100
            // MHz writes 0, which DecodeMem reads back as Slowest rather than Default.
            switch (tmpRiseFallTime)
            {
                case PRONTO82.RiseFallTime.Fastest: // Fastest
                    mPROM.REGs["Obuf_trimSlewRate"].SetNextValue(3);
                    break;
                case PRONTO82.RiseFallTime.Faster: // Faster
                    mPROM.REGs["Obuf_trimSlewRate"].SetNextValue(2);
                    break;
                case PRONTO82.RiseFallTime.Slower: // Slower
                    mPROM.REGs["Obuf_trimSlewRate"].SetNextValue(1);
                    break;
                case PRONTO82.RiseFallTime.Slowest: // Slowest
                    mPROM.REGs["Obuf_trimSlewRate"].SetNextValue(0);
                    break;
                // Reached by UNDEFINED, and by a Default left unresolved when OutputFrequency
                // fails all four band tests, as NaN does.
                default:
                    mPROM.REGs["Obuf_trimSlewRate"].SetNextValue(0);
                    break;
            }

            // The loop-filter trim values are written back unchanged, so the NVM keeps what was
            // read from the device.
            mPROM.REGs["PllLpf_trimC3"].SetNextValue(mPROM.REGs["PllLpf_trimC3"].Value);        // リードバック
            mPROM.REGs["PllLpf_trimC4"].SetNextValue(mPROM.REGs["PllLpf_trimC4"].Value);        // リードバック
            // Only the low 6 bits of CSEL are kept.
            mPROM.REGs["PllVco_capSel"].SetNextValue((UInt32)(CSEL & 0b111111));
            // AgencyCode is cast to unsigned, so a negative code becomes a large UInt32 value.
            mPROM.REGs["AGENCY"].SetNextValue((UInt32)AgencyCode);

            // These four come from the CalcPLLSettings call in CheckDevice; without that call they
            // hold whatever mFreqCalc held before.
            mPROM.REGs["Pll_odivH"].SetNextValue((UInt32)mFreqCalc.ODIVH);
            mPROM.REGs["Pll_odivL"].SetNextValue((UInt32)mFreqCalc.ODIVL);
            mPROM.REGs["FdivInt"].SetNextValue((UInt32)mFreqCalc.NINT);
            mPROM.REGs["FdivFrac"].SetNextValue((UInt32)mFreqCalc.NFRAC);

            // Uses the same codes DecodeMem reads: 0 for Temperature.m40p125 and 2 for
            // Temperature.m40p105; any other temperature is written as 0.
            switch (mSettings_GUI.Temperature)
            {
                case Temperature.m40p125:
                    mPROM.REGs["OPE_TEMP"].SetNextValue(0);
                    break;
                case Temperature.m40p105:
                    mPROM.REGs["OPE_TEMP"].SetNextValue(2);
                    break;
                default:
                    mPROM.REGs["OPE_TEMP"].SetNextValue(0);
                    break;
            }


            // TC_gainDC
            UInt32 tmpDCDAT = mPROM.REGs["TC_gainDC"].Value;
            // The top bit of TC_gainDC works as a sign flag over a 128 offset: adding or
            // subtracting 128 switches between that form and a plain offset number before the
            // frequency correction is added, and the second flip below switches it back. Example:
            // 0x85 gives 5, and 0x05 gives 133.
            if ((tmpDCDAT & 0b10000000) == 0b10000000)  // 向きが+の時には、-にしてちゃんとマイナス方向に作動させる必要がある
            {
                tmpDCDAT -= 128;
            }
            else
            {
                tmpDCDAT += 128;
            }
            // The correction only applies from 30 MHz up. For CJ at 100 MHz, -0.1145*100+2.9148 =
            // -8.5352, rounded to -9; for CG at 100 MHz, -0.1237*100-0.0406 = -12.41, rounded to
            // -12.
            if (mSettings_GUI.OutputFrequency >= 30.0) // 30MHz以上のとき補正を行う。
            {
                // The package comes from the decoded device and the frequency from the GUI; other
                // packages, like frequencies below 30 MHz, get no correction. Example: 0x05
                // becomes 133, drops by 12 to 121 at 100 MHz on CG, and the final flip gives 249
                // (0xF9).
                if (mSettings_Work.PKG == PKG.CJ || mSettings_Work.PKG == PKG.CJ_AUTOMOTIVE )
                {
                    // The rounded double is added to an unsigned value and cast back, so a
                    // negative sum wraps around as a UInt32 rather than going below zero.
                    tmpDCDAT = (UInt32) ( tmpDCDAT + Math.Round(-0.1145 * mSettings_GUI.OutputFrequency + 2.9148, 0) );
                }
                else if (mSettings_Work.PKG == PKG.CG || mSettings_Work.PKG == PKG.CG_AUTOMOTIVE)
                {
                    tmpDCDAT = (UInt32)(tmpDCDAT + Math.Round(-0.1237 * mSettings_GUI.OutputFrequency -0.0406, 0));
                }
            }
            // This flip returns the value to its stored form; without a correction the two flips
            // cancel, so 0x85 goes to 5 and back to 0x85.
            if ((tmpDCDAT & 0b10000000) == 0b10000000)  // 向きが+の時には、-にしてちゃんとマイナス方向に作動させる必要がある
            {
                tmpDCDAT -= 128;
            }
            else
            {
                tmpDCDAT += 128;
            }
            // The corrected value goes to THL_DAT0; TC_gainDC itself stays as read.
            mPROM.REGs["THL_DAT0"].SetNextValue(tmpDCDAT);

            //作ったSetNextValueを反映させ、NextValueに反映。
            foreach (REG reg in mPROM.REGs.Values)
            {
                // Until this loop runs, GetMem and Value still give the device's values.
                reg.ApplyNextValue2CurrentValue();
            }


            // The checksum is computed only after every other register has been applied, with byte
            // 25 zeroed, so it covers the final image. Moving this above the first apply loop
            // would checksum stale values.
            mPROM.REGs["Sys_CRC"].SetNextValue((UInt32)(CalcCRC(mPROM.GetMem(), false)));
            // Applies the staged checksum so that GetMem includes it.
            foreach (REG reg in mPROM.REGs.Values)
            {
                reg.ApplyNextValue2CurrentValue();
            }


            /// ===================================
            /// 作業用設定に、GUI設定を反映させる
            /// ===================================
            mSettings_Work.FreqTolerance  = mSettings_GUI.FreqTolerance;
            // Model and package stay as decoded from the device and only the user's choices are
            // copied in, so the name built below joins the device's prefix with the requested
            // suffix.
            mSettings_Work.Temperature    = mSettings_GUI.Temperature;
            mSettings_Work.Function       = mSettings_GUI.Function;
            mSettings_Work.RiseFallTime = mSettings_GUI.RiseFallTime;
            // The name read from the NVM carries the frequency the image's PLL setting makes.
            mSettings_Work.OutputFrequency = mFreqCalc.CalcOutputFrequency(mFreqCalc.ODIVH, mFreqCalc.ODIVL, mFreqCalc.NINT, mFreqCalc.NFRAC);


            // The NVM name is rebuilt from the image just made, with Shipment now 1, so it takes
            // the shipped form unless its checksum fails; then the error text does not match and
            // the catch runs. That call also sets bBlank4SecondWrite to false.
            try
            {
                // Group 1 is the model prefix, group 2 the frequency text and group 4 the T
                // suffix. An empty match makes mc[0] throw, which the catch turns into a
                // product-name error.
                MatchCollection mc = Regex.Matches(SolveProductName_from_NVM(), @"(SG-.*)\s(\d{1,3}([\.,]\d{1,6})*)MHz\s(T[A-Z]{4,8})");
                // The returned name keeps groups 1 and 4 from the NVM name but prints the GUI
                // frequency with six decimals in place of group 2. A frequency of 1000 MHz or more
                // has four integer digits, which group 2 cannot match after the space, so it also
                // ends in the catch.
                ProductName = mc[0].Groups[1].Value + string.Format(" {0:F6}MHz ", mSettings_GUI.OutputFrequency) + mc[0].Groups[4].Value;

                // Group 2 is parsed as the frequency the image's PLL setting makes; a failed parse
                // also ends in the catch.
                double FreqResolved_from_ProductName = Double.Parse(mc[0].Groups[2].Value);
                // A name frequency more than 10 ppm above or below the target raises the warning.
                if (!(Math.Abs(FreqResolved_from_ProductName - mSettings_GUI.OutputFrequency) / mSettings_GUI.OutputFrequency < 0.000010)) //10ppm
                {
                    // Example: a 100 MHz target with 100.0005 in the name gives 5e-6, below 10
                    // ppm, so no warning; 100.002 gives 2e-5 and adds it. A zero target makes the
                    // ratio NaN or infinite, which also adds it.
                    this.ErrorWarning.AddWarningMessage(string.Format("Warning: target output frequency ({0:F6} MHz) and calculated output frequency ({1:F6} MHz) is differ more than 10 ppm.", mSettings_GUI.OutputFrequency, FreqResolved_from_ProductName));
                }
            }
            catch
            {
                // Any exception in the block, from the match, the indexing or the parse, gives
                // this fixed name and one error; the image is still returned.
                ProductName = "Product Name Error";
                this.ErrorWarning.AddErrorMessage(string.Format("Error: Product Name error"));
            }

            // Returns the image built from the registers: the changes staged above plus the
            // checksum.
            return mPROM.GetMem();
        }

        /// <summary>
        /// ErrWarnを一度も探っていないもので初期化する。
        /// </summary>
        public void ClearErrorWarning()
        {
            // A new, empty object takes the field's place; one obtained earlier through
            // ErrorWarning keeps its messages.
            mErrorWarning = new ErrorWarning();
        }

        /// <summary>
        /// 現在の設定を文字列配列に変換して返す。それを使って利用者がデバッグ可能。再スキャン不可。
        /// DecodeMem後にうごかすこと。
        /// 完全に開発用。
        /// </summary>
        public String[] DumpReg()
        {
            // 32バイトのメモリの並び順。DumpMem内に確立されているリストの順番からはパッケージタイプによる差異は大きいので、
            // 場合分けしながら順番に並べ替え。
            List<string> DumpRegOrderNormal = new List<string>{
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
                                        "PllOut_xmodeSmartStart"
                                    };
            // These registers sit outside the shared order and both package branches append them
            // last. Reading mSettings_Work.PKG below requires CheckDevice or DecodeMem to have set
            // mSettings_Work.
            List<string> DumpRegDevide = new List<string> {"Sys_CRC", "OPE_TEMP", "AGENCY", "PKG", "XTAL", "FdivInt", "FdivFrac", "THL_DAT0"};
            List<string> DumpReg_PROD_LOT_WAFER = new List<string>{
                                        "LOT_ID",
                                        "Wafer_No",
                                        "Wafer_X",
                                        "Wafer_Y"};
            List<string> DumpReg_PROD_LOT_3633 = new List<string>
            {
                                        "PROD_LOT_LETTER",
                                        "PROD_LOT_NO",
                                        "PROD_SERIAL"};

            // Automotive parts list the wafer registers, other parts the lot and serial registers;
            // both lists then end with the same extra registers.
            if(mSettings_Work.PKG == PKG.CG_AUTOMOTIVE || mSettings_Work.PKG == PKG.CJ_AUTOMOTIVE)
            {
                DumpRegOrderNormal.AddRange(DumpReg_PROD_LOT_WAFER);
                DumpRegOrderNormal.AddRange(DumpRegDevide);
            }
            else
            {
                DumpRegOrderNormal.AddRange(DumpReg_PROD_LOT_3633);
                DumpRegOrderNormal.AddRange(DumpRegDevide);
            }
            // Both names refer to the same list, so the additions above are what the loop below
            // prints.
            List<string> DumpRegOrder = DumpRegOrderNormal;

            List<String> TempDumpSettingsInfo = new List<string>();

            TempDumpSettingsInfo.Add("--- Start of dump -------------------------------");
            // The status line follows Shipment alone: 1 reads as written, any other value as
            // blank.
            if (mPROM.REGs["Shipment"].Value==1)
            {
                TempDumpSettingsInfo.Add("NVM:                    Final (2nd-program area written)");
            }
            else
            {
                TempDumpSettingsInfo.Add("NVM:                    Blank (2nd-program area blank)");
            }

            TempDumpSettingsInfo.Add("----------------------------------");
            TempDumpSettingsInfo.Add(string.Format("Model:                  {0}", ModelExtentions.GetString(mSettings_Work.Model)));
            TempDumpSettingsInfo.Add(string.Format("PKG:                    {0}", PkgExtentions.GetString(mSettings_Work.PKG)));
            TempDumpSettingsInfo.Add(string.Format("Reference Freq [MHz]:   {0:F9}", mFreqCalc.ReferenceFrequency));
            // The crystal name is printed only when CheckValidXTAL accepts the register value;
            // otherwise a fixed text is printed and the empty argument goes unused.
            if (mSettings_Work.CheckValidXTAL((int)mPROM.REGs["XTAL"].Value))
            {
                TempDumpSettingsInfo.Add(string.Format("Xtal:                   {0}", XtalExtentions.GetString((XTAL)mPROM.REGs["XTAL"].Value)));
            }
            else
            {
                TempDumpSettingsInfo.Add(string.Format("Xtal:                   Can't be identified.", ""));
            }

            TempDumpSettingsInfo.Add("----------------------------------");
            // Frequency, suffix and PLL values are listed only for a shipped image, because
            // DecodeMem computes the output frequency only then.
            if (mPROM.REGs["Shipment"].Value == 1)
            {
                // These values come from mFreqCalc as DecodeMem or a later GetMemory4SGWriter left
                // it.
                TempDumpSettingsInfo.Add(string.Format("Output Frequency [MHz]: {0:F6}", mFreqCalc.OutputFrequency));
                TempDumpSettingsInfo.Add(string.Format("Suffix:                 {0}", GetSuffix(mSettings_Work)));
                TempDumpSettingsInfo.Add(string.Format("Voltage Range:          T (1.8 ~ 3.3 V Typ)"));
                TempDumpSettingsInfo.Add(string.Format("Frequency Tolerance:    {0}", FreqToleranceExtentions.GetString(mSettings_Work.FreqTolerance)));
                TempDumpSettingsInfo.Add(string.Format("Temperature Range:      {0}", OpeTempExtentions.GetString(mSettings_Work.Temperature)));
                TempDumpSettingsInfo.Add(string.Format("Function:               {0}", FuncExtentions.GetString(mSettings_Work.Function)));
                TempDumpSettingsInfo.Add(string.Format("Rise/Fall speed:        {0}", RiseFallExtentions.GetString(mSettings_Work.RiseFallTime)));

                TempDumpSettingsInfo.Add("----------------------------------");
                TempDumpSettingsInfo.Add(string.Format("Reference Freq [MHz]:   {0:F9}", mFreqCalc.ReferenceFrequency));
                TempDumpSettingsInfo.Add(string.Format("Output Freq [MHz]:      {0:F9}", mFreqCalc.OutputFrequency));
                TempDumpSettingsInfo.Add(string.Format("N:                      {0:F9}", mFreqCalc.N));
                TempDumpSettingsInfo.Add(string.Format("ODIVH:                  0x{0:X}", mFreqCalc.ODIVH));
                TempDumpSettingsInfo.Add(string.Format("ODIVL:                  0x{0:X}", mFreqCalc.ODIVL));
                TempDumpSettingsInfo.Add(string.Format("NINT_REG:               0x{0:X}", mFreqCalc.NINT));
                TempDumpSettingsInfo.Add(string.Format("NFRAC_REG:              0x{0:X}", mFreqCalc.NFRAC));

                TempDumpSettingsInfo.Add("----------------------------------");
            }
            // Every name goes through the indexer, so a name not in mPROM throws; after a
            // factory-blank decode the lot or wafer registers were never added. Example: a
            // register holding 26 prints as name,0d26,0x1A.
            foreach (string key in DumpRegOrder)
            {
                // Each register is printed in decimal and in hex from the same argument.
                TempDumpSettingsInfo.Add(string.Format("{0},0d{1},0x{1:X}", key, mPROM.REGs[key].Value));
            }

            TempDumpSettingsInfo.Add("----------------------------------");
            byte[] mem = mPROM.GetMem();
            for(int i = 0; i < mem.Length; i++)
            {
                // One line per memory byte, address then value, each as two hex digits; for a
                // 32-byte image the last address is 1F.
                TempDumpSettingsInfo.Add(string.Format("{0:X02},{1:X02}", i, mem[i]));
            }

            TempDumpSettingsInfo.Add("----------------------------------");
            // The summary and messages come from the current error object, so they include only
            // what was added since it was last replaced.
            TempDumpSettingsInfo.Add($"{mErrorWarning.CountError} Errors, {mErrorWarning.CountWarning} Warnings");
            // Errors are listed before warnings.
            foreach (string str in mErrorWarning.ErrorMessage)
            {
                TempDumpSettingsInfo.Add(str);
            }
            foreach (string str in mErrorWarning.WarningMessage)
            {
                TempDumpSettingsInfo.Add(str);
            }

            TempDumpSettingsInfo.Add("--- End of Dump -------------------------------");
            TempDumpSettingsInfo.Add("");
            return TempDumpSettingsInfo.ToArray();
        }

        /// <summary>
        /// Decode Memory and write the settings in this._SG_Settings_Work
        /// only work when Memory has all necessary things.
        /// </summary>
        public void DecodeMem(byte[] Memory, bool apply_user_in_outputfrequency = false)
        {
            // A fresh PROM drops every value staged or applied on the previous one, including an
            // image made by GetMemory4SGWriter.
            mPROM = new PROM(32);
            // CheckDevice passes true to keep the messages it gathered before this call; with
            // false the list is cleared first.
            if (! apply_user_in_outputfrequency)
            {
                mErrorWarning.Clear();
            }
            G9P51_FAMOS_UTIL.AddRegister(mPROM);
            // This first decode fills the shared registers; the lot registers are laid out only
            // after the package is known.
            mPROM.Memory2RegValue(Memory);

            // Every field not set below keeps the default of a new settings object; a factory
            // blank returns before any is set.
            mSettings_Work = new G9P51_Settings();

            // A blank device stops decoding here, so the model, frequency calculator and product
            // name are left as they were.
            if (mPROM.REGs["Sys_assembleType"].Value == 0)
            {
                // On this path neither the lot or wafer registers nor bBlank4SecondWrite are
                // touched, so a caller such as CheckDevice sets the flag itself.
                mErrorWarning.AddErrorMessage("Error; This is a SG-82 Series Blank Device.");
                return;
            }

            // Package right now shall be decoded because it affects to resegistor allocation.
            mSettings_Work.PKG = ((PKG)mPROM.REGs["PKG"].Value);

            // Both layouts share bytes 21-24, so which registers exist after this depends only on
            // the decoded PKG value.
            if (mSettings_Work.PKG == PKG.CG_AUTOMOTIVE || mSettings_Work.PKG == PKG.CJ_AUTOMOTIVE)
            {
                // Automotive parts hold lot, wafer number and wafer X/Y in bytes 21-24. LOT_ID has
                // 11 bits: 8 from byte 21 and the top 3 bits of byte 22.
                mPROM.AddReg("LOT_ID", new BitPosition[] { new BitPosition(21, 0b11111111, 0, 3), new BitPosition(22, 0b11100000, 5, 0) }, 11, 0b111_11111111, 0);
                mPROM.AddReg("Wafer_No", new BitPosition(22, 0b00011111, 0, 0), 5, 0b00011111, 0);
                mPROM.AddReg("Wafer_X", new BitPosition(23, 0b11111111, 0, 0), 8, 0b11111111, 0);
                mPROM.AddReg("Wafer_Y", new BitPosition(24, 0b11111111, 0, 0), 8, 0b11111111, 0);
                // A second decode is needed because the registers just added have no values until
                // Memory2RegValue runs again.
                mPROM.Memory2RegValue(Memory);  // Re-decode
            }
            else
            {
                // Other packages hold a 2-bit lot letter, a 17-bit lot number (6+8+3 bits) and a
                // 13-bit serial (5+8 bits) in the same bytes 21-24.
                mPROM.AddReg("PROD_LOT_LETTER", new BitPosition(21, 0b11000000, 6, 0), 2, 0b0000_0011, 0);
                mPROM.AddReg("PROD_LOT_NO",     new BitPosition[] { new BitPosition(21, 0b00111111, 0, 11),
                                                                     new BitPosition(22, 0b11111111, 0, 3),
                                                                     new BitPosition(23, 0b11100000, 5, 0) },
                                                                    17, 0b1_11111111_11111111, 0);
                mPROM.AddReg("PROD_SERIAL",     new BitPosition[] { new BitPosition(23, 0b00011111, 0, 8),
                                                                    new BitPosition(24, 0b11111111, 0, 0) },
                                                                    13, 0b1_1111_1111_1111, 0);
                mPROM.Memory2RegValue(Memory);  // Re-decode
            }

            /// =====================================
            /// 機種情報　はどうか。
            /// =====================================
            if (mPROM.REGs["Pll_FdivFrac"].Value == 0)
            {
                // A zero Pll_FdivFrac selects the CBN/CBA branch: automotive packages give SG_CBA,
                // others SG_CBN.
                if (mSettings_Work.PKG == PRONTO82.PKG.CG_AUTOMOTIVE || mSettings_Work.PKG == PRONTO82.PKG.CJ_AUTOMOTIVE)
                {
                    mSettings_Work.Model = Model.SG_CBA;
                }
                else
                {
                    mSettings_Work.Model = Model.SG_CBN;
                }

                // Temperature and tolerance follow the same rules as the SG-8201 and SG-8200
                // branches below: an even TC_gain3rdLT reads OPE_TEMP for both, an odd one fixes
                // FreqTolerance.ppm50 and reads only the temperature.
                if (mPROM.REGs["TC_gain3rdLT"].Value % 2 == 0)
                {
                    // An OPE_TEMP of 0 means -40..125 and 2 means -40..105. Any other value leaves
                    // temperature and tolerance at the defaults of the new settings object.
                    if (mPROM.REGs["OPE_TEMP"].Value == 0)
                    {
                        mSettings_Work.Temperature = PRONTO82.Temperature.m40p125;
                        mSettings_Work.FreqTolerance = PRONTO82.FreqTolerance.ppm25;
                    }
                    else if (mPROM.REGs["OPE_TEMP"].Value == 2)
                    {
                        mSettings_Work.Temperature = PRONTO82.Temperature.m40p105;
                        mSettings_Work.FreqTolerance = PRONTO82.FreqTolerance.ppm15;
                    }
                }
                else
                {
                    mSettings_Work.FreqTolerance = PRONTO82.FreqTolerance.ppm50;
                    if (mPROM.REGs["OPE_TEMP"].Value == 0)
                    {
                        mSettings_Work.Temperature = PRONTO82.Temperature.m40p125;
                    }
                }
            }
            else if(mPROM.REGs["TC_gain3rdLT"].Value % 2 == 0)
            {
                // A nonzero Pll_FdivFrac with an even TC_gain3rdLT gives SG8201 for every package.
                mSettings_Work.Model = PRONTO82.Model.SG8201;
                if (mPROM.REGs["OPE_TEMP"].Value == 0)
                {
                    mSettings_Work.Temperature = PRONTO82.Temperature.m40p125;
                    mSettings_Work.FreqTolerance = PRONTO82.FreqTolerance.ppm25;
                }
                else if (mPROM.REGs["OPE_TEMP"].Value == 2)
                {
                    mSettings_Work.Temperature = PRONTO82.Temperature.m40p105;
                    mSettings_Work.FreqTolerance = PRONTO82.FreqTolerance.ppm15;
                }
            }
            else // SG-8200
            {
                // With an odd TC_gain3rdLT, automotive packages are still reported as SG-8201,
                // never SG-8200.
                if (mSettings_Work.PKG == PRONTO82.PKG.CG_AUTOMOTIVE || mSettings_Work.PKG == PRONTO82.PKG.CJ_AUTOMOTIVE)
                {
                    mSettings_Work.Model = PRONTO82.Model.SG8201;
                }
                else
                {
                    mSettings_Work.Model = PRONTO82.Model.SG8200;
                }
                
                // An OPE_TEMP other than 0 leaves the temperature at its default.
                mSettings_Work.FreqTolerance = PRONTO82.FreqTolerance.ppm50;
                if (mPROM.REGs["OPE_TEMP"].Value == 0)
                {
                    mSettings_Work.Temperature = PRONTO82.Temperature.m40p125;
                }
            }

            /// =====================================
            /// 出力周波数の情報
            /// =====================================
            mFreqCalc = new G9P51_FrequencyCalculator(ref mErrorWarning);
            // This value stays in place only when no case below sets maxRatio, which happens on a
            // package solve error.
            double maxRatio = 1.2; //   ref clock * predefined ratiooの計算をするための定数。

            switch (mSettings_Work.Model)
            {
                case Model.SG8201:
                    switch (mSettings_Work.PKG)
                    {
                        case PKG.CG_AUTOMOTIVE:
                        case PKG.CJ_AUTOMOTIVE:
                            // The ratio depends on model, package and, for automotive SG-8201
                            // parts, on the decoded tolerance: 16.1 for FreqTolerance.ppm50, else
                            // 16.0; non-automotive CG or CJ take 16.2.
                            if (mSettings_Work.FreqTolerance == FreqTolerance.ppm50)
                            {
                                maxRatio = 16.1;
                            }
                            else
                            {
                                maxRatio = 16.0;
                            }
                            break;
                        case PKG.CG:
                        case PKG.CJ:
                            maxRatio = 16.2;
                            break;
                        default:
                            mErrorWarning.AddErrorMessage("SG-8201 PKG solve error.");
                            break;
                    }
                    // The reference is computed from the Pll_FdivInt and Pll_FdivFrac registers,
                    // with zero passed for the first two arguments.
                    mFreqCalc.CalcReferenceFrequency(0, 0, (int)mPROM.REGs["Pll_FdivInt"].Value, (int)mPROM.REGs["Pll_FdivFrac"].Value, maxRatio);
                    break;
                case Model.SG8200:
                    switch (mSettings_Work.PKG)
                    {
                        case PKG.CG:
                        case PKG.CJ:
                            // SG-8200 uses 16.3 for CG and CJ.
                            maxRatio = 16.3;
                            break;
                        default:
                            mErrorWarning.AddErrorMessage("SG-8200 PKG solve error.");
                            break;
                    }
                    mFreqCalc.CalcReferenceFrequency(0, 0, (int)mPROM.REGs["Pll_FdivInt"].Value, (int)mPROM.REGs["Pll_FdivFrac"].Value, maxRatio);
                    break;
                case Model.SG_CBN:
                case Model.SG_CBA:
                    // For CBN/CBA the reference frequency comes straight from the XTAL code, from
                    // 0 to 6; the PLL reference is not calculated.
                    switch (mPROM.REGs["XTAL"].Value)
                    {
                        // Each XTAL code maps to a fixed reference frequency; an unknown code
                        // leaves ReferenceFrequency unset here and adds an error.
                        case (uint)XTAL.X900_52M_NoIBF:
                            mFreqCalc.ReferenceFrequency = 104;
                            break;
                        case (uint)XTAL.X1400_38p4_IBF:
                            mFreqCalc.ReferenceFrequency = 76.8;
                            break;
                        case (uint)XTAL.X1400_39p0625_IBF:
                            mFreqCalc.ReferenceFrequency = 78.125;
                            break;
                        case (uint)XTAL.X1400_49p152_IBF:
                            mFreqCalc.ReferenceFrequency = 98.304;
                            break;
                        case (uint)XTAL.X1400_50_IBF:
                            mFreqCalc.ReferenceFrequency = 100;
                            break;
                        case (uint)XTAL.X900_48p5_NoIBF:
                            mFreqCalc.ReferenceFrequency = 97;
                            break;
                        case (uint)XTAL.X1400_40_IBF:
                            mFreqCalc.ReferenceFrequency = 80;
                            break;
                        default:
                            mErrorWarning.AddErrorMessage("SGxxxxCBN Xtal solve error.");
                            break;
                    }
                    break;
                default:
                    mSettings_Work.PKG = PRONTO82.PKG.UNDEFINED;
                    mErrorWarning.AddErrorMessage("Error: Package infomation error.");
                    break;
            }

            /// =====================================
            /// 出力周波数の情報
            /// =====================================
            if (mPROM.REGs["Shipment"].Value == 1) // 出荷済み判定がある場合にだけ、N側の情報を読む。
            {
                // The output frequency comes from the FdivInt/FdivFrac pair and the two divider
                // registers, not from the Pll_FdivInt and Pll_FdivFrac used for the reference.
                mFreqCalc.CalcOutputFrequency((int)mPROM.REGs["Pll_odivH"].Value,
                                              (int)mPROM.REGs["Pll_odivL"].Value,
                                              (int)mPROM.REGs["FdivInt"].Value,
                                              (int)mPROM.REGs["FdivFrac"].Value);
                // When ProductName is built again, the GUI frequency replaces the decoded one for
                // naming, and mFreqCalc keeps the decoded values for later steps.
                if (! apply_user_in_outputfrequency)
                {
                    // Without the flag the decoded frequency is kept, and it then drives the
                    // slew-rate bands below.
                    mSettings_Work.OutputFrequency = mFreqCalc.OutputFrequency;
                }
                else            // ProductName 再算出のとき。 
                {
                    mSettings_Work.OutputFrequency = mSettings_GUI.OutputFrequency; // mFreqCalc は以下処理で利用するため書き換え厳禁
                }


                /// =====================================
                /// デバイスのFunction
                /// =====================================
                if (mPROM.REGs["Sys_OePolarity"].Value == 0 & 
                    mPROM.REGs["IO_OeTerminal" ].Value == 1 & 
                    mPROM.REGs["Sys_OeType"    ].Value == 0 & 
                    mPROM.REGs["IO_OutTerminal"].Value == 1 )
                {   // デフォルトではこの設定にしておく
                    // The four registers must match one of GetMemory4SGWriter's combinations
                    // exactly; any other mix gives UNDEFINED with an error.
                    mSettings_Work.Function = PRONTO82.Function.OE;
                }
                else if (mPROM.REGs["Sys_OePolarity"].Value == 0 & 
                         mPROM.REGs["IO_OeTerminal" ].Value == 0 & 
                         mPROM.REGs["Sys_OeType"    ].Value == 1 & 
                         mPROM.REGs["IO_OutTerminal"].Value == 1)
                {   // 'X'_'S'T
                    mSettings_Work.Function = PRONTO82.Function.XST;
                }
                else if (mPROM.REGs["Sys_OePolarity"].Value == 1 & 
                         mPROM.REGs["IO_OeTerminal"].Value == 4 & 
                         mPROM.REGs["Sys_OeType"].Value == 0 & 
                         mPROM.REGs["IO_OutTerminal"].Value == 1)
                {   // X
                    mSettings_Work.Function = PRONTO82.Function.XOE;
                }
                else if(mPROM.REGs["Sys_OePolarity"].Value == 1 & 
                        mPROM.REGs["IO_OeTerminal"].Value == 1 & 
                        mPROM.REGs["Sys_OeType"].Value == 1 & 
                        mPROM.REGs["IO_OutTerminal"].Value == 1 )
                {   // 'S'_'T'
                    mSettings_Work.Function = PRONTO82.Function.ST;
                }
                else
                {
                    mSettings_Work.Function = PRONTO82.Function.UNDEFINED;
                    mErrorWarning.AddErrorMessage("Error: Function cannot be identified.");
                }

                /// =====================================
                /// 立ち上がり立下り速度はどうか。
                /// =====================================
                if ((mSettings_Work.OutputFrequency <=  50.0 & mPROM.REGs["Obuf_trimSlewRate"].Value == 0) |
                    (mSettings_Work.OutputFrequency >   50.0 & 
                     mSettings_Work.OutputFrequency <=  75.0 & mPROM.REGs["Obuf_trimSlewRate"].Value == 1) | 
                    (mSettings_Work.OutputFrequency >   75.0 & 
                     mSettings_Work.OutputFrequency <= 125.0 & mPROM.REGs["Obuf_trimSlewRate"].Value == 2) |
                    (mSettings_Work.OutputFrequency >  125.0 & mPROM.REGs["Obuf_trimSlewRate"].Value == 3))
                {
                    // Default is reported when the slew rate equals what the band would pick for
                    // Default. Example: 60 MHz with 1 reads as Default; 60 MHz with 3 reads as
                    // Fastest.
                    mSettings_Work.RiseFallTime = PRONTO82.RiseFallTime.Default;
                }
                else
                {
                    // Values outside 0-3 give UNDEFINED and an error.
                    switch (mPROM.REGs["Obuf_trimSlewRate"].Value)  // 0 1 2 3その他以外はないと思うが。
                    {
                        case 0: // Slowest
                            mSettings_Work.RiseFallTime = PRONTO82.RiseFallTime.Slowest;
                            break;
                        case 1: // Slower
                            mSettings_Work.RiseFallTime = PRONTO82.RiseFallTime.Slower;
                            break;
                        case 2: // Faster
                            mSettings_Work.RiseFallTime = PRONTO82.RiseFallTime.Faster;
                            break;
                        case 3: // Fastest
                            mSettings_Work.RiseFallTime = PRONTO82.RiseFallTime.Fastest;
                            break;
                        default:
                            mSettings_Work.RiseFallTime = PRONTO82.RiseFallTime.UNDEFINED;
                            mErrorWarning.AddErrorMessage("Error: Slew Rate can't be identified.");
                            break;
                    }
                }
            }
            else
            {
                if (! apply_user_in_outputfrequency)
                {
                    // An unshipped image has no function or slew settings yet: without the flag
                    // both are UNDEFINED, and with it both come from the GUI request, so
                    // mSettings_GUI must be set.
                    mSettings_Work.Function = PRONTO82.Function.UNDEFINED;
                    mSettings_Work.RiseFallTime = PRONTO82.RiseFallTime.UNDEFINED;
                }
                else
                {
                    mSettings_Work.Function = mSettings_GUI.Function;
                    mSettings_Work.RiseFallTime = mSettings_GUI.RiseFallTime;
                }
            }
            // The return value is discarded; the call is made for its effect on sProductName and
            // bBlank4SecondWrite, which marks a blank image writable again.
            SolveProductName_from_NVM();
        }

        public string SolveProductName()
        {
            // Null before any naming method has run, because the constructor does not set it.
            return sProductName;
        }

        /// <summary>
        /// Builds the name only from the GUI input; any model other than SG8201 or SG8200 gives a
        /// "_unknown_" prefix.
        /// </summary>
        public string SolveProductName_from_GUISettings()
        {
            string strResult;

            switch (mSettings_GUI.Model)
            {
                case Model.SG8201:
                    strResult = "SG-8201";
                    break;
                case Model.SG8200:
                    strResult = "SG-8200";
                    break;
                default:
                    strResult = "_unknown_";
                    break;
            }

            // Example: SG8201 at 12.288 MHz gives 'SG-8201', then the package text, ' 12.288000MHz
            // T' and the tolerance, temperature, function and slew symbols in that order.
            strResult += PkgExtentions.GetString(mSettings_GUI.PKG);
            strResult += string.Format(" {0:F6}MHz T", mSettings_GUI.OutputFrequency);
            strResult += FreqToleranceExtentions.GetSymbol(mSettings_GUI.FreqTolerance);
            strResult += OpeTempExtentions.GetSymbol(mSettings_GUI.Temperature);
            strResult += FuncExtentions.GetSymbol(mSettings_GUI.Function);
            strResult += RiseFallExtentions.GetSymbol(mSettings_GUI.RiseFallTime);

            // Because the name is stored here, SolveProductName returns the requested name, not
            // the decoded one, until a decode replaces it.
            sProductName = strResult;
            return strResult;
        }

        /// <summary>
        /// NVMから作成可能なプロダクトネームを作る。サニティチェック、周波数算出方法はNVMから設定したもの。
        /// ここでOutputFrequencyを語ってはならない。残留するかもしれないので。
        /// </summary>
        private string SolveProductName_from_NVM()
        {
            // mPROM is set in the constructor and in DecodeMem, so the null branch is reached only
            // if it is cleared somewhere else.
            if (mPROM == null)
            {
                return "Error, No device detected";
            }
            else
            {
                // A shipped image must give 0 when checked with its own checksum byte; otherwise
                // second writing is blocked and an error string is returned in place of a product
                // name.
                if ((mPROM.REGs["Shipment"].Value == 1) && (CalcCRC(mPROM.GetMem()) != 0))
                {
                    // Clearing the flag here stops a shipped image with a bad checksum from
                    // counting as writable; sProductName is not updated on this path.
                    bBlank4SecondWrite = false;
                    return "Error, CRC check doesn't pass.";
                }

                string result;
                if (mPROM.REGs["Pll_FdivFrac"].Value == 0)
                {
                    // Example: a CJ non-automotive part gives 'SG2016CBN' and a CG automotive part
                    // 'SG2520CBA'.
                    result = "SG";


                    switch (mSettings_Work.PKG)
                    {
                        case PKG.CG:
                        case PKG.CG_AUTOMOTIVE:
                            result += "2520";
                            break;
                        case PKG.CJ:
                        case PKG.CJ_AUTOMOTIVE:
                            result += "2016";
                            break;
                        default:
                            result += "_unknown_device_size_";
                            break;
                    }

                    if (mSettings_Work.PKG == PKG.CG_AUTOMOTIVE || mSettings_Work.PKG == PKG.CJ_AUTOMOTIVE)
                    {
                        result += "CBA";
                    }
                    else
                    {
                        result += "CBN";
                    }

                }
                else
                {
                    // Otherwise the prefix depends only on TC_gain3rdLT: even gives SG-8201 and
                    // odd SG-8200, followed by the package text.
                    if (mPROM.REGs["TC_gain3rdLT"].Value % 2 == 0)
                    {
                        result = "SG-8201";
                    }
                    else
                    {
                        result = "SG-8200";
                    }
                    result += PkgExtentions.GetString(mSettings_Work.PKG);
                }


                if (mPROM.REGs["Shipment"].Value == 1)
                {
                    // A shipped image takes frequency and suffix from mSettings_Work, which
                    // GetMemory4SGWriter fills with the GUI choices before calling here. Example:
                    // 100 MHz prints ' 100.000000MHz T'.
                    result += string.Format(" {0:F6}MHz T", mSettings_Work.OutputFrequency);
                    result += FreqToleranceExtentions.GetSymbol(mSettings_Work.FreqTolerance);
                    result += OpeTempExtentions.GetSymbol(mSettings_Work.Temperature);
                    result += FuncExtentions.GetSymbol(mSettings_Work.Function);
                    result += RiseFallExtentions.GetSymbol(mSettings_Work.RiseFallTime);
                    sProductName = result;
                    // A shipped device cannot be written again; a blank one is marked as ready for
                    // the second write.
                    bBlank4SecondWrite = false; // もう一度デバイスが空になったらProductNameの更新で止まらずデバイスを更新する
                    return result;
                }
                else
                {
                    // A blank image gets only ' Blank' after the prefix, for example 'SG2016CBN
                    // Blank'.
                    result += " Blank";
                    sProductName = result;
                    bBlank4SecondWrite = true; // もう一度デバイスが空になったらProductNameの更新で止まらずデバイスを更新する
                    return result;
                }

            }
        }

        /// <summary>
        /// 現在の設定をデバッグ出力に書き出す。再スキャン不可。
        /// DecodeMem後にうごかすこと。
        /// 完全に開発用。
        /// </summary>
        public void TestDumpReg()
        {
            foreach(String str in DumpReg())
            {
                // Each dump line goes to the debug output, so DumpReg's preconditions apply here
                // too.
                Debug.WriteLine(str);
            }
        }

        /// <summary>
        /// for debug, CG NBL
        /// </summary>
        internal G9P51_Settings Settings_Work_Clone()
        {
            // Throws NullReferenceException when mSettings_Work has not been set yet.
            return this.mSettings_Work.ShallowCopy();
        }

        public Int32 GetPROMValue(string s)
        {
            // An unknown register name gives 0 instead of throwing, so 0 cannot tell a missing
            // register from a zero one.
            if (mPROM.REGs.ContainsKey(s))
            {
                // The UInt32 value is cast to Int32, so values above Int32.MaxValue come back
                // negative.
                return (Int32)mPROM.REGs[s].Value;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// The value is applied at once; an unknown name throws, because the dictionary indexer is
        /// used.
        /// </summary>
        public void UpdateReg(string reg_name, Int32 value)
        {
            // A negative value becomes a large UInt32 through the cast.
            mPROM.REGs[reg_name].SetNextValue((UInt32)value);
            mPROM.REGs[reg_name].ApplyNextValue2CurrentValue();
        }

        /// <summary>
        /// 開発用  - デバッグ用
        /// 周波数計算クラスのパラメータを出力する。
        /// DecodeMem後にうごかすこと。
        /// 完全に開発用。
        /// </summary>
        public void TestDumpFreqCalc()
        {
            mFreqCalc.DumpParam();
        }

        internal G9P51_FrequencyCalculator ShallowCopy_FrequencyCalculator()
        {
            return mFreqCalc.ShallowCopy();
        }

        /// <summary>
        /// Debug用 top module from GUI to call.
        /// </summary>
        public int DebugCRC(byte[] in_data, bool bCheckCRC = true)
        {
            // Pass false to get the value for the checksum register instead of the check result.
            return CalcCRC(in_data, bCheckCRC);
        }

        private string GetSuffix(G9P51_Settings mSettings)
        {
            string res = "";
            // Unlike the product names, the suffix leaves out the function symbol: 'T', tolerance,
            // temperature, then slew rate.
            res += "T" + FreqToleranceExtentions.GetSymbol(mSettings.FreqTolerance);
            res += OpeTempExtentions.GetSymbol(mSettings.Temperature);
            res += RiseFallExtentions.GetSymbol(mSettings.RiseFallTime);

            return res;
        }

        /// <summary>
        /// Returns an 8-bit checksum over 26 of the 32 bytes, or 0 when the input is not 32 bytes
        /// long. Bytes 0-11, 28-31 and 16-24 are packed in that order, then byte 25 or a zero, so
        /// bytes 12-15 never count.
        /// </summary>
        private Int32 CalcCRC(byte[] in_data, bool bCheckCRC = true)
        {
            Int32 dat, polynomial, i, j;
            if (in_data.Length != 32)
            {
                // A consistent image checked with its stored byte also yields 0, so both cases
                // share one return value.
                return 0;
            }

            // Holds 26 bytes: 12 from addresses 0-11 at indices 0-11, 4 from addresses 28-31 at
            // 12-15, 9 from addresses 16-24 at 16-24, and byte 25 last.
            Byte[] Memory4CalcCRC = new byte[26];
            for (int j2 = 0; j2 < 12; j2++)
            {
                Memory4CalcCRC[j2] = in_data[j2];
            }
            for (int j2 = 28; j2 < 32; j2++)
            {
                // Example: address 28 goes to index 12 and address 31 to index 15.
                Memory4CalcCRC[j2 - 28 + 12] = in_data[j2];
            }
            for (int j2 = 16; j2 < 25; j2++)
            {
                // Addresses 16-24 keep their own indices, so index 25 is the only one the loops
                // leave unfilled.
                Memory4CalcCRC[j2 - 16 + 16] = in_data[j2];
            }

            // With bCheckCRC true the stored byte 25 is fed in, and a consistent image yields 0;
            // with false a zero stands in, giving the value to be written into the checksum
            // register.
            if (bCheckCRC == true)
            {
                Memory4CalcCRC[25] = in_data[25];
            }
            else
            {
                Memory4CalcCRC[25] = 0;
            }

            // Bits are shifted in most significant bit first, and 0xd5 is folded in whenever bit 8
            // is set before the next shift.
            dat = 0;
            // dat holds 9 bits: the bits shifted in so far, plus the bit pushed out into bit 8.
            polynomial = 0xd5;
            for (i = 0; i < Memory4CalcCRC.Length; i++)
                for (j = 0; j < 8; j++)
                {
                    if ((dat & 0x100) == 0x100)
                    {
                        // The XOR with 0xd5 leaves bit 8 set, and the & 0xff on the next line
                        // drops it, so together they remove bit 8 and fold in 0xd5. Example: 0x1A3
                        // becomes 0x176, and then 0x76 shifts to 0xEC plus the incoming bit.
                        dat ^= polynomial;
                    }
                    // Input bits go in from bit 7 down to bit 0 of each byte.
                    dat = ((dat & 0xff) << 1) | ((Memory4CalcCRC[i] & (0x01 << (7 - j))) >> (7 - j));
                }
            // One more reduction after the last bit, then only the low 8 bits are kept; the shift
            // left and back right leaves the same 8 bits.
            if ((dat & 0x100) == 0x100)
            {
                dat ^= polynomial;
            }
            dat = (dat & 0xff) << 1;
            dat = (dat & 0x1fe) >> 1;

            // The result always lies in 0-255.
            return dat;
        }
    }
}
