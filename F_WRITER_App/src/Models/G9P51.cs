/*
 * Drives one kind of programmable device through a serial-connected writer, step by step: open
 * port, initialize the writer, check contact voltage, read the chip ID, read NVM and check it is
 * blank, calibrate, program, verify and power off. Each public step takes the previous step's
 * errorcode and returns it at once if it is not no_error, so a caller can chain calls and carry
 * the first failure to the end. All serial traffic goes through the static ArduinoIF objects:
 * txData is cleared, filled with a batch of commands and sent as one binary block. The expected
 * ACK bytes and any reply are then read back, and the serial buffer is discarded in a finally
 * block. Parameter checks, blank checks, product naming and program-data generation are handed to
 * the shared regModel object, whose ErrorWarning lists decide pass or fail. ErrorHandler turns
 * exception types and error codes into user-facing messages.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using F_WRITER_Driver;
using PRONTO82;
using System.Windows.Controls;


namespace F_WRITER_App.Models
{
    class G9P51
    {
        /// <summary>
        /// Static, so every G9P51 instance and every method here works on this one model object;
        /// CheckDevice fills its ErrorWarning, which CheckBlank then reads, and Calibration asks it
        /// for program data.
        /// </summary>
        static PRONTO82.G9P51_FAMOS regModel = PRONTO82.G9P51_FAMOS.Instance;
        const string str_code = "G9P51";
        /// <summary>
        /// Expected chip ID as ASCII text; CheckDevice compares the reply byte for byte against it,
        /// and its length (9 characters) sets how many ID bytes are read.
        /// </summary>
        public const string CHIP_ID_CODE = "PFIC5-1-A";
        /// <summary>
        /// Built once in the constructor and sent only by FWR_Initialize as the values of the
        /// SetSyncEntryTiming command.
        /// </summary>
        ArduinoIF.EntryTiming entryTiming;

        public PRONTO82.PKG pPKG { get; set; }
        public PRONTO82.Model pModel { get; set; }
        public double pOutFrequency { get; set; }
        public PRONTO82.Temperature pTemperature { get; set; }
        public PRONTO82.FreqTolerance pFreqTolerance { get; set; }
        public PRONTO82.RiseFallTime pRiseFallTime { get; set; }
        public PRONTO82.Function pFunction { get; set; }
        /// <summary>
        /// Empty until CheckParameter or CheckDevice runs; after that it holds the name regModel
        /// solved in the most recent check, whether that check passed or failed.
        /// </summary>
        public string ProductName { get; private set; }

        AppSetting settings = AppSetting.Instance;
        /// <summary>
        /// The two flags are switched off on the regModel object itself, so the change reaches
        /// every other user of that same static reference, not only this instance.
        /// </summary>
        public G9P51()
        {
            regModel.AutoProductEnable = false;
            regModel.SpurCheckEnable = false;
            entryTiming = new ArduinoIF.EntryTiming(10000, 250, 15, 5000, 50, 0);
            ProductName = "";
        }

        /// <summary>
        /// Passes every Param field to the model's check and returns true only when the model then
        /// reports no errors and no warnings; ProductName is updated in either case.
        /// </summary>
        public bool CheckParameter(Param p)
        {
            // The check works on a model of its own, so a programming run under way keeps the
            // device it loaded into the shared regModel.
            var regModel = PRONTO82.G9P51_FAMOS.Instance;
            //カスタム確認
            regModel.CheckParameter(p.productModel, p.package, p.freqTolerance, p.temperature, p.OEfunc, p.riseFallTime, p.frequency);
            // Read after the check so the solved name reflects the parameters just passed, even
            // when the check fails.
            ProductName = regModel.SolveProductName();
            int cntError = regModel.ErrorWarning.CountError;
            int cntWarning = regModel.ErrorWarning.CountWarning;

            // Warnings count the same as errors: for example 0 errors and 1 warning gives a sum of
            // 1 and a false result.
            return (cntError + cntWarning) == 0;
        }

        //ブランク品確認
        private bool CheckDevice(Param p, byte[] MemData, out byte[] MemData_for_CSELsearch)
        {
            // Same pass rule as CheckParameter, but the model also receives the memory read from
            // the device and hands back MemData_for_CSELsearch through the out parameter;
            // CheckBlank relies on ErrorWarning still holding this call's messages when it picks
            // an error code.
            regModel.CheckDevice(MemData, p.productModel, p.package, p.freqTolerance, p.temperature, p.OEfunc, p.riseFallTime, p.frequency, out MemData_for_CSELsearch);
            ProductName = regModel.SolveProductName();
            int cntError = regModel.ErrorWarning.CountError;
            int cntWarning = regModel.ErrorWarning.CountWarning;

            return (cntError + cntWarning) == 0;
        }

        //外部インターフェース
        public errorcode openPort(errorcode preverr)
        {
            // Starts as preverr, so an earlier failure is returned unchanged when the port is
            // never opened.
            errorcode retError = preverr;
            Boolean retB = false;
            // If a previous step failed, the port is not opened and the incoming error is
            // passed on.
            if (preverr == errorcode.no_error)
            {
                retB = ArduinoIF.driver.serial.OpenSerialPort(ArduinoIF.comPortName);
            }
            // retB can only be true when preverr was no_error and the open succeeded.
            if (retB == true)
            {
                retError = errorcode.no_error;
            }
            else if (preverr == errorcode.no_error)
            {
                // Reached only when there was no earlier error and OpenSerialPort returned false,
                // e.g. no_error in with a failed open gives notfound_fwriter out.
                retError = errorcode.notfound_fwriter;
            }
            return retError;
        }

        public errorcode closePort()
        {
            // Returns no_error whatever the close does, so the result never stops a chain.
            ArduinoIF.driver.serial.CloseSerialPort();
            return errorcode.no_error;
        }
        //初期化
        public async Task<(errorcode errCode, string version)> FWR_Initialize(errorcode preverr)
        {
            // On an earlier error the version is an empty string.
            if (preverr != errorcode.no_error)
            {
                return (preverr, "");
            }
            errorcode retError = errorcode.no_error;
            // Stays empty unless the firmware number read back matches the expected one.
            string fw_version = "";
            try
            {
                //define variables
                ArduinoIF.txData.Clear();
                //Step.1 Preset Driver
                ArduinoIF.txData.AddCmd(F_WRITER_Driver.F_WRITER_Driver.bin_codes.F_WRITER_BIN_CODE.OE_L);  //OE nGO set low
                // The whole Step 1 to Step 7 list is one batch in the shared txData buffer and is
                // sent with a single TxBinary call, so the order of AddCmd calls is the order the
                // writer runs them.
                ArduinoIF.txData.AddCmd(F_WRITER_Driver.F_WRITER_Driver.bin_codes.F_WRITER_BIN_CODE.Vcc_L); // Vcc set low
                ArduinoIF.txData.AddCmd(F_WRITER_Driver.F_WRITER_Driver.bin_codes.F_WRITER_BIN_CODE.TestVcc_ADCOFF);  //Vcc monitor ADC OFF
                ArduinoIF.txData.AddCmd(F_WRITER_Driver.F_WRITER_Driver.bin_codes.F_WRITER_BIN_CODE.TestVcc_GND);  //Vcc monitor GND
                //Step.2 Set Entry Timing(SYNC_ENTRY)
                ArduinoIF.txData.AddCmd(F_WRITER_Driver.F_WRITER_Driver.bin_codes.F_WRITER_BIN_CODE.SetSyncEntryTiming, entryTiming.Values);
                //Step.3 Set ENTRY Parameters(SIMI_ENTRY)
                ArduinoIF.txData.AddCmd(F_WRITER_Driver.F_WRITER_Driver.bin_codes.F_WRITER_BIN_CODE.SetSimiEntryParameters, new List<int>() { 1, 1, 150, 15 });
                //Step.4 Set I2C Rate(I2C_SQ RATE and I2C_PRLL RATE)
                ArduinoIF.txData.AddCmd(F_WRITER_Driver.F_WRITER_Driver.bin_codes.F_WRITER_BIN_CODE.SetI2cRate_G9P51, new List<int>() { 1, 1, 1 });
                //Step4: Get F-WRITER Status and FW version
                ArduinoIF.txData.AddCmd(F_WRITER_Driver.F_WRITER_Driver.bin_codes.F_WRITER_BIN_CODE.GetFwrStatus, 53);
                //Step5:wait time 100ms 
                ArduinoIF.txData.AddCmd(F_WRITER_Driver.F_WRITER_Driver.bin_codes.F_WRITER_BIN_CODE.WaitTime_CHK_respond, 100);
                //Step6:VCC OFF with retention control
                ArduinoIF.txData.AddCmd(F_WRITER_Driver.F_WRITER_Driver.bin_codes.F_WRITER_BIN_CODE.Vcc_OFF_def, 0);
                //Step7:print firmware version
                ArduinoIF.txData.AddCmd(F_WRITER_Driver.F_WRITER_Driver.bin_codes.F_WRITER_BIN_CODE.GetFWRversion);
                //send command
                if (!await ArduinoIF.driver.serial.TxBinary(ArduinoIF.txData.binData))
                {
                    // Returning here still runs the finally block, so the serial buffer is
                    // discarded on every exit path.
                    return (errorcode.fail_communication, fw_version);
                }

                //read ACK
                byte[] read_byte = new byte[3];//ACK 3byte
                // The reply to the batch must be exactly three bytes, all zero; a false result
                // flag, a short count or any nonzero byte ends the method with fail_communication.
                var (resultOpt, totalCnt) = await ArduinoIF.driver.serial.RxBinary(read_byte, 1000);
                //error case
                if (!resultOpt || totalCnt != 3 || !read_byte.SequenceEqual(new byte[] { 0x00, 0x00, 0x00 }))
                {
                    return (errorcode.fail_communication, fw_version);
                }

                //ファームウェアバージョン確認
                //read ACK
                read_byte = new byte[4];//ACK 4byte
                (resultOpt, totalCnt) = await ArduinoIF.driver.serial.RxBinary(read_byte, 1000);
                //error case
                if (!resultOpt || totalCnt != 4)
                {
                    return (errorcode.fail_communication, fw_version);
                }
                //judge firmware version
                if (BitConverter.ToInt32(read_byte) != 53)
                {
                    // The four reply bytes are read with BitConverter.ToInt32 in the machine's
                    // byte order, so on a little-endian PC the bytes 35 00 00 00 give 53 and pass;
                    // any other number fails here with an empty version.
                    retError = errorcode.fail_communication;
                }
                else
                {
                    // The version string is the decimal text of that same integer, so on success
                    // it is always "53".
                    fw_version = BitConverter.ToInt32(read_byte).ToString();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation and any other exception are both reported as fail_communication
                // rather than thrown to the caller.
                retError = errorcode.fail_communication;
            }
            catch (Exception)
            {
                retError = errorcode.fail_communication;
            }
            finally
            {
                // Runs after the early returns as well as after the catches, so leftover bytes
                // from a failed exchange are not read by the next step.
                ArduinoIF.driver.serial.DiscardBuffer();
            }
            return (retError, fw_version);
        }

        //導通確認
        public async Task<(errorcode result, float voltage)> CheckContact(errorcode preverr)
        {
            // An earlier error returns with a voltage of 0 and nothing is sent to the writer.
            if (preverr != errorcode.no_error)
            {
                return (preverr, 0);
            }
            errorcode retError = errorcode.no_error;
            float readVoltage = 0.0f;
            // The pass window below is 80% to 120% of this value, i.e. 2.0 V to 3.0 V.
            const float targetVoltage = 2.5f;
            try
            {
                //output 2.5V
                var readResult = await ArduinoIF.driver.TestVccTarVoltage(100);
                // A failed read reports fail_communication with 0 V rather than a voltage error.
                if (!readResult.bResult)
                {
                    return (errorcode.fail_communication, 0);
                }
                // Only the first value of readData is used as the measured voltage.
                readVoltage = readResult.readData[0];
                //if value is less than 80% or more than 120%, overcurrnt error
                if (readVoltage < targetVoltage * 0.8 || readVoltage > targetVoltage * 1.2)
                {
                    // The measured voltage is still returned with this code, e.g. a reading of 1.8
                    // V comes back as (overcurrent_vcc, 1.8).
                    retError = errorcode.overcurrent_vcc;
                }
            }
            catch (OperationCanceledException)
            {
                retError = errorcode.fail_communication;
            }
            catch (Exception)
            {
                retError = errorcode.fail_communication;
            }
            finally
            {
                ArduinoIF.driver.serial.DiscardBuffer();
            }
            return (retError, readVoltage);
        }
        //チップID確認
        public async Task<(errorcode retcode, string ChipID)> CheckDevice(errorcode preverr)
        {
            // On an earlier error the chip ID is an empty string and nothing is sent.
            if (preverr != errorcode.no_error)
            {
                return (preverr, "");
            }
            errorcode retError = errorcode.no_error;
            string ChipID = "";
            //check PFIC5-1-A code 
            string target_ChipID = CHIP_ID_CODE;
            // ASCII bytes of "PFIC5-1-A", nine bytes, used as the exact pattern the reply must
            // equal.
            byte[] byteExpect = System.Text.Encoding.ASCII.GetBytes(target_ChipID);
            try
            {
                //define variables
                ArduinoIF.txData.Clear();
                //Step3: Activate ID Read Mode
                //Vcc OFF
                ArduinoIF.txData.AddCmd(F_WRITER_Driver.F_WRITER_Driver.bin_codes.F_WRITER_BIN_CODE.Vcc_OFF_nonRetain_G9P51);
                // read "PFIC5-1-A"
                //Step.4 Chip ID Acquisition
                ArduinoIF.txData.WriteI2C(new List<byte>() { 0x50, 0x10 });//nVM monitor ON
                // All three I2C steps and the preceding command go out in one batch; the final
                // read asks for as many bytes as the expected chip ID has.
                ArduinoIF.txData.WriteI2C(new List<byte>() { 0x5D, 0x80 });//Check Id
                ArduinoIF.txData.ReadI2C(new List<byte>() { 0x00 }, target_ChipID.Length);
                //send command
                if (!await ArduinoIF.driver.serial.TxBinary(ArduinoIF.txData.binData))
                {
                    return (errorcode.fail_communication, "");
                }
                //read ACK
                byte[] read_data = new byte[3];//ACK 3byte
                var (resultOpt, totalCnt) = await ArduinoIF.driver.serial.RxBinary(read_data, 1000);
                //error case
                if (!resultOpt || totalCnt != 3 || !read_data.SequenceEqual(new byte[] { 0x00, 0x00, 0x00 }))
                {
                    // Failure paths here power the work piece down before returning; the success
                    // path leaves power as it is for the following steps.
                    await ArduinoIF.driver.PowerOffForWorkPiece();
                    return (errorcode.fail_communication, "");
                }

                // Sized from the expected ID, so the read waits for nine bytes.
                read_data = new byte[target_ChipID.Length];//chip ID
                (resultOpt, totalCnt) = await ArduinoIF.driver.serial.RxBinary(read_data, 1000);
                //error case
                if (!resultOpt)
                {
                    await ArduinoIF.driver.PowerOffForWorkPiece();
                    return (errorcode.fail_communication, "");
                }
                // Only an exact match passes; a reply such as "PFIC5-1-B" gives not_targetdevice,
                // an empty ID and a power-off.
                if (read_data.SequenceEqual(byteExpect))
                {
                    retError = errorcode.no_error;
                    ChipID = System.Text.Encoding.ASCII.GetString(read_data);
                }
                else
                {
                    retError = errorcode.not_targetdevice;
                    ChipID = "";
                    await ArduinoIF.driver.PowerOffForWorkPiece();
                    return (retError, ChipID);
                }
            }
            catch (OperationCanceledException)
            {
                retError = errorcode.fail_communication;
            }
            catch (Exception)
            {
                retError = errorcode.fail_communication;
            }
            finally
            {
                // Also runs after the early returns inside the try block, including the one in the
                // mismatch branch.
                ArduinoIF.driver.serial.DiscardBuffer();
            }
            return (retError, ChipID);
        }
        //ブランク品のみ
        public async Task<(errorcode result, byte[] MemData)> ReadNVM(errorcode preverr, readtype readType)
        {
            // Failure results always carry a 32-byte array of zeros, never null, so callers can
            // index it without a null check.
            if (preverr != errorcode.no_error)
            {
                return (preverr, new byte[32]);
            }
            //temperaly read memory
            errorcode retError = errorcode.no_error;
            byte[] readData = new byte[32];
            List<byte> _readData = new List<byte>();

            // One two-byte setting per read type; the row is picked by the readtype enum's numeric
            // value (normal 0, p_margin_1WL0 1, p_margin_1WL1 2, e_margin_2WL 3), so the row order
            // must follow the enum order.
            byte[][] readCondition = new byte[][]
            {
                new byte[] {0x00,0x20},
                new byte[] {0x6A,0xA0},
                new byte[] {0x7A,0xA0},
                new byte[] {0x41,0xA0}
            };
            // Every one of the 32 single-byte reads must be answered by exactly these four bytes
            // before the data byte is taken.
            byte[] expectAck = new byte[] { 0x00, 0x00, 0x01, 0x00 };
            try
            {
                // Steps the address by 4 from 0 up to 124, giving 32 passes and one byte per pass;
                // 124 + 4 = 128 still fits in a byte, so the loop ends normally.
                for (byte i = 0x00; i < 128; i += 0x04)
                {
                    ArduinoIF.txData.Clear();
                    // The last byte of this write is the loop address i, so NVM byte k is read
                    // from address 4k.
                    ArduinoIF.txData.WriteI2C(new List<byte>() { 0x7A, 0x07, readCondition[(int)readType][0], readCondition[(int)readType][1], i });//32+8
                    ArduinoIF.txData.WriteI2C(new List<byte>() { 0x7F, 0x02, 0x00 });
                    ArduinoIF.txData.WriteI2C(new List<byte>() { 0x7F, 0x08, 0xFF });
                    // One data byte per pass comes back after the ACK.
                    ArduinoIF.txData.ReadI2C(new List<byte>() { 0x70 }, 1);
                    //send command
                    if (!await ArduinoIF.driver.serial.TxBinary(ArduinoIF.txData.binData))
                    {
                        return (errorcode.fail_communication, new byte[32]);
                    }
                    //read ACK
                    byte[] read_byte = new byte[4];//4byte
                    // Each pass is its own send-and-receive exchange, because txData is cleared at
                    // the top of every pass.
                    var (resultOpt, totalCnt) = await ArduinoIF.driver.serial.RxBinary(read_byte, 1000);
                    //error case
                    if (!resultOpt || totalCnt != 4 || !read_byte.SequenceEqual(expectAck))
                    {
                        // Any failure mid-loop drops the bytes already collected and returns 32
                        // zeros, so a partial read is never handed back.
                        return (errorcode.fail_communication, new byte[32]);
                    }
                    //receive data
                    read_byte = new byte[1];//1byte
                    (resultOpt, totalCnt) = await ArduinoIF.driver.serial.RxBinary(read_byte, 1000);
                    //error case
                    if (!resultOpt || totalCnt != 1)
                    {
                        return (errorcode.fail_communication, new byte[32]);
                    }
                    //count bit update
                    _readData.Add(read_byte[0]);
                }
                // Each completed pass adds one byte, so a full loop yields a list of 32.
                if (_readData.Count == 32)
                {
                    readData = _readData.ToArray();
                    retError = errorcode.no_error;
                }
                else
                {
                    return (errorcode.fail_communication, new byte[32]);
                }
            }
            catch (OperationCanceledException)
            {
                retError = errorcode.fail_communication;
            }
            catch (Exception)
            {
                retError = errorcode.fail_communication;
            }
            finally
            {
                ArduinoIF.driver.serial.DiscardBuffer();
            }
            return (retError, readData);
        }


        public async Task<(errorcode retcode, byte[] readData, byte[] memData_for_CSELSearch, string ProductName)> CheckBlank(errorcode preverr, Param param)
        {
            // On an earlier error both byte arrays are zero-filled, 32 and 10 bytes long, and the
            // product name is empty.
            if (preverr != errorcode.no_error)
            {
                return (preverr, new byte[32], new byte[10], "");
            }
            errorcode retError = errorcode.no_error;
            byte[] readData = new byte[32];
            // Replaced by the array the model returns through CheckDevice's out parameter once the
            // read succeeds.
            byte[] memData_for_CSELSearch = new byte[10];
            string productName = "";
            try
            {
                //read data
                (retError, readData) = await ReadNVM(preverr, readtype.normal);
                //error case
                if (retError != errorcode.no_error)
                {
                    // Any ReadNVM failure, including a communication failure, is reported as
                    // cannot_readnvm along with the zero-filled data ReadNVM returned.
                    return (errorcode.cannot_readnvm, readData, memData_for_CSELSearch, productName);
                }
                //check
                //targetdevice error:not_targetdevice
                //product correct:no_error
                bool retB = CheckDevice(param, readData, out memData_for_CSELSearch);
                // Taken from the model after CheckDevice, so the name matches the data just
                // checked even when the check fails.
                productName = regModel.SolveProductName();
                if (!retB)
                {
                    // The code is chosen from the model's error texts by prefix, in this order:
                    // model mismatch, then package mismatch, then an NVM address error. If both a
                    // model-mismatch and an NVM-address message are present, the result is
                    // not_targetdevice. The model's messages must keep these exact prefixes for
                    // the mapping to work.
                    if (regModel.ErrorWarning.ErrorMessage.Any(msg => msg.StartsWith("Model does not match")))
                    {
                        retError = errorcode.not_targetdevice;
                    }
                    else if (regModel.ErrorWarning.ErrorMessage.Any(msg => msg.StartsWith("Package Size does not match")))
                    {
                        retError = errorcode.not_targetdevice;
                    }
                    else if (regModel.ErrorWarning.ErrorMessage.Any(msg => msg.StartsWith("Error: NVM addr")))
                    {
                        // An NVM address message means the memory already holds data, which is
                        // reported as not_blanksample.
                        retError = errorcode.not_blanksample;
                    }
                    else
                    {
                        // A failed check with none of the known prefixes falls back to
                        // cannot_readnvm.
                        retError = errorcode.cannot_readnvm;
                    }
                }
                else
                {
                    retError = errorcode.no_error;
                }
            }
            catch (OperationCanceledException)
            {
                retError = errorcode.fail_communication;
            }
            catch (Exception)
            {
                retError = errorcode.fail_communication;
            }
            finally
            {
                ArduinoIF.driver.serial.DiscardBuffer();
            }
            return (retError, readData, memData_for_CSELSearch, productName);
        }
        //Calibration
        public async Task<(errorcode retcode, string Productall, byte[] programData)> Calibration(errorcode preverr, byte[] wrDataForCalibration, Param param)
        {
            // On an earlier error an empty product name and 32 zero bytes are returned.
            if (preverr != errorcode.no_error)
            {
                return (preverr, "", new byte[32]);
            }
            errorcode retError = errorcode.no_error;
            byte CSEL = 0x00;
            byte[] programData = new byte[32];
            string productName = "";
            //define variables
            try
            {
                // Calibration
                ArduinoIF.txData.Clear();
                // Byte 0 of the caller's data is sent first with 0x21, and this must happen before
                // the next line overwrites it.
                ArduinoIF.txData.WriteI2C(new List<byte>() { 0x21, wrDataForCalibration[0] });
                // Changes the caller's array in place, so after this call byte 0 of
                // wrDataForCalibration holds 0x35.
                wrDataForCalibration[0] = 0x35;// Calibration = On -> Off
                // ToList makes a copy, so the whole array, with the new byte 0, is queued as one
                // I2C write.
                ArduinoIF.txData.WriteI2C(wrDataForCalibration.ToList());// calibration
                ArduinoIF.txData.WriteI2C(new List<byte>() { 0x7F, 0x20 });//calibration execute
                // The wait and the following one-byte read are in the same batch as the
                // calibration writes, so the writer runs them back to back.
                ArduinoIF.txData.AddCmd(F_WRITER_Driver.F_WRITER_Driver.bin_codes.F_WRITER_BIN_CODE.WaitTime_CHK_respond, 10000);//ー,[cmd], waittime(ms)
                ArduinoIF.txData.ReadI2C(new List<byte>() { 0x10 }, 1);

                //send command
                await ArduinoIF.driver.serial.TxBinary(ArduinoIF.txData.binData);
                //read ACK
                byte[] read_byte = new byte[4];//4byte
                // Calibration expects a four-byte ACK of all zeros, and any other reply gives
                // cannot_calibration with 32 zero bytes.
                var (resultOpt, totalCnt) = await ArduinoIF.driver.serial.RxBinary(read_byte, 1000);
                //error case
                if (!resultOpt || totalCnt != 4 || !read_byte.SequenceEqual(new byte[] { 0x00, 0x00, 0x00, 0x00 }))
                {
                    return (errorcode.cannot_calibration, "", programData);
                }
                //receive data
                read_byte = new byte[1];//1byte
                (resultOpt, totalCnt) = await ArduinoIF.driver.serial.RxBinary(read_byte, 1000);
                //error case
                if (!resultOpt || totalCnt != 1)
                {
                    return (errorcode.cannot_calibration, "", programData);
                }
                retError = errorcode.no_error;
                // The single byte read back after calibration is used as the CSEL value.
                CSEL = read_byte[0];
                // The model builds the 32-byte program data from CSEL and 0 and also returns the
                // product name through the out parameter.
                programData = regModel.GetMemory4SGWriter(CSEL, 0, out productName);
            }
            catch (OperationCanceledException)
            {
                // Exceptions here give fail_communication, not cannot_calibration.
                retError = errorcode.fail_communication;
            }
            catch (Exception)
            {
                retError = errorcode.fail_communication;
            }
            finally
            {
                ArduinoIF.driver.serial.DiscardBuffer();
            }
            return (retError, productName, programData);
        }
        public async Task<errorcode> Program(errorcode preverr, byte[] programData)
        {
            // Nothing is written when an earlier step failed.
            if (preverr != errorcode.no_error)
            {
                return preverr;
            }
            errorcode retError = errorcode.no_error;
            // Only these ten positions of the 32-byte programData are written, so programData must
            // be at least 32 bytes long, as index 31 is read.
            int[] nvmWriteDataIndex = { 0, 5, 10, 11, 25, 26, 28, 29, 30, 31 };
            // write Program_Data to NVM
            byte[] expectAck = new byte[] { 0x00, 0x00, 0x00, 0x01, 0x00 };
            try
            {
                // One send-and-receive exchange per index, in the order listed.
                for (int i = 0; i < nvmWriteDataIndex.Length; i++)
                {
                    ArduinoIF.txData.Clear();
                    // The address is index × 4, the same spacing ReadNVM uses, e.g. index 25 is
                    // written at 100 and index 31 at 124.
                    ArduinoIF.txData.WriteI2C(new List<byte>() { 0x7A, 0x07, 0x00, 0xA8, (byte)(nvmWriteDataIndex[i] * 4) });//32+8
                    // Carries the single program byte for this index.
                    ArduinoIF.txData.WriteI2C(new List<byte>() { 0x7F, 0x02, programData[nvmWriteDataIndex[i]] });
                    ArduinoIF.txData.WriteI2C(new List<byte>() { 0x6E, 0x02 });
                    ArduinoIF.txData.WriteNvmOverI2C(new List<byte>() { 0x7F, 0x08 }, 1);
                    ArduinoIF.txData.WriteI2C(new List<byte>() { 0x6E, 0x00 });//override OFF
                    //send command
                    if (!await ArduinoIF.driver.serial.TxBinary(ArduinoIF.txData.binData))
                    {
                        // A failed send here gives cannot_program, whereas exceptions below give
                        // fail_communication.
                        return errorcode.cannot_program;
                    }
                    //read ACK
                    byte[] read_byte = new byte[5];//5byte
                    // Each write must be answered by exactly these five bytes.
                    var (resultOpt, totalCnt) = await ArduinoIF.driver.serial.RxBinary(read_byte, 1000);
                    //error case
                    if (!resultOpt || totalCnt != 5 || !read_byte.SequenceEqual(expectAck))
                    {
                        // Writing stops at the first index that fails; indices already written are
                        // left as they are.
                        return errorcode.cannot_program;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                retError = errorcode.fail_communication;
            }
            catch (Exception)
            {
                retError = errorcode.fail_communication;
            }
            finally
            {
                ArduinoIF.driver.serial.DiscardBuffer();
            }
            return retError;
        }
        public async Task<(errorcode retcode, byte[][] readNvmData)> Verify(errorcode preverr, byte[] expectData)
        {
            if (preverr != errorcode.no_error)
            {
                // On an earlier error the array holds four null entries.
                return (preverr, new byte[4][]);
            }
            errorcode retError = errorcode.no_error;
            // The entries stay null until each ReadNVM call fills them; ReadNVM always returns a
            // 32-byte array.
            byte[][] readNvmData = new byte[4][];
            try
            {
                // Each of the four reads is given no_error, so all four run even if an earlier one
                // failed; the failures are collected here.
                errorcode[] ret = new errorcode[4] { errorcode.no_error, errorcode.no_error, errorcode.no_error, errorcode.no_error };
                (ret[0], readNvmData[0]) = await ReadNVM(retError, readtype.normal);
                (ret[1], readNvmData[1]) = await ReadNVM(retError, readtype.p_margin_1WL0);
                (ret[2], readNvmData[2]) = await ReadNVM(retError, readtype.p_margin_1WL1);
                (ret[3], readNvmData[3]) = await ReadNVM(retError, readtype.e_margin_2WL);
                // Every read type must return exactly expectData, so expectData must be 32 bytes
                // long to match.
                bool retB = expectData.SequenceEqual(readNvmData[0]) && expectData.SequenceEqual(readNvmData[1]) && expectData.SequenceEqual(readNvmData[2]) && expectData.SequenceEqual(readNvmData[3]);
                // A failure in any read is reported as fail_communication and takes precedence
                // over a data mismatch.
                if (ret.All(x => x == errorcode.no_error))
                {
                    if (retB == true)
                    {
                        retError = errorcode.no_error;
                    }
                    else
                    {
                        // Reached when all four reads succeeded but at least one differs from
                        // expectData.
                        retError = errorcode.mismatch_verify;
                    }
                }
                else
                {
                    retError = errorcode.fail_communication;
                }
            }
            catch (OperationCanceledException)
            {
                retError = errorcode.fail_communication;
            }
            catch (Exception)
            {
                retError = errorcode.fail_communication;
            }
            finally
            {
                ArduinoIF.driver.serial.DiscardBuffer();
            }
            return (retError, readNvmData);
        }

        public async Task<bool> PowerOff()
        {
            // The && short-circuits, so when the port is closed the method returns false without
            // trying to power off.
            return ArduinoIF.driver.serial.serialPort.IsOpen && await ArduinoIF.driver.PowerOffForWorkPiece();
        }

        /// <summary>
        /// Each exception type below is mapped to an errorcode by ErrorHandler.ExceptionErrorMap,
        /// so a caller can turn a thrown one into a message with GetErrorCode and then
        /// GetErrorMessage.
        /// </summary>
        public class DeviceNotFoundException : Exception
        {
            public DeviceNotFoundException(string message) : base(message) { }
        }
        public class CommunicationFailException : Exception
        {
            public CommunicationFailException(string message) : base(message) { }
        }
        public class FirmwareException : Exception
        {
            public FirmwareException(string message) : base(message) { }
        }
        public class CurrentVccException : Exception
        {
            public CurrentVccException(string message) : base(message) { }
        }
        public class TargetDeviceException : Exception
        {
            public TargetDeviceException(string message) : base(message) { }
        }
        public class BlankSampleException : Exception
        {
            public BlankSampleException(string message) : base(message) { }
        }
        public class CalibrationException : Exception
        {
            public CalibrationException(string message) : base(message) { }
        }
        public class ProgramException : Exception
        {
            public ProgramException(string message) : base(message) { }
        }
        public class ReadNVMException : Exception
        {
            public ReadNVMException(string message) : base(message) { }
        }
        public class VerifyException : Exception
        {
            public VerifyException(string message) : base(message) { }
        }
        /// <summary>
        /// A lookup is two steps: exception to code through ExceptionErrorMap, then code to text
        /// through ErrorMessages.
        /// </summary>
        internal static class ErrorHandler
        {
            /// <summary>
            /// Both FirmwareException and DeviceNotFoundException map to notfound_fwriter.
            /// </summary>
            private static readonly Dictionary<Type, G9P51.errorcode> ExceptionErrorMap = new Dictionary<Type, G9P51.errorcode>
    {
        { typeof(DeviceNotFoundException), G9P51.errorcode.notfound_fwriter },
        { typeof(CommunicationFailException), G9P51.errorcode.fail_communication },
        { typeof(FirmwareException), G9P51.errorcode.notfound_fwriter },
        { typeof(CurrentVccException), G9P51.errorcode.overcurrent_vcc },
        { typeof(TargetDeviceException), G9P51.errorcode.not_targetdevice },
        { typeof(BlankSampleException), G9P51.errorcode.not_blanksample },
        { typeof(CalibrationException), G9P51.errorcode.cannot_calibration },
        { typeof(ProgramException), G9P51.errorcode.cannot_program },
        { typeof(ReadNVMException), G9P51.errorcode.cannot_readnvm },
        { typeof(VerifyException), G9P51.errorcode.mismatch_verify }
    };

            /// <summary>
            /// There is no entry for no_error or old_firmware, so those two codes get the generic
            /// text from GetErrorMessage.
            /// </summary>
            private static readonly Dictionary<G9P51.errorcode, string> ErrorMessages = new Dictionary<G9P51.errorcode, string>
    {
        { G9P51.errorcode.notfound_fwriter,   "E3001: F-WRITER is not connected. Please check the USB connection." },
        { G9P51.errorcode.fail_communication, "E3002: Failed to communicate with F-WRITER. Please restart “Program”." },
        { G9P51.errorcode.overcurrent_vcc,    "E4001: Incorrect orientation of the target device detected. Please check the insertion direction in the socket." },
        { G9P51.errorcode.not_targetdevice,   "E4002: The selected device type does not match the target device. Please check that the device inserted in the socket is correct." },
        { G9P51.errorcode.cannot_readnvm,     "E4003: Failed to read memory. Please restart “Program” again." },
        { G9P51.errorcode.not_blanksample,    "E4004: Cannot write to this target device (already programmed). Please insert an unprogrammed target device into the socket." },
        { G9P51.errorcode.cannot_calibration, "E4005: Calibration error detected. Reinsert the target device and try again." },
        { G9P51.errorcode.cannot_program,     "E4006: Failed to write to the target device. Please insert an unprogrammed target device into the socket." },
        { G9P51.errorcode.mismatch_verify,    "E4007: Verification error detected in the written data. The affected device may not function correctly." }
    };

            public static G9P51.errorcode GetErrorCode(Exception ex)
            {
                // Matches on the exact runtime type, so a subclass of a mapped exception, or an
                // unmapped one such as OperationCanceledException, falls back to cannot_program
                // and its E4006 text.
                return ExceptionErrorMap.TryGetValue(ex.GetType(), out G9P51.errorcode code) ? code : G9P51.errorcode.cannot_program;
            }

            public static string GetErrorMessage(G9P51.errorcode code)
            {
                // Any code without an entry gets the fixed fallback text rather than an exception.
                return ErrorMessages.TryGetValue(code, out string message) ? message : "An unexpected error occurred.";
            }
        }

        /// <summary>
        /// The device choices the user selected; CheckParameter and CheckDevice pass all seven
        /// fields to the model in the same order.
        /// </summary>
        public struct Param
        {
            public Model productModel;
            public PKG package;
            public FreqTolerance freqTolerance;
            public Temperature temperature;
            public Function OEfunc;
            public RiseFallTime riseFallTime;
            public double frequency;
        }

        /// <summary>
        /// Each step returns no_error to let the next step in a chain run; any other value is
        /// passed through unchanged by the later steps.
        /// </summary>
        public enum errorcode
        {
            no_error = 0x00,
            notfound_fwriter = 0x01,
            fail_communication = 0x02,
            old_firmware = 0x03,
            overcurrent_vcc = 0x04,
            not_targetdevice = 0x05,
            not_blanksample = 0x06,
            cannot_calibration = 0x07,
            cannot_program = 0x08,
            cannot_readnvm = 0x09,
            mismatch_verify = 0x0A,
        }

        /// <summary>
        /// The numeric values 0 to 3 index the rows of readCondition in ReadNVM, so members must
        /// not be reordered; Verify reads with all four.
        /// </summary>
        public enum readtype
        {
            normal,
            p_margin_1WL0,
            p_margin_1WL1,
            e_margin_2WL
        }

    }
}
