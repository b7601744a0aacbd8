/*
 * Drives a G9P21 device through a serial-connected writer. The steps open the port, send a setup
 * profile, check the supply voltage and the device identity, read its NVM, measure a calibration
 * value, program NVM blocks and read them back under two margin conditions. Most public steps take
 * the previous step's errorcode and, when it is not no_error, return it at once without touching
 * the hardware, so a caller can chain them and keep the first failure. Most hardware steps batch
 * commands into the shared txData buffer, send them with one TxBinary call and expect fixed-length
 * acknowledgements, and every try block ends by discarding the serial buffer. NVM bytes are
 * decoded and rebuilt by the static regModel, which CheckBlank and Calibration load in turn, so
 * its state comes from the latest load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static F_WRITER_App.ArduinoIF;
using static F_WRITER_Driver.F_WRITER_Driver;
using PRONTO81;

namespace F_WRITER_App.Models
{
    /// <summary>
    /// G9P21を扱うModel
    /// </summary>
    internal class G9P21
    {
        #region パラメータ確認

        // G9P21のレジスタマップをエミュレーション
        private static PRONTO81.G9P21_FAMOS regModel = PRONTO81.G9P21_FAMOS.Instance;

        /// <summary>
        /// Checks a parameter set without any device. It builds the expected device memory from the
        /// selections and loads it into the register model, then builds the CSEL search buffer from
        /// the fuller set, which adds frequency and spread-spectrum settings. It stores the model's
        /// product names in ProductNames on every call, whatever the result, and returns true only
        /// when the model's error and warning counts sum to zero.
        /// </summary>
        public bool CheckParameter(G9P21.Param p)
        {
            // The check works on a model of its own, so a programming run under way keeps the
            // device it loaded into the shared regModel.
            var regModel = PRONTO81.G9P21_FAMOS.Instance;
            // 通常時取り出し順
            byte[] FullData = regModel.GetCorrectDeviceMemory(p.productModel, p.package, p.freqTolerance, p.temperature, p.OEfunc, p.riseFallTime);
            regModel.Memory2RegValue(FullData);
            FullData = regModel.GetMemory4CSELSearchGUI(p.productModel, p.package, p.IsAuthorizedRep, p.freqTolerance, p.temperature, p.OEfunc, p.riseFallTime, p.frequency, p.SSModulation, p.SSRate, p.SSProfile);

            // The names are read from the model as the two calls above left it.
            ProductNames = regModel.GetProductName();
            int CountErr = regModel.ErrorCheck.CountError;
            int CountWarn = regModel.ErrorCheck.CountWarning;
            // Errors and warnings both count as failure, so a single warning alone makes the
            // result false.
            return CountErr + CountWarn == 0 ? true : false;
        }

        /// <summary>
        /// Loads bytes read from a device into the shared regModel, decodes its model code and runs
        /// the second-write blank check, then builds the CSEL search buffer from the caller's
        /// selections. The out buffer is set before the counts are read, so Calibration receives it
        /// whatever the outcome. Returns true only when no error or warning was counted.
        /// </summary>
        private bool CheckDevice(G9P21.Param p, byte[] MemData, out byte[] MemData_for_CSELsearch)
        {
            regModel.Memory2RegValue(MemData);
            regModel.DecodeDUTModel();
            regModel.IsBlank4SecondWrite();
            // 2回目の書き込みが出来る場合、CSEL、T_CY、CNT、OEを取り出して、
            // 型番コードに情報を差し込む
            // DUTからの読み出しと、GUI上の入力を付き合わせ
            MemData_for_CSELsearch = regModel.GetMemory4CSELSearchGUI(p.productModel, p.package, p.IsAuthorizedRep, p.freqTolerance, p.temperature, p.OEfunc, p.riseFallTime, p.frequency, p.SSModulation, p.SSRate, p.SSProfile);

            int CountErr = regModel.ErrorCheck.CountError;
            int CountWarn = regModel.ErrorCheck.CountWarning;
            return CountErr + CountWarn == 0 ? true : false;
        }

        #endregion

        #region ポートのオープン・クローズ

        /// <summary>
        /// Opens comPortName only when no earlier step failed. With preverr no_error, a successful
        /// open gives no_error and a failed one gives notfound_fwriter. With any other preverr the
        /// port is left alone and preverr comes back unchanged.
        /// </summary>
        public errorcode openPort(errorcode preverr)
        {
            errorcode retError = preverr;
            bool bResult = false;

            // When preverr is set the port is not tried, and the earlier error is passed on.
            if (preverr == errorcode.no_error)
            {
                bResult = driver.serial.OpenSerialPort(comPortName);
            }

            if (bResult)
            {
                retError = errorcode.no_error;
            }
            else if (preverr == errorcode.no_error)
            {
                retError = errorcode.notfound_fwriter;
            }

            return retError;
        }

        /// <summary>
        /// Closes the port and reports no_error in every case, so the result tells nothing about
        /// the close itself.
        /// </summary>
        public errorcode closePort()
        {
            driver.serial.CloseSerialPort();
            return errorcode.no_error;
        }

        #endregion

        #region F-WRITER初期化

        /// <summary>
        /// Sends one profile to the writer and checks its reply. The profile reads identification
        /// and version, selects the supply rail, and sets entry timing, delays and waits before
        /// ending with PRFEND; all of it goes out in a single TxBinary call. Success needs a 7-byte
        /// reply within 1000 ms whose last four bytes read as 53, and that number is returned as
        /// the version string. Any other outcome gives fail_communication with an empty string.
        /// </summary>
        public async Task<(errorcode, string)> FWR_Initialize(errorcode preverr, vcctype vcctype = vcctype.vcc25v)
        {
            if (preverr != errorcode.no_error)
            {
                return (preverr, "");
            }
            errorcode retError = errorcode.no_error;
            string fw_version = "";


            try
            {
                // txData is shared with the other steps, so it is cleared before each batch;
                // otherwise leftover commands would be sent again.
                txData.Clear();
                txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.PRFID);
                txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.PRFVER);

                // driver.vccSel is set here, before anything is sent, so it holds the requested
                // rail even if the transfer then fails. SetVccVoltage, CheckContact and
                // PowerOnEntry all read it. Any vcctype value other than the two named ones
                // selects the 3.3 V command.
                if (vcctype == vcctype.vcc25v)
                {
                    txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.SETVCCV25);
                    driver.vccSel = VccSel.V25;
                }
                else if (vcctype == vcctype.vcc18v)
                {
                    txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.SETVCCV18);
                    driver.vccSel = VccSel.V18;
                }
                else
                {
                    txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.SETVCCV33);
                    driver.vccSel = VccSel.V33;
                }
                // vppSel is recorded next to its command in the same way as vccSel.
                txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.SETVO);
                driver.vppSel = VppSel.SET_VO;

                // The entry timing values come from the EntryTiming object built in the
                // constructor.
                txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.SETENT, entryTiming.Values);

                var SET_DLY_TIM = new List<int>() { 1, 1, 150, 15 };
                txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.SETDLY, SET_DLY_TIM);

                var SET_WAIT_TIM = new List<int>() { 1, 1, 1 };
                txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.SETWAIT, SET_WAIT_TIM);

                // The argument 53 sent here is the same number the reply is checked against below.
                txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.SETVO25, 53);
                txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.SWITCH, 100);
                txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.DLY, 0);
                txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.PRFEND);


                // The await covers only the sending; the reply is read separately with its own
                // 1000 ms timeout.
                await driver.serial.TxBinary(txData.binData);

                byte[] read_byte = new byte[7];
                var readResults = await driver.serial.RxBinary(read_byte, 1000);

                // A short or late reply returns before the version check, and the finally block
                // still discards the buffer.
                if (!readResults.Item1 || readResults.Item2 != 7)
                {
                    // 応答なし　タイムアウト
                    retError = errorcode.fail_communication;
                    return (retError, fw_version);
                }
                // The range [^4..] takes bytes 3 to 6 of the 7-byte reply, and BitConverter reads
                // them in the machine's byte order.
                if (BitConverter.ToInt32(read_byte[^4..]) != 53)
                {
                    retError = errorcode.fail_communication;
                }
                else
                {
                    fw_version = BitConverter.ToInt32(read_byte[^4..]).ToString();
                }
            }
            catch (OperationCanceledException)
            {
                retError = errorcode.fail_communication;
                return (retError, fw_version);
            }
            catch (Exception)
            {
                retError = errorcode.fail_communication;
                return (retError, fw_version);
            }
            finally
            {
                // Runs on every exit, the early returns included, so unread reply bytes are
                // dropped before the next step.
                driver.serial.DiscardBuffer();
            }

            return (retError, fw_version);
        }

        #endregion

        #region F-WRITER電圧出力

        /// <summary>
        /// F-WRITERの供給する電源電圧選択
        /// </summary>
        /// <param name="vcc"></param>
        /// <returns></returns>
        public async Task<bool> SetVccVoltage(vcctype vcc = vcctype.vcc25v)
        {
            // With the port closed nothing is sent and false is returned. A vcctype outside the
            // two named values also returns false, through the default case below.
            if(!driver.serial.serialPort.IsOpen)
            {
                return false;
            }

            bool bResult;

            F_WRITER_Driver.F_WRITER_Driver.VccSel select = F_WRITER_Driver.F_WRITER_Driver.VccSel.V18;

            switch (vcc)
            {
                case vcctype.vcc25v:
                    select = VccSel.V25;
                    break;
                case vcctype.vcc18v:
                    select = VccSel.V18;
                    break;
                default:
                    {
                        return false;
                    }
            }

            // driver.vccSel caches the last rail chosen here or in FWR_Initialize, so asking again
            // for the current rail returns true without sending a command.
            if(driver.vccSel == select) //既に設定済であれば何もしない
            {
                return true;
            }

            switch (select)
            {
                case VccSel.V18:
                    bResult = await driver.SetVccV18();
                    break;
                case VccSel.V25:
                    bResult = await driver.SetVccV25();
                    break;
                case VccSel.V33:
                    bResult = await driver.SetVccV33();
                    break;
                default:
                    bResult = false;
                    break;
            }

            if (bResult)
            {
                // Thread.Sleep blocks the calling thread for 2 ms after a successful switch; it is
                // not an awaited delay.
                System.Threading.Thread.Sleep(2);
            }

            return bResult;

        }
        #endregion

        #region Vccの精度チェック
        /// <summary>
        /// Measures the target supply once and compares it with the rail recorded in driver.vccSel,
        /// allowing 20 percent either way: at 2.5 V the reading must lie between 2.0 and 3.0 V. A
        /// reading outside that window returns overcurrent_vcc together with the voltage, and a
        /// failed measurement returns fail_communication.
        /// </summary>
        public async Task<(errorcode,float)> CheckContact(errorcode preverr)
        {
            if (preverr != errorcode.no_error)
            {
                return (preverr,0);
            }
            errorcode retError = errorcode.no_error;
            float readVoltage = 0;
            float targetVoltage;

            switch (ArduinoIF.driver.vccSel)
            {
                case VccSel.V18:
                    targetVoltage = 1.8f;
                    break;
                case VccSel.V25:
                    targetVoltage = 2.5f;
                    break;
                case VccSel.V33:
                    targetVoltage = 3.3f;
                    break;
                default:
                    // An unrecognised rail falls back to a 1 V target, which gives a window of 0.8
                    // to 1.2 V.
                    targetVoltage = 1;
                    break;
            }

            try
            {
                var TestVccTarVoltageResult = await ArduinoIF.driver.TestVccTarVoltage(100);
                if (!TestVccTarVoltageResult.bResult)
                {
                    return (errorcode.fail_communication, 0);
                }
                // Only the first value of the measurement result is used.
                readVoltage = TestVccTarVoltageResult.readData[0];
                if ((readVoltage < targetVoltage * 0.8) || (readVoltage > targetVoltage * 1.2))
                {
                    retError = errorcode.overcurrent_vcc;
                }
            }
            catch (OperationCanceledException)
            {
                retError = errorcode.fail_communication;
                return (retError, readVoltage);
            }
            catch (Exception)
            {
                retError = errorcode.fail_communication;
                return (retError, readVoltage);
            }
            finally
            {
                driver.serial.DiscardBuffer();
            }

            return (retError,readVoltage);
        }
        #endregion

        #region Power-On-Entry
        /// <summary>
        /// Runs the entry sequence and confirms the device. One batch sends the entry command and
        /// four register writes, and a 4-byte all-zero acknowledgement must come back within 1000
        /// ms. The device must then return 0x33 from register 0x2f, and the target supply must lie
        /// within 0.1 V of the selected rail, for example 2.4 to 2.6 V at 2.5 V. Every failure
        /// path, exceptions included, powers off the workpiece before returning; on success the
        /// power stays on for the later steps.
        /// </summary>
        public async Task<errorcode> PowerOnEntry(errorcode preverr)
        {
            if (preverr != errorcode.no_error)
            {
                return preverr;
            }

            errorcode retError = errorcode.no_error;

            // A newly allocated array is all zeros, so the acknowledgement must be four zero
            // bytes.
            byte[] expectAck = new byte[4];

            try
            {
                txData.Clear();
                txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.ENT + 1);

                //NVM DI（PCTLi=0) [A]
                txData.WriteI2C(new() { 0x18, 0x01 });

                //NVM_DI_sel [7:5] 000　(0)
                //NVM_Mode [4:3] 10 (2)
                //Reset deassertion mode [1:0] 00 (0)
                txData.WriteI2C(new() { 0x16, 0x01, 0x10 });

                //NVM_DI（TestMode=d106） [B] KEY1
                txData.WriteI2C(new() { 0x15, 0x6a });

                //NVM_DI（JOB＿TYPE_Control=0) [B] KEY2
                txData.WriteI2C(new() { 0x78, 0x01 });

                await driver.serial.TxBinary(txData.binData);

                byte[] read_byte = new byte[4];
                var readResults = await driver.serial.RxBinary(read_byte, 1000);
                if (!readResults.Item1 || readResults.Item2 != 4 || !read_byte.SequenceEqual(expectAck))
                {
                    //タイムアウト
                    await driver.PowerOffForWorkPiece(); 
                    return errorcode.fail_communication;
                }

                // This read happens only after the acknowledgement matched, and a failed read is
                // handled the same way as a wrong value.
                var RetVal = await driver.ReadI2C(new byte[] { 0x2f }, 1);
                if ((!RetVal.bResult) || (RetVal.readData[0] != 0x33))
                {
                    await driver.PowerOffForWorkPiece();
                    return errorcode.not_targetdevice;
                
                }

                // EntryのVoltageチェック
                float Voltage = await driver.GetVccTarADCVoltage();
                float TestVoltage = 0;
                // Any rail other than 1.8 V and 2.5 V is checked against 3.3 V, whereas
                // CheckContact falls back to 1 V.
                switch (driver.vccSel)
                {
                    case VccSel.V18:
                        TestVoltage = 1.8f;
                        break;
                    case VccSel.V25:
                        TestVoltage = 2.5f;
                        break;
                    default:
                        TestVoltage = 3.3f;
                        break;
                }
                // This window is fixed at plus or minus 0.1 V, not the plus or minus 20 percent
                // that CheckContact uses.
                if( (Voltage < TestVoltage - 0.1)|| (Voltage > TestVoltage + 0.1)) 
                { 
                    await driver.PowerOffForWorkPiece();
                    return errorcode.overcurrent_vcc;
                }
            }
            catch (OperationCanceledException c)
            {
                await driver.PowerOffForWorkPiece();
                return errorcode.fail_communication;
            }
            catch (Exception e)
            {
                await driver.PowerOffForWorkPiece();
                return errorcode.fail_communication;
            }
            finally
            {
                driver.serial.DiscardBuffer();
            }

            return retError;
        }
        #endregion

        #region NVM初期値読み出し(ChipID)
        /// <summary>
        /// Reads the chip ID from register 0x70 and compares it byte for byte with CHIP_ID_CODE. A
        /// match returns no_error and the ID text, a mismatch returns not_targetdevice with
        /// "Error", and an exception gives fail_communication with an empty ID. This overload
        /// shares only its name with the private CheckDevice that checks parameters.
        /// </summary>
        public async Task<(errorcode, string)> CheckDevice(errorcode preverr)
        {
            if (preverr != errorcode.no_error)
            {
                return (preverr, "");
            }

            errorcode retError = errorcode.no_error;
            string ChipID = "";
            string expectChipID = CHIP_ID_CODE;
            // ASCII gives one byte per character, so the length passed to ReadI2C equals the
            // length of byteExpect.
            byte[] byteExpect = System.Text.Encoding.ASCII.GetBytes(expectChipID);

            try
            {
                // The read length is the ASCII length of CHIP_ID_CODE, so "G9P21-A" reads 7 bytes
                // from 0x70. ChipID is set only when the read succeeds; as in PowerOnEntry, a failed
                // read is treated as the wrong device.
                var RetVal = await driver.ReadI2C(new byte[] { 0x70 }, expectChipID.Length);
                if (RetVal.bResult)
                {
                    if (byteExpect.SequenceEqual(RetVal.readData))
                    {
                        retError = errorcode.no_error;
                        ChipID = System.Text.Encoding.ASCII.GetString(RetVal.readData.ToArray());
                    }
                    else
                    {
                        retError = errorcode.not_targetdevice;
                        ChipID = "Error";
                    }

                }
                else
                {
                    retError = errorcode.not_targetdevice;
                }
            }
            catch (OperationCanceledException)
            {
                retError = errorcode.fail_communication;
                return (retError, ChipID);
            }
            catch (Exception)
            {
                retError = errorcode.fail_communication;
                return (retError, ChipID);
            }
            finally
            {
                driver.serial.DiscardBuffer();
            }

            return (retError, ChipID);
        }
        #endregion

        #region DUT読出し
        /// <summary>
        /// Reads NVM bytes in blocks and returns them only when the total matches the count for the
        /// read type: 24 bytes for normal and 16 for each margin read. readType is cast to an index
        /// into every table below, so the enum order normal, p_margin_2WL0, p_margin_2WL1 must
        /// match the row order. Any shortfall gives cannot_readnvm. With preverr set, a zero-filled
        /// array of the expected length comes back; after an exception the array is empty.
        /// </summary>
        public async Task<(errorcode, byte[])> ReadNVM(errorcode preverr, readtype readType = readtype.normal)
        {
            // Normal is 2 bytes from register 0x13 plus blocks of 4+4+4+4+4+2, which makes 24; a
            // margin read is 1+4+3+4+4, which makes 16.
            int[] byteCnt = { 24, 16, 16 };
            byte[] readData = new byte[byteCnt[(int)readType]];
            List<byte> _readData = new List<byte>();
            if (preverr != errorcode.no_error)
            {
                return (preverr, readData);
            }
            errorcode retError = errorcode.no_error;

            // These are the NVM start addresses of each block. The margin rows hold the same
            // addresses that Program writes to: 4, 140, 156, 184 and 200.
            byte[][] lNvmAdrs = { new byte[] { 0x80, 0x90, 0xa0, 0xb0, 0xc0, 0xd0 },
                                  new byte[] { 4,    140,  156,  184,  200},
                                  new byte[] { 4,    140,  156,  184,  200}  };

            // Two condition bytes for each read type, sent in the 0x79 write. The two margin reads
            // differ only in the lowest bit of the second byte.
            byte[][] readCondition = { new byte[] { 0x00, 0x30 },
                                       new byte[] { 0xca, 0xb1 },
                                       new byte[] { 0xca, 0xb0 }};
            // Block sizes in bytes. Each row has one entry per address in lNvmAdrs, and the row
            // sums give byteCnt.
            byte[][] iReadCnt = { new byte[] { 4, 4, 4, 4, 4, 2 },
                                  new byte[] { 1, 4, 3, 4, 4},
                                  new byte[] { 1, 4, 3, 4, 4}  };
            // Each block first answers with these three bytes and then sends its data.
            byte[][] expectAck = { new byte[] { 0, 1, 0 }, new byte[] { 0, 1, 0 }, new byte[] { 0, 1, 0 } };

            try
            {
                // Only the normal read starts with the two bytes of register 0x13, and if that
                // read fails the method returns at once.
                if (readType == readtype.normal)
                {

                    var RetVal = await driver.ReadI2C(new byte[] { 0x13 }, 2);
                    if (RetVal.bResult)
                    {
                        _readData.Add(RetVal.readData[0]);
                        _readData.Add(RetVal.readData[1]);
                    }
                    else
                    {
                        retError = errorcode.cannot_readnvm;
                        return (retError, readData);
                    }
                }

                for (int i = 0; i < iReadCnt[(int)readType].Length; i++)
                {
                    txData.Clear();

                    // The size field is the block size times four, so a 4-byte block sends 16 and
                    // a 1-byte block sends 4. The condition bytes and the block's NVM address
                    // follow it.
                    txData.WriteI2C(new() { 0x79,
                                            (byte)(iReadCnt[(int)readType][i] << 2),
                                            readCondition[(int)readType][0],
                                            readCondition[(int)readType][1],
                                            lNvmAdrs[(int)readType][i],
                                            0x00 });
                    // Blocks of one or two bytes use the three-byte 0x7E write; blocks of three or
                    // four bytes use the four-byte write.
                    if(iReadCnt[(int)readType][i]<3)
                    {
                        txData.WriteI2C(new() { 0x7E, 0x08, 0x00 });
                    }
                    else
                    {
                        txData.WriteI2C(new() { 0x7E, 0x08, 0x00, 0x00 });
                    }
                    // The read register is 101 minus the block size, so every block ends at
                    // register 100. A 4-byte block reads 97 to 100, a 2-byte block reads 99 to
                    // 100, and a 1-byte block reads only 100.
                    txData.ReadI2C(new() { (byte)(101 - iReadCnt[(int)readType][i]) }, iReadCnt[(int)readType][i]);

                    var txResult = await driver.serial.TxBinary(txData.binData);

                    // A failed send, a wrong acknowledgement or a short data reply skips the block
                    // without setting an error here. The loop goes on, and the count check below
                    // catches the missing bytes.
                    if (txResult)
                    {
                        byte[] readByteValue = new byte[expectAck[(int)readType].Length];
                        var rxResult = await driver.serial.RxBinary(readByteValue, 1000);

                        if (rxResult.Item1 && rxResult.Item2 == expectAck[(int)readType].Length && readByteValue.SequenceEqual(expectAck[(int)readType]))
                        {
                            readByteValue = new byte[iReadCnt[(int)readType][i]];
                            rxResult = await ArduinoIF.driver.serial.RxBinary(readByteValue, 1000);


                            if (rxResult.Item1 && rxResult.Item2 == iReadCnt[(int)readType][i])
                            {
                                for (int j = 0; j < iReadCnt[(int)readType][i]; j++)
                                {
                                    _readData.Add(readByteValue[j]);
                                }
                            }
                        }
                    }
                }

                // Only the count decides success; the byte values are not examined here.
                if (_readData.Count == byteCnt[(int)readType])
                {
                    readData = _readData.ToArray();
                    retError = errorcode.no_error;
                }
                else
                {
                    retError = errorcode.cannot_readnvm;
                }
            }
            catch (OperationCanceledException)
            {
                // After an exception the partial data is dropped, so callers get an empty array
                // and not one of the expected length.
                _readData.Clear();
                readData = _readData.ToArray();
                retError = errorcode.cannot_readnvm;
                return (retError, readData);
            }
            catch (Exception)
            {
                _readData.Clear();
                readData = _readData.ToArray();
                retError = errorcode.cannot_readnvm;
                return (retError, readData);
            }
            finally
            {
                driver.serial.DiscardBuffer();
            }

            return (retError, readData);
        }
        #endregion

        #region ブランク品確認
        /// <summary>
        /// Reads the device's NVM and accepts it only as a blank part of the expected model and
        /// package. The bytes are loaded into the shared regModel, the decoded model must equal
        /// model_expected, and the package taken from the product name must equal pkg_expected. The
        /// second-write blank check then chooses between no_error with the product names and
        /// not_blanksample. readData is returned on every path, so the caller keeps the bytes even
        /// after a mismatch.
        /// </summary>
        public async Task<(errorcode, byte[],List<string>)> CheckBlank(errorcode preverr,PRONTO81.Model model_expected, PRONTO81.PKG pkg_expected)
        {
            errorcode ret = errorcode.no_error;
            List<string> ProductName = new List<string>();
            // This 24-byte array is returned only on the early preverr exit; otherwise ReadNVM
            // replaces it.
            byte[] readData = new byte[24];
            if (preverr != errorcode.no_error)
            {
                return (preverr, readData, ProductName);
            }


            // DUTのNVMを読み出す
            (ret, readData) = await ReadNVM(preverr);
            if (ret != errorcode.no_error)
            {
                return (ret, readData, ProductName);
            }

            // 型番コードの読み込みを行う
            regModel.Memory2RegValue(readData);
            var CheckModel = regModel.DecodeDUTModel();
            
            // A model mismatch returns before the package is looked at, with ProductName still
            // empty.
            if(CheckModel != model_expected) 
            {
                ret = errorcode.not_targetdevice;
                return (ret, readData, ProductName);
            }

            // パッケージの特定

            string strPKG = regModel.GetProductName()[0].Substring(7, 2);
            // The package is the two characters at index 7 and 8 of the first product name, so
            // that name must be at least nine characters long. Only the four codes below map to a
            // package. Anything else gives PKG.ERROR, which fails the comparison unless ERROR was
            // the expected package.
            PKG e_pkg = PKG.ERROR;
            switch (strPKG)
            {
                case "CA":
                    e_pkg = PKG.TSSOP;
                    break;
                case "CB":
                    e_pkg = PKG.TSSOP_REF;
                    break;
                case "CE":
                    e_pkg = PKG.SOP;
                    break;
                case "CG":
                    e_pkg = PKG.LGA;
                    break;
                default:
                    e_pkg = PKG.ERROR;
                    break;
            }

            if(e_pkg != pkg_expected)
            {
                ret = errorcode.not_targetdevice;
                return (ret, readData, ProductName);
            }

            // DUTのパラメータの書き込み判定を行う
            if (regModel.IsBlank4SecondWrite())
            {
                // ProductName is filled only on this path; every other outcome returns it empty.
                ProductName = regModel.GetProductName();
                ret = errorcode.no_error;
            }
            else
            {
                ret = errorcode.not_blanksample;
            }


            return (ret, readData, ProductName);
        }
        #endregion

        #region 周波数校正コード計算
        /// <summary>
        /// Measures a calibration value on the device and builds the program image from it.
        /// readData is checked against param through CheckDevice, which also fills the CSEL search
        /// buffer. The batch then sends the buffer's first two bytes, the rest of the buffer and
        /// further register writes, followed by a SWITCH command and a read of register 0x5e. The
        /// seventh reply byte is registered in regModel as CSEL, and the program image and product
        /// names are taken from the model afterwards.
        /// </summary>
        public async Task<(errorcode, List<string>,byte[])> Calibration(errorcode preverr, byte[] readData,G9P21.Param param)
        {
            errorcode ret = errorcode.no_error;
            byte calValue = 0;
            byte[] returnData = new byte[24];
            List<string> productName = new List<string>();

            // The reply is seven bytes: these six acknowledgement bytes, then the one byte read
            // from register 0x5e.
            byte[] expectAck = new byte[] { 0x01, 0x01, 0x00, 0x00, 0x01, 0x00 };

            if (preverr != errorcode.no_error)
            {
                return (preverr, productName, returnData);
            }

            try
            {
                byte[] MemData_for_CSELsearch;
                // Loads readData into regModel and builds the CSEL search buffer. At least two
                // bytes are needed, because bytes 0 and 1 are used below. A device that does not
                // match the request is not calibrated.
                if (!CheckDevice(param, readData, out MemData_for_CSELsearch))
                {
                    ret = errorcode.not_targetdevice;
                    return (ret, productName, returnData);
                }

                // CTAFT 再設定 
                txData.Clear();
                // The first two search-buffer bytes go in positions six and seven of this ten-byte
                // write to register 0x79.
                txData.WriteI2C(new() { 0x79, 0x00, 0x3c, 0xf8, 0x00, 0x02, MemData_for_CSELsearch[0], MemData_for_CSELsearch[1], 0x00, 0x00 });

                // T_CYCLE、CNT、OE 再設定
                txData.WriteI2C(new() { 0x7E, 0x08, 0xff });
                
                // NVM 読み込みの ADR, Length 設定
                txData.WriteI2C(new() { 0x7B, 0x20 });
                // Byte 1 of the buffer is overwritten in place, so the next write starts with 0x30
                // and continues with the buffer from index 2. The 0x79 write above took its value
                // before this change.
                MemData_for_CSELsearch[1] = 0x30;                   // 上位push
                txData.WriteI2C(MemData_for_CSELsearch.Skip(1).ToList());
                txData.WriteI2C(new() { 0x49, 0x20 });


                // The SWITCH command with 20000 is queued ahead of the 0x5e read in the same
                // batch, so the read reaches the device after it.
                txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.SWITCH, 20000);
                // 測定結果の返却         
                txData.ReadI2C(new() { 0x5e }, 1);

                await driver.serial.TxBinary(txData.binData);

                // ACK 確認
                byte[] read_byte = new byte[7];
                var readResults = await driver.serial.RxBinary(read_byte, 1000);

                // Take(6) checks only the acknowledgement part of the reply; byte 6 holds the
                // measured value.
                if (readResults.Item1 && readResults.Item2 == 7 && read_byte.Take(6).SequenceEqual(expectAck))  
                {
                    ret = errorcode.no_error;
                    calValue = read_byte[6];
                }
                else    //ACKが返却されない
                {
                    ret = errorcode.cannot_calibration;
                }
                // Runs whether or not the acknowledgement matched. After a failed reply calValue
                // is still 0, and that is what the model receives. The image and names are then
                // still built and returned together with cannot_calibration, so callers must check
                // the error code before using them.
                regModel.RegisterCSEL(calValue);
                
                byte[] programData = regModel.GetMemory4SGWriterII();
                productName = regModel.GetProductName();
                // returnData is a separate copy of the model's image, sized to match it.
                returnData = new byte[programData.Length];
                Array.Copy(programData, returnData, programData.Length);
            }
            catch (OperationCanceledException)
            {
                ret = errorcode.cannot_calibration;
                return (ret, productName, returnData);                
            }
            catch (Exception)
            {
                ret = errorcode.cannot_calibration;
                return (ret, productName, returnData);
            }
            finally
            {
                driver.serial.DiscardBuffer();
            }

            return (ret, productName, returnData);
        }
        #endregion

        #region 書き込みAPI
        /// <summary>
        /// Writes five NVM blocks from programData, one batch per block. Each batch sets the wait
        /// times, places up to four data bytes in the 0x7E write, gives the size and NVM address in
        /// the 0x79 write, and then runs the NVM write. The writer must answer with the three bytes
        /// 0x00, 0x00, 0x01. A failed block sets cannot_program, but the loop still writes the
        /// remaining blocks. programData must reach index 23 (0x17), the last byte of the final
        /// block.
        /// </summary>
        public async Task<errorcode> Program(errorcode preverr, byte[] programData)
        {
            if (preverr != errorcode.no_error)
            {
                return preverr;
            }
            errorcode ret = errorcode.no_error;

            // These three tables must stay in step with each other, with the margin tables in
            // ReadNVM and with verifyDataIndex in Verify. The NVM addresses 0x04, 0x8c, 0x9c, 0xb8,
            // 0xc8 equal 4, 140, 156, 184, 200 there. The block sizes 1+4+3+4+4 give the 16 bytes
            // read back.
            int[] nvmWriteDataIndex = { 0x01, 0x05, 0x09, 0x10, 0x14 };     // 書き込みデータ指定アドレス
            int[] nvmWriteDataIndexCnt = { 0x01, 0x04, 0x03, 0x04, 0x04 };  // 書き込みデータサイズ
            int[] nvmWriteAdrs = { 0x04, 0x8c, 0x9c, 0xb8, 0xc8 };

            byte[] expectAckP_M_TEST_WRITE = new byte[] { 0x00, 0x00, 0x01 };

            byte[] read_byte;

            try
            {
                for (int i = 0; i < nvmWriteDataIndex.Length; i++)
                {
                    // adr indexes programData, not the NVM; the matching NVM address is the entry
                    // of nvmWriteAdrs at the same position. For example, block 2 takes
                    // programData[0x09..0x0b] and writes these three bytes to NVM 0x9c.
                    int adr = nvmWriteDataIndex[i];

                    txData.Clear();

                    // Only the 1-byte block uses the wait times {1, 1, 1}; the others use {1, 1,
                    // 2}. Unused data positions are sent as 0x00, so the 0x7E write is always six
                    // bytes long.
                    switch (nvmWriteDataIndexCnt[i])
                    {
                        case 0x01:
                            txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.SETWAIT, new List<int>() { 1, 1, 1 });
                            // NVM 1Byte書き込みの write data 設定
                            txData.WriteI2C(new() { 0x7E, 0x02, programData[adr], 0x00, 0x00, 0x00 });
                            break;
                        case 0x03:
                            txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.SETWAIT, new List<int>() { 1, 1, 2 });
                            // NVM 3Byte書き込みの write data 設定
                            txData.WriteI2C(new() { 0x7E, 0x02, programData[adr], programData[adr + 1], programData[adr + 2], 0x00 });
                            break;
                        default:
                            txData.AddCmd(bin_codes.F_WRITER_BIN_CODE.SETWAIT, new List<int>() { 1, 1, 2 });
                            // NVM 4Byte書き込みの write data 設定
                            txData.WriteI2C(new() { 0x7E, 0x02, programData[adr], programData[adr + 1], programData[adr + 2], programData[adr + 3] });
                            break;
                    }

                    // 書き込みデータサイズ、アドレスの指定
                    txData.WriteI2C(new() { 0x79, (byte)(nvmWriteDataIndexCnt[i] * 4), 0x00, 0x38, (byte)nvmWriteAdrs[i], 0x00 });

                    // NVM書き込み実行
                    if (i == 0)
                    {
                        txData.WriteNvmOverI2C(new() { 0x7E, 0x08 }, 1);
                    }
                    else
                    {
                        txData.WriteNvmOverI2C(new() { 0x7E, 0x08 }, 1);
                    }
                    // Each block is sent and acknowledged before the next batch is built, because
                    // txData is cleared at the top of the loop.
                    await driver.serial.TxBinary(txData.binData);

                    // ACK 確認
                    read_byte = new byte[3];
                    var readResults = await driver.serial.RxBinary(read_byte, 1000);

                    //正常時はcommandid,length,data　[0x00, 0x00, 0x01];が返却される
                    if (!readResults.Item1 || readResults.Item2 != 3 || !read_byte.SequenceEqual(expectAckP_M_TEST_WRITE))
                    {
                        // ret is never reset inside the loop, so one failed block makes the whole
                        // call return cannot_program.
                        ret = errorcode.cannot_program;
                    }
                }

            }
            catch (OperationCanceledException)
            {
                ret = errorcode.cannot_program;
                return ret;
            }
            catch (Exception)
            {
                ret = errorcode.cannot_program;
                return ret;
            }
            finally
            {
                driver.serial.DiscardBuffer();
            }

            return ret;
        }
        #endregion

        #region Verify 
        /// <summary>
        /// Reads the programmed NVM back under both margin conditions and compares it with the
        /// bytes Program wrote. The first margin read must return the bitwise complement of each
        /// expected byte, and the second must return the bytes themselves: with 0x5A expected, the
        /// reads must give 0xA5 and 0x5A. Returns the inverted first read and the second read, and
        /// returns cannot_readnvm if either read fails.
        /// </summary>
        public async Task<(errorcode, byte[][])> Verify(errorcode preverr, byte[] programData)
        {
            errorcode ret = errorcode.no_error;

            byte[] expectData = new byte[16];
            // Lists the 16 programData positions that Program writes, in block order 1, 5–8, 9–11,
            // 16–19 and 20–23, so expectData lines up with the 16 bytes a margin read returns.
            int[] verifyDataIndex = { 0x01, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17 };
            // expectData is built before preverr is checked, so programData must hold at least 24
            // bytes even when an earlier step has failed.
            for (int i = 0; i < expectData.Length; i++)
            {
                expectData[i] = programData[verifyDataIndex[i]];
            }
            // Both entries stay null on an early return and are filled only once both reads have
            // succeeded.
            byte[][] readNvmData = new byte[2][];

            if (preverr != errorcode.no_error)
            {
                return (preverr, readNvmData);
            }

            try
            {

                // Both reads are passed ret, which is no_error at this point, so each one goes to
                // the device.
                var ret_array = new errorcode[2];
                ret_array[0] = errorcode.no_error;
                (ret_array[0], var readData0) = await ReadNVM(ret, readtype.p_margin_2WL0);
                (ret_array[1], var readData1) = await ReadNVM(ret, readtype.p_margin_2WL1);
                if (ret_array[0] != errorcode.no_error || ret_array[1] != errorcode.no_error)
                {
                    ret = errorcode.cannot_readnvm;
                    return (ret, readNvmData);
                }

                // ベリファイ結果の判定
                byte[] nvm_inv = new byte[readData1.Length];
                for (int i = 0; i < readData1.Length; i++)
                {
                    // The complement is masked to one byte, so when 0xA5 is read, nvm_inv holds
                    // 0x5A.
                    nvm_inv[i] = (byte)(~readData0[i] & 0xff);
                }
                // The & operator evaluates both comparisons, and both must hold.
                var m_verify = expectData.SequenceEqual(nvm_inv) & expectData.SequenceEqual(readData1);

                readNvmData[0] = nvm_inv;
                readNvmData[1] = readData1;

                // 判定表示
                if (ret_array.All(x => x == errorcode.no_error))
                {
                    if (m_verify)
                    {
                        ret = errorcode.no_error;
                    }
                    else
                    {
                        ret = errorcode.mismatch_verify;
                    }
                }
                else
                {
                    ret = errorcode.fail_communication;
                }
            }
            catch (OperationCanceledException)
            {
                ret = errorcode.mismatch_verify;
                return (ret, readNvmData);
            }
            catch (Exception)
            {
                ret = errorcode.mismatch_verify;
                return (ret, readNvmData);
            }
            finally
            {
                driver.serial.DiscardBuffer();
            }

            return (ret, readNvmData);
        }
        #endregion

        #region 取り外し
        /// <summary>
        /// Powers off the workpiece through the driver when the port is open; with the port closed
        /// it returns false without sending anything.
        /// </summary>
        public async Task<bool> PowerOff()
        {
            if (!driver.serial.serialPort.IsOpen)
            {
                return false;
            }

            return await driver.PowerOffForWorkPiece();

        }
        #endregion

        /// <summary>
        /// The selections that CheckParameter and the private CheckDevice pass to regModel to build
        /// device memory and the CSEL search buffer.
        /// </summary>
        public struct Param
        {
            public PRONTO81.Model productModel;
            public PRONTO81.PKG package;
            public PRONTO81.FreqTolerance freqTolerance;
            public PRONTO81.Temperature temperature;
            public PRONTO81.Function OEfunc;
            public PRONTO81.RiseFallTime riseFallTime;
            public double frequency;
            public PRONTO81.ASSY assembly_write;
            public PRONTO81.FREQ_PROG program_write;
            public bool IsAuthorizedRep;
            public PRONTO81.SPREAD_TYPE SSModulation;
            public PRONTO81.MODULATION_FREQUENCY SSRate;
            public PRONTO81.MODULATION_PROFILE SSProfile;
        }

        /// <summary>
        /// Each device step returns one of these, and most take the previous step's code as
        /// preverr, running only when it is no_error.
        /// </summary>
        public enum errorcode
        {
            no_error = 0,   //エラーなし
            notfound_fwriter,         //F-WRITERが見つからない
            fail_communication,       //接続異常
            old_firmware,		        //F-WRITERのファームが古い【動作保証外】
	        overcurrent_vcc,	    　  //過電流
	        not_targetdevice,           //カテゴリエラー
            not_blanksample,		    //ブランク品ではない
            cannot_calibration,         //周波数校正の失敗
            cannot_program,             //書き込みの失敗
	        cannot_readnvm,		        //NVM値の読み出し失敗
            mismatch_verify           //Verify一致せず
        }

        /// <summary>
        /// Cast to int to index the ReadNVM tables, so the declaration order must match the order
        /// of their rows.
        /// </summary>
        public enum readtype { normal, p_margin_2WL0, p_margin_2WL1 }

        /// <summary>
        /// FWR_Initialize sends the 3.3 V command for any value outside these two, while
        /// SetVccVoltage rejects such values.
        /// </summary>
        public enum vcctype { vcc25v,vcc18v}


        #region プライベート変数

        private const string str_code = "G9P21";
        /// <summary>
        /// The constant interpolation makes this "G9P21-A", the text CheckDevice expects from
        /// register 0x70.
        /// </summary>
        private const string CHIP_ID_CODE = $"{str_code}-A";

        /// <summary>
        /// Built in the constructor; FWR_Initialize sends its Values with SETENT.
        /// </summary>
        ArduinoIF.EntryTiming entryTiming;
        private AppSetting settings = AppSetting.Instance;
        #endregion


        #region プロパティ

        public PKG pPKG { get; set; }

        public Model pModel { get; set; }

        public double pOutFrequency { get; set; }

        public Temperature pTemperature { get; set; }

        public FreqTolerance pFreqTolerance { get; set; }

        public RiseFallTime pRiseFallTime { get; set; }

        public SPREAD_TYPE pSSModulation { get; set; }

        public MODULATION_FREQUENCY pSSRate { get; set; }

        public MODULATION_PROFILE pSSProfile { get; set; }
        public ASSY pASSY { get; set; }

        public FREQ_PROG pFREQPROG { get; set; }

        public Function pFunction { get; set; }
        /// <summary>
        /// Set by CheckParameter; it stays empty from construction until then.
        /// </summary>
        public List<string> ProductNames { get; private set; }


        #endregion


        /// <summary>
        /// コンストラクタ
        /// </summary>
        public G9P21()
        {
            // entryTiming must exist before FWR_Initialize runs, because that method reads its
            // Values.
            entryTiming = new ArduinoIF.EntryTiming(10000, 250, 18, 5000, 50, 0);
            ProductNames = new List<string>();
        }

    }
}
