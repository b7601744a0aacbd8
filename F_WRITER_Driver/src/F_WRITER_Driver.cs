/*
 * Host-side driver for a board reached over a serial port: each public method builds a payload
 * whose first byte is a code from bin_codes, followed by little-endian argument fields.
 * Serial.TxBinary wraps the payload in a frame (0x7E, 4-byte length, payload, CRC-16) and waits
 * for a one-byte zero acknowledgement, retrying up to five times. SerialCom then reads whatever
 * the command returns from the same stream: a status byte, a fixed count of 4-byte ints or floats,
 * a text line, or raw bytes. Results come back as CmdResponse, which most getters reduce to zeros
 * or a default enum member on failure. TxData builds several commands into one unframed buffer,
 * and OpenSerialPort must succeed before any command is sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace F_WRITER_Driver
{
    public class F_WRITER_Driver
    {
        public int retryTxCount;
        /// <summary>
        /// Written only by SetVccV18, SetVccV25 and SetVccV33, and only after the board answers
        /// with status 0, so it holds the last successful selection; until one succeeds it reads
        /// V18, the zero member of VccSel.
        /// </summary>
        public VccSel vccSel { get; set; }
        /// <summary>
        /// Written only by SetVppV60 and SetVppV75 after a zero status byte; until then it holds
        /// v60, the zero member of VppSel.
        /// </summary>
        public VppSel vppSel { get; set; }
        /// <summary>
        /// The single connection that every command uses. Each command writes a frame and then
        /// treats the next bytes on the stream as its reply, with no locking, so overlapping calls
        /// would interleave frames and replies; each call should be awaited before the next starts.
        /// </summary>
        public SerialCom serial = new SerialCom();

        /// <summary>
        /// Field initializers run before this body, so serial already holds the unopened SerialPort
        /// created by Serial's initializer; closing it leaves nothing open until OpenSerialPort is
        /// called.
        /// </summary>
        public F_WRITER_Driver()
        {
            serial.CloseSerialPort();
        }

        /// <summary>
        /// TxBinary frames the single code byte and returns only after a zero ack: payload 01 goes
        /// out as 7E 01 00 00 00 01 D1 F1 (length 1, then CRC 0xF1D1 low byte first). The revision
        /// itself then arrives as a line of text.
        /// </summary>
        public async Task<string> GetFwRevision()
        {
            List<byte> command = new List<byte> { (byte)bin_codes.F_WRITER_BIN_CODE.C_FWRevision_get };
            if (await serial.TxBinary(command))
            {
                // ReadLine stops at the "\n" that OpenSerialPort sets as NewLine and is bounded by
                // its 3000 ms ReadTimeout, so a reply without a newline ends in a TimeoutException
                // from SerialPort.
                return serial.serialPort.ReadLine();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Uses the TxBinary overload that waits for the ack through ReadAsyncWithTimeout, so a
        /// missing ack surfaces after 100 ms as a plain TimeoutException instead of the wrapped
        /// IOException the other overload produces.
        /// </summary>
        public async Task<string> GetSimpleFwRevision()
        {
            List<byte> command = new List<byte> { (byte)bin_codes.F_WRITER_BIN_CODE.C_SimpleFWRevision_get };
            if (await serial.TxBinary(command, TimeSpan.FromMilliseconds(100)))
            {
                return serial.serialPort.ReadLine();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Only the ack is awaited; nothing is read after it, so any later bytes the board sends
        /// stay in the input buffer for the next reader.
        /// </summary>
        public async Task SoftwareReset()
        {
            List<byte> command = new List<byte> { (byte)bin_codes.F_WRITER_BIN_CODE.C_SoftwareReset };
            await serial.TxBinary(command);
        }

        #region DIO

        /// <summary>
        /// Bare code with no arguments; the TxBinary result is ignored because that method returns
        /// true or throws.
        /// </summary>
        public async Task InitDioPins()
        {
            List<byte> command = new List<byte> { (byte)bin_codes.F_WRITER_BIN_CODE.C_MyDIO_init_pins };
            await serial.TxBinary(command);
        }

        /// <summary>
        /// Payload is six bytes: the code, the pin as 4 little-endian bytes, then the mode byte;
        /// pin 3 as OUTPUT gives 31 03 00 00 00 01. After the ack it waits a further 10 ms, so no
        /// following command is framed sooner than that.
        /// </summary>
        public async Task SetDioPinFunction(int pinNumber, bin_codes.F_WRITER_PinMode pinMode)
        {
            List<byte> command = new List<byte> { (byte)bin_codes.F_WRITER_BIN_CODE.C_MyDIO_set_pinfunc };
            command.AddRange(TxData.ConvertIntTo4BytesLittleEndian(pinNumber));
            command.Add((byte)pinMode);
            await serial.TxBinary(command);

            await Task.Delay(10);
        }

        /// <summary>
        /// Sends the code plus a 4-byte pin number, then reads one reply byte.
        /// GetByteValue&lt;int&gt; widens that byte to int and turns any read problem into
        /// IOException, so the result is 0–255 or an exception.
        /// </summary>
        public async Task<int> GetDioPinFunction(int pinNumber)
        {
            List<byte> txData = new List<byte> { (byte)bin_codes.F_WRITER_BIN_CODE.C_MyDIO_get_pinfunc };
            txData.AddRange(TxData.ConvertIntTo4BytesLittleEndian(pinNumber));

            await serial.TxBinary(txData);

            return await serial.GetByteValue<int>();
        }

        /// <summary>
        /// Pin and value both travel as 4-byte little-endian ints after the code, nine payload
        /// bytes in all; outData is passed through without being reduced to 0 or 1.
        /// </summary>
        public async Task SetDioPinData(int pinNumber, int outData)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_MyDIO_set_pin_outdata, new List<int>(2) { pinNumber, outData });
        }

        /// <summary>
        /// Same request layout as GetDioPinFunction with a different code; the single reply byte is
        /// returned widened to int.
        /// </summary>
        public async Task<int> GetDioPinData(int pinNumber)
        {
            List<byte> txData = new List<byte> { (byte)bin_codes.F_WRITER_BIN_CODE.C_MyDIO_get_pin_data };
            txData.AddRange(TxData.ConvertIntTo4BytesLittleEndian(pinNumber));

            await serial.TxBinary(txData);

            return await serial.GetByteValue<int>();
        }
        #endregion

        #region VCC_SW
        /// <summary>
        /// The two pin numbers are sent in parameter order, which is also the order GetVccSwPins
        /// returns them in.
        /// </summary>
        public async Task InitVccSwPins(int pinSEL_ON_X, int pinSEL_GND)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VccSW_init_pins, new List<int>(2) { pinSEL_ON_X, pinSEL_GND });
        }

        /// <summary>
        /// Requests two ints, so eight reply bytes are expected within GetIntegerValue's 1 s
        /// window; a short reply yields (0, 0), which looks the same as two pins numbered 0.
        /// </summary>
        public async Task<(int, int)> GetVccSwPins()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VccSW_get_pins, 2);
            if (cmdResponse.bResult)
                return (cmdResponse.readData[0], cmdResponse.readData[1]);
            else
                return (0, 0);
        }

        /// <summary>
        /// ton and toff go as two 4-byte ints in that order; GetVccSwTiming reads them back in the
        /// same order.
        /// </summary>
        public async Task SetVccSwTiming(int ton, int toff)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VccSW_set_timing, new List<int>(2) { ton, toff });
        }

        /// <summary>
        /// Eight reply bytes decoded as (ton, toff); a timeout or short read gives (0, 0).
        /// </summary>
        public async Task<(int, int)> GetVccSwTiming()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VccSW_get_timing, 2);
            if (cmdResponse.bResult)
                return (cmdResponse.readData[0], cmdResponse.readData[1]);
            else
                return (0, 0);
        }

        /// <summary>
        /// The enum's numeric value is sent as a 4-byte int, so ON (2) becomes 02 00 00 00.
        /// </summary>
        public async Task SetVccSwStatus(bin_codes.F_WRITER_VccSWStatus status)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VccSW_set_status, (int)status);
        }

        /// <summary>
        /// A failed read yields HIZ. A returned number outside 0–2 is still cast to the enum, since
        /// C# enum casts do not check that a member exists.
        /// </summary>
        public async Task<bin_codes.F_WRITER_VccSWStatus> GetVccSwStatus()
        {
            bin_codes.F_WRITER_VccSWStatus retVal;
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VccSW_get_status, 1);
            if (cmdResponse.bResult)
                retVal = (bin_codes.F_WRITER_VccSWStatus)cmdResponse.readData[0];
            else
                retVal = bin_codes.F_WRITER_VccSWStatus.HIZ;
            return retVal;
        }
        #endregion

        #region VPP_SW
        /// <summary>
        /// Three pin numbers, twelve argument bytes, in the order GetVppSwPins returns them.
        /// </summary>
        public async Task InitVppSwPins(int pinSEL_VPP, int pinSEL_DIO, int pinSEL_GND)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VppSW_init_pins, new List<int>(3) { pinSEL_VPP, pinSEL_DIO, pinSEL_GND });
        }

        /// <summary>
        /// Twelve reply bytes decoded as three ints; any shortfall returns (0, 0, 0).
        /// </summary>
        public async Task<(int, int, int)> GetVppSwPins()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VppSW_get_pins, 3);
            if (cmdResponse.bResult)
                return (cmdResponse.readData[0], cmdResponse.readData[1], cmdResponse.readData[2]);
            else
                return (0, 0, 0);
        }

        /// <summary>
        /// ton, toff and tdsc are sent in that order as 4-byte ints, 13 payload bytes including the
        /// code.
        /// </summary>
        public async Task SetVppSwTiming(int ton, int toff, int tdsc)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VppSW_set_timing, new List<int>(3) { ton, toff, tdsc });
        }

        /// <summary>
        /// Reads back the three timing ints in the order SetVppSwTiming sent them; (0, 0, 0) on
        /// failure.
        /// </summary>
        public async Task<(int, int, int)> GetVppSwTiming()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VppSW_get_timing, 3);
            if (cmdResponse.bResult)
                return (cmdResponse.readData[0], cmdResponse.readData[1], cmdResponse.readData[2]);
            else
                return (0, 0, 0);
        }

        /// <summary>
        /// Numeric enum value as a 4-byte int: VPP (3) becomes 03 00 00 00.
        /// </summary>
        public async Task SetVppSwStatus(bin_codes.F_WRITER_VppSWStatus status)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VppSW_set_status, (int)status);
        }

        /// <summary>
        /// Unlike GetVccSwStatus, the fallback on a failed read is GND rather than HIZ, because
        /// retval starts as GND and is only replaced on success.
        /// </summary>
        public async Task<bin_codes.F_WRITER_VppSWStatus> GetVppSwStatus()
        {
            bin_codes.F_WRITER_VppSWStatus retval = bin_codes.F_WRITER_VppSWStatus.GND;
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VppSW_get_status, 1);
            if (cmdResponse.bResult)
                retval = (bin_codes.F_WRITER_VppSWStatus)cmdResponse.readData[0];
            return retval;
        }
        #endregion

        #region VCC_PWM
        /// <summary>
        /// Returns 0 when the read fails; 0 is also PIN_5V_3V3_FAIL in F_WRITER_Pins, so a 0 result
        /// alone does not show whether the read worked.
        /// </summary>
        public async Task<int> GetVccPwmPin()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VccPWM_get_pin, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }

        /// <summary>
        /// The period is sent as one 4-byte little-endian int; GetVccPwmPeriod returns the value
        /// the board reports.
        /// </summary>
        public async Task SetVccPwmPeriod(int period_us)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VccPWM_set_period_us, period_us);
        }

        /// <summary>
        /// One int, four reply bytes; 0 on failure.
        /// </summary>
        public async Task<int> GetVccPwmPeriod()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VccPWM_get_period_us, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }

        /// <summary>
        /// The float goes through BitConverter.GetBytes in host byte order rather than the
        /// little-endian int helper; on a little-endian host 50.0 is sent as 00 00 48 42.
        /// </summary>
        public async Task SetVccPwmDuty(float duty_in_percent)
        {
            await serial.SetFloatValue(bin_codes.F_WRITER_BIN_CODE.C_VccPWM_set_pwm_percentage, duty_in_percent);
        }

        /// <summary>
        /// Four reply bytes decoded with BitConverter.ToSingle; a failed read returns 0, which
        /// matches a genuine 0 % duty.
        /// </summary>
        public async Task<float> GetVccPwmDuty()
        {
            var cmdResponse = await serial.GetFloatValue(bin_codes.F_WRITER_BIN_CODE.C_VccPWM_get_pwm_percentage, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }
        #endregion 

        #region VPP_PWM
        /// <summary>
        /// Same exchange as GetVccPwmPin with the Vpp code; 0 on failure.
        /// </summary>
        public async Task<int> GetVppPwmPin()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VppPWM_get_pin, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }

        /// <summary>
        /// Period as a single 4-byte int, same layout as SetVccPwmPeriod.
        /// </summary>
        public async Task SetVppPwmPeriod(int period_us)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VppPWM_set_period_us, period_us);
        }

        /// <summary>
        /// One int reply; 0 when fewer than four bytes arrive within 1 s.
        /// </summary>
        public async Task<int> GetVppPwmPeriod()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VppPWM_get_period_us, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }

        /// <summary>
        /// Host-order float like SetVccPwmDuty, so the two sides agree only when the host is
        /// little-endian.
        /// </summary>
        public async Task SetVppPwmDuty(float duty_in_percent)
        {
            await serial.SetFloatValue(bin_codes.F_WRITER_BIN_CODE.C_VppPWM_set_pwm_percentage, duty_in_percent);
        }

        /// <summary>
        /// Four bytes decoded as a float; 0 on failure.
        /// </summary>
        public async Task<float> GetVppPwmDuty()
        {
            var cmdResponse = await serial.GetFloatValue(bin_codes.F_WRITER_BIN_CODE.C_VppPWM_get_pwm_percentage, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }
        #endregion

        #region VCC_ADC
        /// <summary>
        /// One int reply; 0 on failure.
        /// </summary>
        public async Task<int> GetVccADCPin()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VccADC_get_pin, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }

        /// <summary>
        /// Coefficient sent as a 4-byte float in host byte order.
        /// </summary>
        public async Task SetVccADCCoeficient(float coef)
        {
            await serial.SetFloatValue(bin_codes.F_WRITER_BIN_CODE.C_VccADC_set_coef, coef);
        }

        /// <summary>
        /// Reads the coefficient back as one float; 0 on failure, so a failed read and a zero
        /// coefficient look the same.
        /// </summary>
        public async Task<float> GetVccADCCoeficient()
        {
            var cmdResponse = await serial.GetFloatValue(bin_codes.F_WRITER_BIN_CODE.C_VccADC_get_coef, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }

        /// <summary>
        /// The raw code comes back as an int while GetVccADCVoltage returns a float; both collapse
        /// failure to 0.
        /// </summary>
        public async Task<int> GetVccADCCode()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VccADC_get_code, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }

        /// <summary>
        /// One float reply; 0 on failure.
        /// </summary>
        public async Task<float> GetVccADCVoltage()
        {
            var cmdResponse = await serial.GetFloatValue(bin_codes.F_WRITER_BIN_CODE.C_VccADC_get_voltage, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }
        #endregion 

        #region VccTar_ADC
        /// <summary>
        /// Same pattern as GetVccADCPin with the VccTar codes; 0 on failure.
        /// </summary>
        public async Task<int> GetVccTarADCPin()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VccTarADC_get_pin, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }

        /// <summary>
        /// Host-order float, as in SetVccADCCoeficient.
        /// </summary>
        public async Task SetVccTarADCCoeficient(float coef)
        {
            await serial.SetFloatValue(bin_codes.F_WRITER_BIN_CODE.C_VccTarADC_set_coef, coef);
        }

        /// <summary>
        /// One float reply; 0 on failure.
        /// </summary>
        public async Task<float> GetVccTarADCCoeficient()
        {
            var cmdResponse = await serial.GetFloatValue(bin_codes.F_WRITER_BIN_CODE.C_VccTarADC_get_coef, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }

        /// <summary>
        /// One int reply; 0 on failure.
        /// </summary>
        public async Task<int> GetVccTarADCCode()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VccTarADC_get_code, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }

        /// <summary>
        /// One float reply; 0 on failure.
        /// </summary>
        public async Task<float> GetVccTarADCVoltage()
        {
            var cmdResponse = await serial.GetFloatValue(bin_codes.F_WRITER_BIN_CODE.C_VccTarADC_get_voltage, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }
        #endregion 
        #region VPP_ADC
        /// <summary>
        /// One int reply; 0 on failure.
        /// </summary>
        public async Task<int> GetVppADCPin()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VppADC_get_pin, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }

        /// <summary>
        /// Host-order float, as in the other coefficient setters.
        /// </summary>
        public async Task SetVppADCCoeficient(float coef)
        {
            await serial.SetFloatValue(bin_codes.F_WRITER_BIN_CODE.C_VppADC_set_coef, coef);
        }

        /// <summary>
        /// One float reply; 0 on failure.
        /// </summary>
        public async Task<float> GetVppADCCoeficient()
        {
            var cmdResponse = await serial.GetFloatValue(bin_codes.F_WRITER_BIN_CODE.C_VppADC_get_coef, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }

        /// <summary>
        /// Unlike the other ADC getters, the CmdResponse is returned as is, so callers can read
        /// bResult and tell a failed read from a reading of 0.
        /// </summary>
        public async Task<CmdResponse<int>> GetVppADCCode()
        {
            return await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_VppADC_get_code, 1);
        }

        /// <summary>
        /// Returns the CmdResponse unchanged; on success readData holds exactly one float.
        /// </summary>
        public async Task<CmdResponse<float>> GetVppADCVoltage()
        {
            return await serial.GetFloatValue(bin_codes.F_WRITER_BIN_CODE.C_VppADC_get_voltage, 1);
        }
        #endregion

        /// <summary>
        /// F_WRITER_Pins members count up from 0 in declaration order, so the set checked here is
        /// {9, 10, 14, 15, 16, 18, 19}: IsSpecialPins(9) is true, IsSpecialPins(11) is false.
        /// Nothing is sent to the board.
        /// </summary>
        public bool IsSpecialPins(int pinNumber)
        {
            int[] specialPinNumbers = new int[] {
                (int)bin_codes.F_WRITER_Pins.PIN_PWM_Vpp ,
                (int)bin_codes.F_WRITER_Pins.PIN_PWM_Vcc,
                (int)bin_codes.F_WRITER_Pins.PIN_FB_Vpp ,
                (int)bin_codes.F_WRITER_Pins.PIN_FB_Vcc ,
                (int)bin_codes.F_WRITER_Pins.PIN_FB_DUTVcc ,
                (int)bin_codes.F_WRITER_Pins.PIN_AD4_SDA,
                (int)bin_codes.F_WRITER_Pins.PIN_AD5_SCL };

            if (specialPinNumbers.Contains(pinNumber))
            {
                return true;
            }
            return false;
        }

        #region Get Commands

        /// <summary>
        /// Returns TxBinary's result, which is true whenever the call returns; a failure arrives as
        /// an exception.
        /// </summary>
        public async Task<bool> PowerOffForWorkPiece()
        {
            List<byte> txData = new List<byte> { (byte)bin_codes.F_WRITER_BIN_CODE.C_Fwriter_workpiece_power_off };
            return await serial.TxBinary(txData);
        }

        /// <summary>
        /// GetByteValue sends the code, waits for the ack, then reads one status byte; only status
        /// 0 maps to true, and any other byte gives false.
        /// </summary>
        public async Task<bool> AutoConfVoltage()
        {
            if (await serial.GetByteValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_auto_conf_voltage) == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Expects five floats, twenty bytes; if fewer arrive within 1 s the result is a new
        /// float[5] of zeros, never null.
        /// </summary>
        public async Task<float[]> GetAutoConfVoltage()
        {
            var cmdResponse = await serial.GetFloatValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_get_conf_voltage, 5);
            if (cmdResponse.bResult)
            {
                return new float[] { cmdResponse.readData[0], cmdResponse.readData[1], cmdResponse.readData[2], cmdResponse.readData[3], cmdResponse.readData[4] };
            }
            else
            {
                return new float[5];
            }
        }

        /// <summary>
        /// wait_us is cast to int before encoding, but the four bytes keep the same bit pattern, so
        /// 1000 is sent as E8 03 00 00 and values above int.MaxValue keep their unsigned bits. One
        /// float is read back inside the returned CmdResponse.
        /// </summary>
        public async Task<CmdResponse<float>> TestVccTarVoltage(uint wait_us)
        {
            return await serial.SetIntValueGetFloatValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_test_vcctar_voltage, (int)wait_us, 1);
        }

        /// <summary>
        /// Accepts start addresses 0–255 and at most 256 bytes; larger arguments return false
        /// before anything is sent. Up to 128 bytes go in one core call and larger blocks are split
        /// in two.
        /// </summary>
        public async Task<bool> WriteOnBoardEEPROM(uint addr, byte[] writeData)
        {
            if (addr > 255 || writeData.Length > 256)
            {
                return false;
            }

            if (writeData.Length <= 128)
            {
                return await WriteOnBoardEEPROMCore(addr, writeData);
            }

            List<byte> wr_data_list = new List<byte>(writeData);

            // For addr 0 and 200 bytes this call writes bytes 0–127 at address 0, and the next
            // writes the remaining 72 at address 128.
            bool retval1 = await WriteOnBoardEEPROMCore(addr, wr_data_list.GetRange(0, 128).ToArray());

            // Runs even if the first chunk failed. When addr + 128 exceeds 255 (for example addr
            // 200) the core returns false without sending, so the result is false although the
            // first 128 bytes were already written.
            bool retval2 = await WriteOnBoardEEPROMCore(addr + 128, wr_data_list.GetRange(128, wr_data_list.Count - 128).ToArray());

            return retval1 && retval2;
        }

        /// <summary>
        /// Out-of-range arguments return the default CmdResponse, with bResult false and an empty
        /// list.
        /// </summary>
        public async Task<CmdResponse<byte>> ReadOnBoardEEPROM(uint addr, uint readByteLength)
        {
            CmdResponse<byte> rd_data = new CmdResponse<byte>();
            if (addr > 255 || readByteLength > 256)
            {
                return rd_data;
            }

            if (readByteLength <= 128)
            {
                return await ReadOnBoardEEPROMCore(addr, readByteLength);
            }

            // Split reads mirror the write path: 128 bytes at addr, then the rest at addr + 128,
            // which the core rejects when it exceeds 255.
            CmdResponse<byte> rd_data1 = await ReadOnBoardEEPROMCore(addr, 128);

            CmdResponse<byte> rd_data2 = await ReadOnBoardEEPROMCore(addr + 128, readByteLength - 128);
            // Concat changes rd_data1 in place: when both reads succeeded it ends up with 128 + 72
            // = 200 bytes for a 200-byte read; if either failed it becomes failed and empty.
            rd_data1.Concat(rd_data2);
            return rd_data1;
        }
        #endregion
        #region Set Commands
        /// <summary>
        /// Sends the preset code and reads one status byte; vccSel changes only when that byte is
        /// 0, so a non-zero status leaves the previous selection in place.
        /// </summary>
        public async Task<bool> SetVccV18()
        {
            if (await serial.GetByteValue(bin_codes.F_WRITER_BIN_CODE.C_VccPWM_set_pwm_18v) == 0)
            {
                vccSel = VccSel.V18;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same exchange as SetVccV18 with the V25 code; vccSel is updated only on status 0.
        /// </summary>
        public async Task<bool> SetVccV25()
        {
            if (await serial.GetByteValue(bin_codes.F_WRITER_BIN_CODE.C_VccPWM_set_pwm_25v) == 0)
            {
                vccSel = VccSel.V25;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same exchange with the V33 code; vccSel is updated only on status 0.
        /// </summary>
        public async Task<bool> SetVccV33()
        {
            if (await serial.GetByteValue(bin_codes.F_WRITER_BIN_CODE.C_VccPWM_set_pwm_33v) == 0)
            {
                vccSel = VccSel.V33;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Sends the preset code and reads a status byte; vppSel becomes v60 only when the byte is
        /// 0.
        /// </summary>
        public async Task<bool> SetVppV60()
        {
            if (await serial.GetByteValue(bin_codes.F_WRITER_BIN_CODE.C_VppPWM_set_pwm_60v) == 0)
            {
                vppSel = VppSel.v60;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same exchange with the 75 code; vppSel becomes v75 only on status 0.
        /// </summary>
        public async Task<bool> SetVppV75()
        {
            if (await serial.GetByteValue(bin_codes.F_WRITER_BIN_CODE.C_VppPWM_set_pwm_75v) == 0)
            {
                vppSel = VppSel.v75;
                return true;
            }
            return false;
        }
        #endregion
        #region DIO-Group
        /// <summary>
        /// One 4-byte int is read; 0 is returned on failure, the same as a real reading of 0.
        /// </summary>
        public async Task<int> GetDIO1Direction()
        {
            int retval = 0;
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO1_get_pin_dir, 1);
            if (cmdResponse.bResult)
            {
                retval = cmdResponse.readData[0];
            }
            return retval;
        }

        /// <summary>
        /// Same as GetDIO1Direction with the DIO2 code.
        /// </summary>
        public async Task<int> GetDIO2Direction()
        {
            int retval = 0;
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO2_get_pin_dir, 1);
            if (cmdResponse.bResult)
            {
                retval = cmdResponse.readData[0];
            }
            return retval;
        }


        /// <summary>
        /// Same as GetDIO1Direction with the DIO3 code.
        /// </summary>
        public async Task<int> GetDIO3Direction()
        {
            int retval = 0;
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO3_get_pin_dir, 1);
            if (cmdResponse.bResult)
            {
                retval = cmdResponse.readData[0];
            }
            return retval;
        }

        /// <summary>
        /// Any non-zero value is sent as 1, so the board only receives 0 or 1: SetDIO1Direction(5)
        /// sends 01 00 00 00, and negative values also become 1.
        /// </summary>
        public async Task SetDIO1Direction(int value)
        {
            int bitValue = 0;
            if (value != 0)
            {
                bitValue = 1;
            }
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO1_set_pin_dir, bitValue);
        }

        /// <summary>
        /// Same 0/1 reduction as SetDIO1Direction, sent with the DIO2 code.
        /// </summary>
        public async Task SetDIO2Direction(int value)
        {
            int bitValue = 0;
            if (value != 0)
            {
                bitValue = 1;
            }
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO2_set_pin_dir, bitValue);
        }

        /// <summary>
        /// Same 0/1 reduction, sent with the DIO3 code.
        /// </summary>
        public async Task SetDIO3Direction(int value)
        {
            int bitValue = 0;
            if (value != 0)
            {
                bitValue = 1;
            }
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO3_set_pin_dir, bitValue);
        }

        /// <summary>
        /// Output data is reduced to 0 or 1 before sending, so SetDIO1OutputData(-3) sends 1.
        /// </summary>
        public async Task SetDIO1OutputData(int value)
        {
            int bitValue = 0;
            if (value != 0)
            {
                bitValue = 1;
            }
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO1_set_outdata, bitValue);
        }

        /// <summary>
        /// Same 0/1 reduction as SetDIO1OutputData, DIO2 code.
        /// </summary>
        public async Task SetDIO2OutputData(int value)
        {
            int bitValue = 0;
            if (value != 0)
            {
                bitValue = 1;
            }
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO2_set_outdata, bitValue);
        }

        /// <summary>
        /// Same 0/1 reduction, DIO3 code.
        /// </summary>
        public async Task SetDIO3OutputData(int value)
        {
            int bitValue = 0;
            if (value != 0)
            {
                bitValue = 1;
            }
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO3_set_outdata, bitValue);
        }


        /// <summary>
        /// Reads back the output level as one int; 0 on failure.
        /// </summary>
        public async Task<int> GetDIO1OutputData()
        {
            int retval = 0;
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO1_get_outdata, 1);
            if (cmdResponse.bResult)
            {
                retval = cmdResponse.readData[0];
            }
            return retval;
        }

        /// <summary>
        /// DIO2 variant of GetDIO1OutputData; 0 on failure.
        /// </summary>
        public async Task<int> GetDIO2OutputData()
        {
            int retval = 0;
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO2_get_outdata, 1);
            if (cmdResponse.bResult)
            {
                retval = cmdResponse.readData[0];
            }
            return retval;
        }

        /// <summary>
        /// DIO3 variant; 0 on failure.
        /// </summary>
        public async Task<int> GetDIO3OutputData()
        {
            int retval = 0;
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO3_get_outdata, 1);
            if (cmdResponse.bResult)
            {
                retval = cmdResponse.readData[0];
            }
            return retval;
        }

        /// <summary>
        /// Reads the input level as one int; a failed read gives 0, which cannot be told apart from
        /// a low input.
        /// </summary>
        public async Task<int> GetDIO1InputData()
        {
            int retval = 0;
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO1_get_indata, 1);
            if (cmdResponse.bResult)
            {
                retval = cmdResponse.readData[0];
            }
            return retval;
        }

        /// <summary>
        /// DIO2 variant of GetDIO1InputData; 0 on failure.
        /// </summary>
        public async Task<int> GetDIO2InputData()
        {
            int retval = 0;
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO2_get_indata, 1);
            if (cmdResponse.bResult)
            {
                retval = cmdResponse.readData[0];
            }
            return retval;
        }

        /// <summary>
        /// DIO3 variant; 0 on failure.
        /// </summary>
        public async Task<int> GetDIO3InputData()
        {
            int retval = 0;
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO3_get_indata, 1);
            if (cmdResponse.bResult)
            {
                retval = cmdResponse.readData[0];
            }
            return retval;
        }
        #endregion

        #region DIO-Group
        /// <summary>
        /// The interface enum goes as a 4-byte int: PF_IC 0, I2C_VPP 1, SPI_VPP 2.
        /// </summary>
        public async Task InitializeDioGroup(bin_codes.F_WRITER_WORKPIECE_IF serialInterface)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_DIO_group_init, (int)serialInterface);
        }
        /// <summary>
        /// Six ints, 24 argument bytes after the code, in parameter order; GetEntryTiming and
        /// EntryTiming.Values use the same order, so EntryTiming's fields line up with these
        /// parameters one to one.
        /// </summary>
        public async Task SetEntryTiming(
            int VccGND_us, int VccOn_Entry_us, int Entry_Pulse_Unit_Width_us,
            int After_Entry_Wait_us, int Before_I2c_Wait_us, int After_Entry_D)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_SetEntryTiming, new List<int>(6) {
                VccGND_us,
                VccOn_Entry_us,
                Entry_Pulse_Unit_Width_us ,
                After_Entry_Wait_us ,
                Before_I2c_Wait_us,
                After_Entry_D });
        }

        /// <summary>
        /// Four ints, 16 argument bytes, sent in parameter order and returned in that order by
        /// GetNvmPgmTiming.
        /// </summary>
        public async Task SetNvmPgmTiming(
            int scl_h_short,
            int scl_l_short,
            int scl_h_long,
            int scl_l_long)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_SetNvmPgmTiming, new List<int>(4) {
                scl_h_short,
                scl_l_short,
                scl_h_long,
                scl_l_long });
        }

        /// <summary>
        /// Three ints, 12 argument bytes, in parameter order; GetNvmProgramFormat reads them back
        /// the same way.
        /// </summary>
        public async Task SetNvmProgramFormat(
            int nvm_cmd_bln,
            int nvm_data_bln,
            int nvm_pgm_bln)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_SetNvmPgmFmt, new List<int>(3) {
                nvm_cmd_bln,
                nvm_data_bln,
                nvm_pgm_bln});
        }

        /// <summary>
        /// Two ints, pulse count first, then the pattern, matching GetEntryPulse's tuple order.
        /// </summary>
        public async Task SetEntryPulse(int num_entry_pls, int entry_pls_pattern)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_SetEntryPls, new List<int>(2) {
                num_entry_pls,
                entry_pls_pattern });
        }

        /// <summary>
        /// Reads 24 bytes as six ints; anything short within 1 s returns six zeros.
        /// </summary>
        public async Task<(int, int, int, int, int, int)> GetEntryTiming()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_GetEntryTiming, 6);
            if (cmdResponse.bResult)
                return (cmdResponse.readData[0], cmdResponse.readData[1], cmdResponse.readData[2], cmdResponse.readData[3], cmdResponse.readData[4], cmdResponse.readData[5]);
            else
                return (0, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// Four ints, 16 reply bytes; zeros on failure.
        /// </summary>
        public async Task<(int, int, int, int)> GetNvmPgmTiming()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_GetNvmPgmTiming, 4);
            if (cmdResponse.bResult)
                return (cmdResponse.readData[0], cmdResponse.readData[1], cmdResponse.readData[2], cmdResponse.readData[3]);
            else
                return (0, 0, 0, 0);
        }

        /// <summary>
        /// Three ints, 12 reply bytes; zeros on failure.
        /// </summary>
        public async Task<(int, int, int)> GetNvmProgramFormat()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_GetNvmPgmFmt, 3);
            if (cmdResponse.bResult)
                return (cmdResponse.readData[0], cmdResponse.readData[1], cmdResponse.readData[2]);
            else
                return (0, 0, 0);
        }

        /// <summary>
        /// Two ints, eight reply bytes; zeros on failure.
        /// </summary>
        public async Task<(int, int)> GetEntryPulse()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_GetEntryPls, 2);
            if (cmdResponse.bResult)
                return (cmdResponse.readData[0], cmdResponse.readData[1]);
            else
                return (0, 0);
        }

        /// <summary>
        /// cpol, cpha and xcs_pol are sent as full 4-byte ints in that order, with no range check
        /// here.
        /// </summary>
        public async Task SetSpiFormat(int cpol, int cpha, int xcs_pol)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_SetSpiFormat, new List<int>(3) {
                cpol,
                cpha,
                xcs_pol });
        }

        /// <summary>
        /// Eight ints, 32 argument bytes, for a 33-byte payload; the values are sent in parameter
        /// order without checks.
        /// </summary>
        public async Task SetSpiTiming(
            int spi_h_short,
            int spi_l_short,
            int spi_h_long,
            int spi_l_long,
            int spi_xcs_setup,
            int spi_xcs_hold,
            int spi_vpp_setup,
            int spi_vpp_hold)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_SetSpiTiming, new List<int>(8) {
                spi_h_short,
                spi_l_short,
                spi_h_long,
                spi_l_long,
                spi_xcs_setup,
                spi_xcs_hold,
                spi_vpp_setup,
                spi_vpp_hold });
        }

        /// <summary>
        /// Three ints, 12 reply bytes, in the order SetSpiFormat sends them; zeros on failure.
        /// </summary>
        public async Task<(int, int, int)> GetSpiFormat()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_FWriter_GetSpiFormat, 3);
            if (cmdResponse.bResult)
                return (cmdResponse.readData[0], cmdResponse.readData[1], cmdResponse.readData[2]);
            else
                return (0, 0, 0);
        }

        /// <summary>
        /// Reads six ints, 24 reply bytes, and returns them in the order received; zeros on
        /// failure.
        /// </summary>
        public async Task<(int, int, int, int, int, int)> GetSpiTiming()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_FWriter_GetSpiTiming, 6);
            if (cmdResponse.bResult)
                return (cmdResponse.readData[0], cmdResponse.readData[1], cmdResponse.readData[2], cmdResponse.readData[3], cmdResponse.readData[4], cmdResponse.readData[5]);
            else
                return (0, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// The address is sent as a full 4-byte int; any range limit is left to the board.
        /// </summary>
        public async Task SetI2CAddress(int address)
        {
            await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_SetI2cAddr, address);
        }

        /// <summary>
        /// One int reply; 0 on failure.
        /// </summary>
        public async Task<int> GetI2CAddress()
        {
            var cmdResponse = await serial.GetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_GetI2cAddr, 1);
            if (cmdResponse.bResult)
                return cmdResponse.readData[0];
            else
                return 0;
        }

        /// <summary>
        /// Bare code; only the ack is awaited and no result is read.
        /// </summary>
        public async Task TxEntryPulse()
        {
            List<byte> txData = new List<byte> { (byte)bin_codes.F_WRITER_BIN_CODE.C_Fwriter_tx_entry };
            await serial.TxBinary(txData);
        }

        /// <summary>
        /// Payload is the code, the data length as 4 little-endian bytes, then the data: three
        /// bytes give 72 03 00 00 00 d0 d1 d2. Exceptions from TxBinary sit outside the try and
        /// reach the caller unchanged.
        /// </summary>
        public async Task<bool> WriteI2C(byte[] writeData)
        {
            List<byte> txData = new List<byte> { (byte)bin_codes.F_WRITER_BIN_CODE.C_Fwriter_i2c_wr };
            txData.AddRange(TxData.ConvertIntTo4BytesLittleEndian(writeData.Length));
            txData.AddRange(writeData);

            await serial.TxBinary(txData);
            try
            {
                // After the ack the board sends one status byte; 0 means the write succeeded, any
                // other value returns false.
                if (await serial.GetByteValue<int>() == 0)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                // Any failure while reading the status byte, including the IOException
                // GetByteValue already throws, is replaced by this IOException with no inner
                // exception attached.
                throw new IOException("I2C Write Error");
            }
        }

        /// <summary>
        /// Both lengths come before the bytes to write: write [A0] and read 2 gives 73 01 00 00 00
        /// 02 00 00 00 A0. Success needs the ack, a zero status byte, then exactly readByteCount
        /// data bytes.
        /// </summary>
        public async Task<CmdResponse<byte>> ReadI2C(byte[] writeData, int readByteCount)
        {
            CmdResponse<byte> serial_rd_result = new CmdResponse<byte>();

            List<byte> txData = new List<byte> { (byte)bin_codes.F_WRITER_BIN_CODE.C_Fwriter_i2c_rd };
            txData.AddRange(TxData.ConvertIntTo4BytesLittleEndian(writeData.Length));
            txData.AddRange(TxData.ConvertIntTo4BytesLittleEndian(readByteCount));
            txData.AddRange(writeData);

            if (!await serial.TxBinary(txData))
            {
                return serial_rd_result;
            }

            // A non-zero status returns the empty, failed result without trying to read data.
            if (await serial.GetByteValue<int>() != 0)
            {
                return serial_rd_result;
            }

            byte[] readI2cData = new byte[readByteCount];
            int readCount = 0;
            try
            {
                using CancellationTokenSource cts = new CancellationTokenSource();
                // The 1 s window starts after the status byte; cancellation is caught and treated
                // as zero bytes, while an end of stream throws EndOfStreamException, which is not
                // caught here.
                cts.CancelAfter(1000);

                readCount = await serial.serialPort.BaseStream.ReadAtLeastAsync(readI2cData, readByteCount, throwOnEndOfStream: true, cts.Token);
            }
            catch (OperationCanceledException)
            {
                readCount = 0;
            }

            // Only a complete read is reported as success; a read that ended early leaves the
            // default failed, empty result.
            if (readCount == readByteCount)
            {
                List<byte> rd_data_list = new List<byte>();
                rd_data_list.AddRange(readI2cData);
                serial_rd_result = new CmdResponse<byte>(true, rd_data_list);
            }

            return serial_rd_result;
        }

        /// <summary>
        /// Same layout and status handling as WriteI2C with the SPI code: code, 4-byte length,
        /// data, then a status byte where 0 means success.
        /// </summary>
        public async Task<bool> WriteSPI(byte[] writeData)
        {
            List<byte> txData = new List<byte> { (byte)bin_codes.F_WRITER_BIN_CODE.C_FWriter_spi_wr };
            txData.AddRange(TxData.ConvertIntTo4BytesLittleEndian(writeData.Length));
            txData.AddRange(writeData);

            await serial.TxBinary(txData);
            try
            {
                // Status 0 means success; other values return false, and a failed status read
                // becomes IOException("SPI Write Error").
                if (await serial.GetByteValue<int>() == 0)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                throw new IOException("SPI Write Error");
            }
        }

        /// <summary>
        /// Same request layout as ReadI2C: code, write length, read length, write bytes, then ack,
        /// status byte and exactly readByteCount data bytes within 1 s.
        /// </summary>
        public async Task<CmdResponse<byte>> ReadSPI(byte[] writeData, int readByteCount)
        {
            CmdResponse<byte> serial_rd_result = new CmdResponse<byte>();

            List<byte> txData = new List<byte> { (byte)bin_codes.F_WRITER_BIN_CODE.C_FWriter_spi_rd };
            txData.AddRange(TxData.ConvertIntTo4BytesLittleEndian(writeData.Length));
            txData.AddRange(TxData.ConvertIntTo4BytesLittleEndian(readByteCount));
            txData.AddRange(writeData);

            if (!await serial.TxBinary(txData))
            {
                return serial_rd_result;
            }

            // A non-zero status returns the failed result with no data read.
            if (await serial.GetByteValue<int>() != 0)
            {
                return serial_rd_result;
            }

            byte[] readSpiData = new byte[readByteCount];
            int readCount = 0;
            try
            {
                using var cts = new CancellationTokenSource();
                cts.CancelAfter(1000);

                readCount = await serial.serialPort.BaseStream.ReadAtLeastAsync(readSpiData, readByteCount, throwOnEndOfStream: true, cts.Token);
            }
            catch (OperationCanceledException)
            {
                readCount = 0;
            }

            // Success only when all readByteCount bytes arrived; partial data is discarded.
            if (readCount == readByteCount)
            {
                List<byte> rd_data_list = new List<byte>();
                rd_data_list.AddRange(readSpiData);
                serial_rd_result = new CmdResponse<byte>(true, rd_data_list);
            }

            return serial_rd_result;
        }
        #endregion
        #region Driver Private Methods
        /// <summary>
        /// The length field counts the address byte as well: three data bytes at 0x10 go as 76 04
        /// 00 00 00 10 d0 d1 d2. Because addr was checked to be at most 255, masking it to one byte
        /// loses nothing.
        /// </summary>
        private async Task<bool> WriteOnBoardEEPROMCore(uint addr, byte[] wr_data)
        {
            if (addr > 255 || wr_data.Length > 128)
            {
                return false;
            }

            List<byte> txData = new List<byte> { (byte)bin_codes.F_WRITER_BIN_CODE.C_Fwriter_EEPROM_wr };
            txData.AddRange(TxData.ConvertIntTo4BytesLittleEndian(wr_data.Length + 1));
            txData.Add((byte)(addr & 0xFF));
            txData.AddRange(wr_data);

            // TxBinary returns only after a zero ack; the board then sends one status byte, and
            // only 0 is success.
            if (await serial.TxBinary(txData))
            {
                if (await serial.GetByteValue<int>() == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Address and length go as two 4-byte ints (a 9-byte payload), unlike the write path's
        /// single address byte. The reply is an ack, a status byte, then rd_bln data bytes.
        /// </summary>
        private async Task<CmdResponse<byte>> ReadOnBoardEEPROMCore(uint addr, uint rd_bln)
        {
            CmdResponse<byte> serial_rd_result = new CmdResponse<byte>();
            if (await serial.SetIntegerValue(bin_codes.F_WRITER_BIN_CODE.C_Fwriter_EEPROM_rd, new List<int>(2) { (int)addr, (int)rd_bln }))
            {
                // A non-zero status returns the default failed result without reading any data.
                if (await serial.GetByteValue<int>() == 0)
                {
                    byte[] read_data_ = new byte[rd_bln];
                    int readCount;
                    using CancellationTokenSource cts = new CancellationTokenSource();
                    // The 1 s limit covers only the data bytes, after the ack and status byte have
                    // already arrived.
                    cts.CancelAfter(1000);
                    
                    try
                    {
                        readCount = await serial.serialPort.BaseStream.ReadAtLeastAsync(read_data_, (int)rd_bln, throwOnEndOfStream: true, cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        readCount = 0;
                    }

                    // A read that was cancelled leaves readCount at 0, so only a full rd_bln bytes
                    // becomes a successful response.
                    if (readCount == (int)rd_bln)
                    {
                        List<byte> rd_data_list = new List<byte>();
                        rd_data_list.AddRange(read_data_);
                        serial_rd_result = new CmdResponse<byte>(true, rd_data_list);
                    }
                }
            }
            return serial_rd_result;
        }
        #endregion
        #region Serial Port Communication
        /// <summary>
        /// Owns the SerialPort and implements the frame format, the acknowledgement handshake and
        /// the CRC; SerialCom builds the typed request and reply helpers on top of it.
        /// </summary>
        public class Serial
        {
            /// <summary>
            /// Replaced by a new instance in OpenSerialPort and SwitchCdcToDfuMode, so a reference
            /// taken earlier still points at the old port.
            /// </summary>
            public SerialPort serialPort = new SerialPort();
            public Serial() { }
            #region open or close
            public bool OpenSerialPort(string comPortName)
            {
                try
                {
                    // 115200 baud, no parity, 8 data bits, one stop bit; the board has to use the
                    // same line settings.
                    serialPort = new SerialPort(comPortName, 115200, Parity.None, 8, StopBits.One);
                    {
                        // ReadLine in the revision getters splits on this "\n".
                        serialPort.NewLine = "\n";
                        serialPort.Handshake = Handshake.None;
                        serialPort.WriteTimeout = 3000;
                        // ReadTimeout bounds the ReadLine calls in the revision getters; the frame
                        // and data reads elsewhere use their own cancellation windows.
                        serialPort.ReadTimeout = 3000;
                        serialPort.DtrEnable = true;
                    }

                    // Any exception from building or opening the port is reported only as false,
                    // with no detail kept.
                    serialPort.Open();
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Closes whichever instance serialPort currently refers to.
            /// </summary>
            public void CloseSerialPort()
            {
                serialPort.Close();
            }

            /// <summary>
            /// Opens the port at 1200 baud, holds DTR high for 50 ms, drops it, then closes and
            /// disposes the port. Afterwards serialPort refers to a disposed instance, so
            /// OpenSerialPort has to be called before any further command; any exception returns
            /// false.
            /// </summary>
            public bool SwitchCdcToDfuMode(string comPortName)
            {
                try
                {
                    serialPort = new SerialPort(comPortName, 1200, Parity.None, 8, StopBits.One);
                    {
                        serialPort.NewLine = "\n";
                        serialPort.Handshake = Handshake.None;
                        serialPort.WriteTimeout = 3000;
                        serialPort.ReadTimeout = 3000;
                        serialPort.DtrEnable = true;
                    }

                    serialPort.Open();

                    serialPort.DtrEnable = true;
                    // Thread.Sleep blocks the calling thread for the 50 ms that DTR stays high.
                    Thread.Sleep(50);
                    serialPort.DtrEnable = false;
                    serialPort.Close();
                    serialPort.Dispose();
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Drops bytes already received and bytes still queued to send; a leftover reply would
            /// otherwise be read as the next command's ack or data.
            /// </summary>
            public void DiscardBuffer()
            {
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
            }

            #endregion

            #region Serial port reader, writer

            /// <summary>
            /// Races the read against a delay. A timeout cancels the read before it throws, so no
            /// read stays pending on the stream to take the next byte that arrives.
            /// </summary>
            public async Task<int> ReadAsyncWithTimeout(byte[] buffer, int offset, int count, TimeSpan timeout, CancellationToken externalToken = default)
            {
                using CancellationTokenSource readCts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
                Task<int> readTask = this.serialPort.BaseStream.ReadAsync(buffer, offset, count, readCts.Token);
                // The delay is tied only to the external token, not to readCts, so cancelling the
                // read does not stop the delay.
                Task timeoutTask = Task.Delay(timeout, externalToken);

                Task completed = await Task.WhenAny(readTask, timeoutTask).ConfigureAwait(false);

                if (completed == timeoutTask)
                {
                    readCts.Cancel();
                    throw new TimeoutException($"Serial read timed out after {timeout.TotalMilliseconds} ms.");
                }

                // When the read finishes first, its byte count or its exception is passed on to
                // the caller.
                return await readTask.ConfigureAwait(false);
            }
            /// <summary>
            /// Frame: 0x7E, the payload length as 4 little-endian bytes, the payload, then the
            /// CRC-16 of the payload alone, low byte first. A one-byte payload 01 becomes 7E 01 00
            /// 00 00 01 D1 F1.
            /// </summary>
            public async Task<bool> TxBinary(List<byte> tx_bytes, TimeSpan ackTimeout)
            {
                List<byte> txFrame = new List<byte> { 0x7E };
                txFrame.AddRange(TxData.ConvertIntTo4BytesLittleEndian(tx_bytes.Count));
                txFrame.AddRange(tx_bytes);
                ushort crc = this.GenCrc16(tx_bytes, tx_bytes.Count);
                txFrame.AddRange(TxData.ConvertUShortTo2BytesLittleEndian(crc));
                try
                {
                    // Bytes still pending in the output buffer make the call fail at once instead
                    // of queuing another frame behind them. With the port closed, reading
                    // BytesToWrite throws, and that also ends up in the wrapped IOException below.
                    if (this.serialPort.BytesToWrite != 0)
                    {
                        throw new IOException("SerialPort.Write busy.");
                    }
                    // Up to five attempts: the whole frame is resent after 10 ms whenever the ack
                    // byte is not 0. A timeout is not retried, because the TimeoutException from
                    // ReadAsyncWithTimeout leaves the loop.
                    for (int i = 0; i < 5; i++)
                    {
                        await this.serialPort.BaseStream.WriteAsync(txFrame.ToArray(), 0, txFrame.Count);

                        byte[] read_byte = new byte[1];

                        int readCount = await ReadAsyncWithTimeout(read_byte, 0, read_byte.Length, ackTimeout);

                        if (readCount == 1 && read_byte[0] == 0)
                        {
                            return true;
                        }

                        await Task.Delay(10);
                    }

                    // After five non-zero acks this IOException is thrown, then caught by the
                    // general handler and wrapped, so callers see a "Data transmission error: "
                    // message that contains it.
                    throw new IOException("Arduino cannot receive the data/command for 5th times.");
                }
                catch (TimeoutException)
                {
                    // Rethrowing keeps the TimeoutException type, so callers can tell a board that
                    // did not answer from other failures.
                    throw;
                }
                catch (Exception ex)
                {
                    throw new IOException("Data transmission error: " + ex.ToString());
                }
            }
            /// <summary>
            /// Same framing and the same five attempts, but each ack read is cancelled after 100
            /// ms. Every exception, including that cancellation, is wrapped in IOException, so this
            /// overload returns true or throws and never returns false.
            /// </summary>
            public async Task<bool> TxBinary(List<byte> tx_bytes)
            {
                List<byte> txFrame = new List<byte> { 0x7E };
                txFrame.AddRange(TxData.ConvertIntTo4BytesLittleEndian(tx_bytes.Count));
                txFrame.AddRange(tx_bytes);
                ushort crc = this.GenCrc16(tx_bytes, tx_bytes.Count);
                txFrame.AddRange(TxData.ConvertUShortTo2BytesLittleEndian(crc));

                try
                {
                    if (this.serialPort.BytesToWrite != 0)
                    {
                        throw new IOException("SerialPort.Write busy.");
                    }

                    for (int i = 0; i < 5; i++)
                    {
                        await this.serialPort.BaseStream.WriteAsync(txFrame.ToArray(), 0, txFrame.Count);

                        using var cts = new CancellationTokenSource();
                        // A fresh 100 ms token for each attempt; if it fires, the cancellation
                        // exception goes straight to the catch, so only a received non-zero ack
                        // leads to another attempt.
                        cts.CancelAfter(100);

                        byte[] read_byte = new byte[1];

                        int readCount = await this.serialPort.BaseStream.ReadAsync(read_byte.AsMemory(), cts.Token);
                        if (readCount == 1 && read_byte[0] == 0)
                        {
                            return true;
                        }

                        await Task.Delay(10);
                    }
                    throw new IOException("Arduino cannot receive the data/command for 5th times.");
                }
                catch (Exception ex)
                {
                    throw new IOException("Data transmission error: " + ex.ToString());
                }
            }

            /// <summary>
            /// Fills the whole buffer or reports failure: on the milsecTimeout cancellation it
            /// returns (false, 0), since read_data_cnt is set only when the read completes. An end
            /// of stream throws EndOfStreamException out of the method.
            /// </summary>
            public async Task<(bool result, int readCount)> RxBinary(byte[] read_byte, int milsecTimeout = 1000)
            {
                int read_data_cnt = 0;
                try
                {
                    using CancellationTokenSource cts = new CancellationTokenSource();
                    cts.CancelAfter(milsecTimeout);

                    read_data_cnt = await this.serialPort.BaseStream.ReadAtLeastAsync(read_byte, read_byte.Length, throwOnEndOfStream: true, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return (false, read_data_cnt);
                }
                return (true, read_data_cnt);
            }
            #endregion

            /// <summary>
            /// Byte-wise CRC-16 with polynomial 0x1021, start value 0xFFFF, no reflection and no
            /// final XOR, the CRC-16/CCITT-FALSE parameters. Only the first nByte entries of c are
            /// used; both TxBinary overloads pass the full payload count.
            /// </summary>
            private ushort GenCrc16(List<byte> c, int nByte)
            {
                ushort polynomial = 0x1021;
                int initialValue = 0xFFFF;
                ushort index = 0;
                ushort crc = (ushort)initialValue;
                for (ushort n = 0; n < nByte; n++)
                {
                    ushort data = (ushort)(c[index] & 0xFF);
                    // temp starts as the index byte (high CRC byte XOR data) moved into the top
                    // eight bits; the inner loop reduces it one bit at a time, giving the value a
                    // 256-entry table would hold for that index.
                    ushort temp = (ushort)((ushort)((crc >> 8) ^ data) << 8);
                    for (ushort bit = 0; bit < 8; bit++)
                    {
                        if ((temp & 0x8000) != 0)
                        {
                            temp = (ushort)((temp << 1) ^ polynomial);
                        }
                        else
                        {
                            temp = (ushort)(temp << 1);
                        }
                    }
                    // The shift is done in int and the cast drops the old high byte. For the
                    // single byte 0x01: index 0xFE, temp ends as 0x0ED1, and crc = 0xFF00 ^ 0x0ED1
                    // = 0xF1D1.
                    crc = (ushort)((crc << 8) ^ temp);
                    index++;
                }
                return crc;
            }
        }

        /// <summary>
        /// Typed helpers: each builds a payload of one code byte followed by its arguments, sends
        /// it with the 100 ms-ack TxBinary, then reads a fixed-size reply when one is expected.
        /// </summary>
        public class SerialCom : Serial
        {
            public SerialCom() : base() { }
            #region Byte-Format Communication

            /// <summary>
            /// Payload is the code and one value byte, two bytes in all.
            /// </summary>
            internal async Task<bool> SetByteValue(bin_codes.F_WRITER_BIN_CODE bin_code, byte value)
            {
                // Instructions.
                List<byte> txData = new List<byte> { (byte)bin_code };
                txData.Add(value);

                return await this.TxBinary(txData);
            }

            /// <summary>
            /// The code followed by the bytes in list order; an empty list sends only the code.
            /// </summary>
            internal async Task<bool> SetByteValue(bin_codes.F_WRITER_BIN_CODE bin_code, List<byte> value)
            {
                // Instructions.
                List<byte> txData = new List<byte> { (byte)bin_code };

                foreach (var item in value)
                {
                    txData.Add(item);
                }

                return await this.TxBinary(txData);
            }

            /// <summary>
            /// Reads exactly one byte, with no cancellation or timeout of its own. Only byte and
            /// int are supported for T; any other type, a zero-length read or any exception ends in
            /// IOException("Read byte error.").
            /// </summary>
            internal async Task<T> GetByteValue<T>()
            {
                // read serial port data
                try
                {
                    byte[] readData = new byte[1];

                    int readCount = await this.serialPort.BaseStream.ReadAsync(readData, offset: 0, count: 1);
                    if (readCount == 1)
                    {
                        if (typeof(T) == typeof(byte))
                        {
                            return (T)(object)readData[0];
                        }
                        else if (typeof(T) == typeof(int))
                        {
                            return (T)(object)(int)readData[0];
                        }
                        else
                        {
                            throw new IOException("Read byte error.");
                        }
                    }
                    else
                    {
                        throw new IOException("Read byte error.");
                    }
                }
                catch
                {
                    throw new IOException("Read byte error.");
                }
            }

            /// <summary>
            /// Sends the bare code, waits for its ack, then reads the next byte as a status or
            /// value widened to int (0–255).
            /// </summary>
            internal async Task<int> GetByteValue(bin_codes.F_WRITER_BIN_CODE command_code)
            {
                // Instructions.
                List<byte> tx_inst = new List<byte> { (byte)command_code };

                // Serial port data transmission, retransmission if it fails.
                await this.TxBinary(tx_inst);

                // read serial port data
                try
                {
                    return await this.GetByteValue<int>();
                }
                catch
                {
                    throw new IOException("Read byte error.");
                }
            }


            #endregion

            #region Int-Format Communication

            /// <summary>
            /// value 300 gives the payload code, 2C 01 00 00.
            /// </summary>
            internal async Task<bool> SetIntegerValue(bin_codes.F_WRITER_BIN_CODE bin_code, int value)
            {
                List<byte> txData = new List<byte> { (byte)bin_code };
                txData.AddRange(TxData.ConvertIntTo4BytesLittleEndian(value));

                return await this.TxBinary(txData);
            }

            /// <summary>
            /// Each int adds 4 bytes in list order, so n values make a 1 + 4n byte payload; the
            /// capacities callers pass to their lists do not change what is sent.
            /// </summary>
            internal async Task<bool> SetIntegerValue(bin_codes.F_WRITER_BIN_CODE bin_code, List<int> value)
            {
                List<byte> txData = new List<byte> { (byte)bin_code };
                foreach (var item in value)
                {
                    txData.AddRange(TxData.ConvertIntTo4BytesLittleEndian(item));
                }

                return await this.TxBinary(txData);
            }

            /// <summary>
            /// The reply is rd_cnt floats of 4 bytes each, read within 1 s of the ack. Decoding
            /// uses BitConverter.ToSingle in host byte order: bytes 00 00 48 42 read as 50.0 on a
            /// little-endian host.
            /// </summary>
            internal async Task<CmdResponse<float>> GetFloatValue(bin_codes.F_WRITER_BIN_CODE command_code, int rd_cnt)
            {
                CmdResponse<float> serial_rd_result = new CmdResponse<float>();

                List<byte> txData = new List<byte> { (byte)command_code };

                await this.TxBinary(txData);

                // rd_cnt 5 gives 20 bytes, as used by GetAutoConfVoltage.
                int rd_bln = rd_cnt * 4;
                byte[] read_byte = new byte[rd_bln];

                int readCount;
                try
                {
                    using var cts = new CancellationTokenSource();
                    cts.CancelAfter(1000);
                    readCount = await this.serialPort.BaseStream.ReadAtLeastAsync(read_byte, rd_bln, throwOnEndOfStream: true, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    readCount = 0;
                }

                // Anything short of rd_bln bytes leaves the default failed, empty result.
                if (readCount == rd_bln)
                {
                    List<float> rd_data_list = new List<float>();
                    for (int i = 0; i < rd_cnt; i++)
                    {
                        rd_data_list.Add(BitConverter.ToSingle(read_byte[(i * 4)..(i * 4 + 4)]));
                    }
                    serial_rd_result = new CmdResponse<float>(true, rd_data_list);
                }
                return serial_rd_result;
            }

            /// <summary>
            /// A 4-byte int argument followed by a float reply, the exchange TestVccTarVoltage
            /// uses; otherwise it reads and decodes exactly like GetFloatValue.
            /// </summary>
            internal async Task<CmdResponse<float>> SetIntValueGetFloatValue(bin_codes.F_WRITER_BIN_CODE command_code, int int_value, int rd_cnt)
            {
                CmdResponse<float> serial_rd_result = new CmdResponse<float>();

                List<byte> txData = new List<byte> { (byte)command_code };
                txData.AddRange(TxData.ConvertIntTo4BytesLittleEndian(int_value));

                if (!await this.TxBinary(txData))
                {
                    return serial_rd_result;
                }

                int rd_bln = rd_cnt * 4;
                byte[] read_byte = new byte[rd_bln];

                int readCount;
                try
                {
                    using var cts = new CancellationTokenSource();
                    cts.CancelAfter(1000);
                    readCount = await this.serialPort.BaseStream.ReadAtLeastAsync(read_byte, rd_bln, throwOnEndOfStream: true, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    readCount = 0;
                }

                if (readCount == rd_bln)
                {
                    List<float> rd_data_list = new List<float>();
                    for (int i = 0; i < rd_cnt; i++)
                    {
                        rd_data_list.Add(BitConverter.ToSingle(read_byte[(i * 4)..(i * 4 + 4)]));
                    }
                    serial_rd_result = new CmdResponse<float>(true, rd_data_list);
                }
                return serial_rd_result;
            }

            /// <summary>
            /// BitConverter.GetBytes uses host byte order with no reversal, unlike the int helpers
            /// that force little-endian; the two agree on little-endian hosts.
            /// </summary>
            internal async Task<bool> SetFloatValue(bin_codes.F_WRITER_BIN_CODE bin_code, float value)
            {
                List<byte> txData = new List<byte> { (byte)bin_code };

                txData.AddRange(BitConverter.GetBytes(value));

                return await this.TxBinary(txData);
            }

            /// <summary>
            /// Payload is the code, a 4-byte int and one byte, the same shape SetDioPinFunction
            /// builds by hand.
            /// </summary>
            internal async Task<bool> SetIntegerByteValue(bin_codes.F_WRITER_BIN_CODE bin_code, int int_value, byte byte_value)
            {
                List<byte> txData = new List<byte> { (byte)bin_code };
                txData.AddRange(TxData.ConvertIntTo4BytesLittleEndian(int_value));
                txData.Add(byte_value);

                return await this.TxBinary(txData);
            }

            /// <summary>
            /// rd_cnt 2 means eight bytes; 0A 00 00 00 14 00 00 00 decodes to [10, 20] on a
            /// little-endian host, since ToInt32 reads in host order.
            /// </summary>
            internal async Task<CmdResponse<int>> GetIntegerValue(bin_codes.F_WRITER_BIN_CODE command_code, int rd_cnt)
            {
                CmdResponse<int> serial_rd_result = new CmdResponse<int>();

                List<byte> txData = new List<byte> { (byte)command_code };

                await this.TxBinary(txData);

                int rd_bln = rd_cnt * 4;
                byte[] read_byte = new byte[rd_bln];

                int readCount;
                try
                {
                    using var cts = new CancellationTokenSource();
                    cts.CancelAfter(1000);
                    readCount = await this.serialPort.BaseStream.ReadAtLeastAsync(read_byte, rd_bln, throwOnEndOfStream: true, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    readCount = 0;
                }

                if (readCount == rd_bln)
                {
                    List<int> rd_data_list = new List<int>();
                    for (int i = 0; i < rd_cnt; i++)
                    {
                        // The range slice copies four bytes per value, so element i comes from
                        // bytes 4i to 4i + 3.
                        rd_data_list.Add(BitConverter.ToInt32(read_byte[(i * 4)..(i * 4 + 4)]));
                    }
                    serial_rd_result = new CmdResponse<int>(true, rd_data_list);
                }
                return serial_rd_result;
            }
            #endregion
        }

        #endregion

        #region Storage for Binary Codes

        /// <summary>
        /// Groups the enums used on the wire. Each F_WRITER_BIN_CODE value is the first payload
        /// byte of a frame; the other enums travel as their numeric values inside argument fields.
        /// </summary>
        public class bin_codes
        {
            /// <summary>
            /// byte-backed, so (byte)code is exact; the board reads these values, so a member's
            /// number cannot change without the board changing too.
            /// </summary>
            public enum F_WRITER_BIN_CODE : byte
            {
                C_FWRevision_get = 0x01,
                C_BusyWait_us = 0x02,
                C_SimpleFWRevision_get = 0x03,
                C_SoftwareReset = 0x05,
                C_VccSW_init_pins = 0x10,
                C_VccSW_get_pins = 0x11,
                C_VccSW_set_timing = 0x12,
                C_VccSW_get_timing = 0x13,
                C_VccSW_set_status = 0x14,
                C_VccSW_get_status = 0x15,
                C_VppSW_init_pins = 0x18,
                C_VppSW_get_pins = 0x19,
                C_VppSW_set_timing = 0x1A,
                C_VppSW_get_timing = 0x1B,
                C_VppSW_set_status = 0x1C,
                C_VppSW_get_status = 0x1D,
                C_VccPWM_get_pin = 0x20,
                C_VccPWM_set_period_us = 0x21,
                C_VccPWM_get_period_us = 0x22,
                C_VccPWM_set_pwm_percentage = 0x23,
                C_VccPWM_get_pwm_percentage = 0x24,
                C_VccPWM_set_pwm_18v = 0x25,
                C_VccPWM_set_pwm_25v = 0x26,
                C_VccPWM_set_pwm_33v = 0x27,
                C_VppPWM_get_pin = 0x28,
                C_VppPWM_set_period_us = 0x29,
                C_VppPWM_get_period_us = 0x2A,
                C_VppPWM_set_pwm_percentage = 0x2B,
                C_VppPWM_get_pwm_percentage = 0x2C,
                C_VppPWM_set_pwm_60v = 0x2D,
                C_VppPWM_set_pwm_75v = 0x2E,
                C_MyDIO_init_pins = 0x30,
                C_MyDIO_set_pinfunc = 0x31,
                C_MyDIO_get_pinfunc = 0x32,
                C_MyDIO_set_pin_outdata = 0x33,
                C_MyDIO_get_pin_data = 0x34,
                C_Fwriter_workpiece_power_off = 0x38,
                C_Fwriter_auto_conf_voltage = 0x39,
                C_Fwriter_get_conf_voltage = 0x3A,
                C_Fwriter_test_vcctar_voltage = 0x3B,
                C_VccADC_get_pin = 0x40,
                C_VccADC_set_coef = 0x41,
                C_VccADC_get_coef = 0x42,
                C_VccADC_get_code = 0x43,
                C_VccADC_get_voltage = 0x44,
                C_VccTarADC_get_pin = 0x45,
                C_VccTarADC_set_coef = 0x46,
                C_VccTarADC_get_coef = 0x47,
                C_VccTarADC_get_code = 0x48,
                C_VccTarADC_get_voltage = 0x49,
                C_VppADC_get_pin = 0x4A,
                C_VppADC_set_coef = 0x4B,
                C_VppADC_get_coef = 0x4C,
                C_VppADC_get_code = 0x4D,
                C_VppADC_get_voltage = 0x4E,
                C_DIO1_set_pin_dir = 0x50,
                C_DIO1_get_pin_dir = 0x51,
                C_DIO1_set_outdata = 0x52,
                C_DIO1_get_outdata = 0x53,
                C_DIO1_get_indata = 0x54,
                C_DIO2_set_pin_dir = 0x55,
                C_DIO2_get_pin_dir = 0x56,
                C_DIO2_set_outdata = 0x57,
                C_DIO2_get_outdata = 0x58,
                C_DIO2_get_indata = 0x59,
                C_DIO3_set_pin_dir = 0x5A,
                C_DIO3_get_pin_dir = 0x5B,
                C_DIO3_set_outdata = 0x5C,
                C_DIO3_get_outdata = 0x5D,
                C_DIO3_get_indata = 0x5E,
                C_DIO_group_init = 0x5F,
                C_Fwriter_SetEntryTiming = 0x60,
                C_Fwriter_SetNvmPgmTiming = 0x61,
                C_Fwriter_SetNvmPgmFmt = 0x62,
                C_Fwriter_SetEntryPls = 0x63,
                C_Fwriter_GetEntryTiming = 0x65,
                C_Fwriter_GetNvmPgmTiming = 0x66,
                C_Fwriter_GetNvmPgmFmt = 0x67,
                C_Fwriter_GetEntryPls = 0x68,
                C_Fwriter_tx_entry = 0x6A,
                C_Fwriter_i2c_NvmPgm_MuxedVpp = 0x6B,
                C_Fwriter_SetI2cAddr = 0x70,
                C_Fwriter_GetI2cAddr = 0x71,
                C_Fwriter_i2c_wr = 0x72,
                C_Fwriter_i2c_rd = 0x73,
                C_Fwriter_EEPROM_SetI2cAddr = 0x74,
                C_Fwriter_EEPROM_GetI2cAddr = 0x75,
                C_Fwriter_EEPROM_wr = 0x76,
                C_Fwriter_EEPROM_rd = 0x77,
                C_Fwriter_SetSpiFormat = 0x78,
                C_Fwriter_SetSpiTiming = 0x79,
                C_FWriter_GetSpiFormat = 0x7A,
                C_FWriter_GetSpiTiming = 0x7B,
                C_FWriter_spi_wr = 0x7C,
                C_FWriter_spi_rd = 0x7D,
                C_FWriter_spi_NvmPgm = 0x7E,
                // Batch codes sent through TxData.AddCmd by the chip models; the byte after ENT is sent as ENT + 1.
                PRFID = 0x80,
                PRFVER = 0x81,
                SETVCCV25 = 0x82,
                SETVCCV18 = 0x83,
                SETVCCV33 = 0x84,
                SETVO = 0x85,
                SETENT = 0x86,
                SETDLY = 0x87,
                SETWAIT = 0x88,
                SETVO25 = 0x89,
                SWITCH = 0x8A,
                DLY = 0x8B,
                PRFEND = 0x8C,
                ENT = 0x8D,
                OE_L = 0x90,
                Vcc_L = 0x91,
                TestVcc_ADCOFF = 0x92,
                TestVcc_GND = 0x93,
                SetSyncEntryTiming = 0x94,
                SetSimiEntryParameters = 0x95,
                SetI2cRate_G9P51 = 0x96,
                GetFwrStatus = 0x97,
                WaitTime_CHK_respond = 0x98,
                Vcc_OFF_def = 0x99,
                GetFWRversion = 0x9A,
                Vcc_OFF_nonRetain_G9P51 = 0x9B,
            }

            /// <summary>
            /// Sent as the single trailing byte in SetDioPinFunction.
            /// </summary>
            public enum F_WRITER_PinMode : byte
            {
                INPUT = 0x00,
                OUTPUT = 0x01,
                INPUT_PULLUP = 0x02,
                INPUT_PULLDOWN = 0x03,
                OUTPUT_OPENDRAIN = 0x04
            }
            /// <summary>
            /// Sent and read as 4-byte ints; HIZ is the zero value and the fallback GetVccSwStatus
            /// returns.
            /// </summary>
            public enum F_WRITER_VccSWStatus
            {
                HIZ = 0,
                GND = 1,
                ON = 2
            }
            /// <summary>
            /// Sent and read as 4-byte ints; GetVppSwStatus falls back to GND.
            /// </summary>
            public enum F_WRITER_VppSWStatus
            {
                HIZ = 0,
                GND = 1,
                DIO = 2,
                VPP = 3
            }
            /// <summary>
            /// Argument of InitializeDioGroup, sent as a 4-byte int.
            /// </summary>
            public enum F_WRITER_WORKPIECE_IF
            {
                PF_IC = 0,
                I2C_VPP = 1,
                SPI_VPP = 2,
            };
            /// <summary>
            /// Only the first member has an explicit value, so the rest count up from 0:
            /// PIN_PWM_Vpp is 9 and PIN_AD5_SCL is 19. IsSpecialPins compares against these
            /// numbers, so inserting a member shifts every later value.
            /// </summary>
            public enum F_WRITER_Pins
            {
                PIN_5V_3V3_FAIL = 0,
                PIN_5V_3V3_ON,
                PIN_DIO2_DATA,
                PIN_DIO1_DATA,
                PIN_DIO1_OE,
                PIN_DIO3_DATA,
                PIN_DIO3_OE,
                PIN_Vcc_GND,
                PIN_Vcc_ON_X,
                PIN_PWM_Vpp,
                PIN_PWM_Vcc,
                PIN_DIO0_SEL_GND,
                PIN_DIO0_SEL_Vpp,
                PIN_DIO0_SEL_DIO,
                PIN_FB_Vpp,
                PIN_FB_Vcc,
                PIN_FB_DUTVcc,
                PIN_DIO2_OE,
                PIN_AD4_SDA,
                PIN_AD5_SCL
            }

        }
        #endregion

        #region Entry Timing

        /// <summary>
        /// Holds the six values SetEntryTiming takes, with fields named and ordered like its
        /// parameters.
        /// </summary>
        public class EntryTiming
        {
            public int VccGND_us;
            public int VccOn_Entry_us;
            public int Entry_Pulse_Unit_Width_us;
            public int After_Entry_Wait_us;
            public int Before_I2c_Wait_us;
            public int After_Entry_D;

            public EntryTiming(
                int VccGND_us,
                int VccOn_Entry_us,
                int Entry_Pulse_Unit_Width_us,
                int After_Entry_Wait_us,
                int Before_I2c_Wait_us,
                int After_Entry_D)
            {
                this.VccGND_us = VccGND_us;
                this.VccOn_Entry_us = VccOn_Entry_us;
                this.Entry_Pulse_Unit_Width_us = Entry_Pulse_Unit_Width_us;
                this.After_Entry_Wait_us = After_Entry_Wait_us;
                this.Before_I2c_Wait_us = Before_I2c_Wait_us;
                this.After_Entry_D = After_Entry_D;
            }

            /// <summary>
            /// Builds a new list on each access, in the same order as SetEntryTiming's parameters,
            /// so the six ints come out in wire order.
            /// </summary>
            public List<int> Values
            {
                get
                {
                    const int count = 6;
                    var values = new List<int>(count);

                    // Pre-size using .NET 8 collection marshaling so indices exist to fill
                    System.Runtime.InteropServices.CollectionsMarshal.SetCount(values, count);
                    var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(values);

                    int i = 0;
                    span[i++] = VccGND_us;
                    span[i++] = VccOn_Entry_us;
                    span[i++] = Entry_Pulse_Unit_Width_us;
                    span[i++] = After_Entry_Wait_us;
                    span[i++] = Before_I2c_Wait_us;
                    // The last write uses i rather than i++ because no slot follows; SetCount has
                    // already made Count 6, so every span write lands on a real element.
                    span[i] = After_Entry_D;

                    return values;
                }
            }
        }
        #endregion

        #region Command-Response Class

        /// <summary>
        /// Pairs a success flag with the values read. The parameterless constructor is the failure
        /// value: false with an empty list.
        /// </summary>
        public class CmdResponse<T>
        {
            private List<T> p_read_data;
            private bool p_bResult;

            public CmdResponse()
            {
                p_bResult = false;
                p_read_data = new List<T>();
            }
            public CmdResponse(bool result, List<T> read_data)
            {
                p_bResult = result;
                // Stores the caller's list reference rather than a copy, so later changes to that
                // list show up in readData.
                p_read_data = read_data;
            }

            public bool bResult => p_bResult;
            public List<T> readData => p_read_data;

            /// <summary>
            /// Changes this instance: if both succeeded the other's items are appended (128 + 72 =
            /// 200); otherwise this becomes failed with an empty list, even if it had succeeded.
            /// </summary>
            public void Concat(CmdResponse<T> following_result)
            {
                if (this.p_bResult && following_result.p_bResult)
                {
                    this.p_read_data.AddRange(following_result.p_read_data);
                }
                else
                {
                    this.p_bResult = false;
                    this.p_read_data.Clear();
                }
            }
        }
        #endregion

        #region Tx-Data Class
        /// <summary>
        /// Builds several commands into one buffer without framing them. txCmdCount counts the
        /// commands added, not the bytes.
        /// </summary>
        public class TxData
        {
            /// <summary>
            /// Command bytes in the order added, with no frame start, length or CRC.
            /// </summary>
            private List<byte> txData;
            private int txCmdCount;

            public TxData()
            {
                txData = new List<byte>();
                txCmdCount = 0;
            }

            public void Clear()
            {
                txData.Clear();
                txCmdCount = 0;
            }

            public int CmdCount()
            {
                return txCmdCount;
            }

            /// <summary>
            /// Appends just the code byte and counts one command.
            /// </summary>
            public void AddCmd(bin_codes.F_WRITER_BIN_CODE code)
            {
                txData.Add((byte)code);
                txCmdCount++;
            }

            /// <summary>
            /// The code followed by value as 4 little-endian bytes, five bytes for this command.
            /// </summary>
            public void AddCmd(bin_codes.F_WRITER_BIN_CODE code, int value)
            {
                txData.Add((byte)code);
                txData.AddRange(IntToByte(value));
                txCmdCount++;
            }

            /// <summary>
            /// The code followed by 4 bytes per value, in list order.
            /// </summary>
            public void AddCmd(bin_codes.F_WRITER_BIN_CODE code, List<int> value)
            {
                txData.Add((byte)code);
                txData.AddRange(IntToByte(value));
                txCmdCount++;
            }

            /// <summary>
            /// Same layout as the payload the driver's WriteI2C frames: code, 4-byte data count,
            /// data.
            /// </summary>
            public void WriteI2C(List<byte> data)
            {
                txData.Add((byte)bin_codes.F_WRITER_BIN_CODE.C_Fwriter_i2c_wr);
                txData.AddRange(IntToByte(data.Count));
                txData.AddRange(data);
                txCmdCount++;
            }

            /// <summary>
            /// The length field carries nvmProgramByteCount rather than data.Count.
            /// </summary>
            public void WriteNvmOverI2C(List<byte> data, int nvmProgramByteCount)
            {
                txData.Add((byte)bin_codes.F_WRITER_BIN_CODE.C_Fwriter_i2c_NvmPgm_MuxedVpp);
                txData.AddRange(IntToByte(nvmProgramByteCount));
                txData.AddRange(data);
                txCmdCount++;
            }

            /// <summary>
            /// Same layout as the driver's ReadI2C payload: code, write count, read count, then the
            /// write bytes.
            /// </summary>
            public void ReadI2C(List<byte> writeData, int readByteCount)
            {
                txData.Add((byte)bin_codes.F_WRITER_BIN_CODE.C_Fwriter_i2c_rd);
                txData.AddRange(IntToByte(writeData.Count));
                txData.AddRange(IntToByte(readByteCount));
                txData.AddRange(writeData);
                txCmdCount++;
            }

            /// <summary>
            /// Same layout as the driver's WriteSPI payload: code, 4-byte count, data.
            /// </summary>
            public void WriteSPI(List<byte> data)
            {
                txData.Add((byte)bin_codes.F_WRITER_BIN_CODE.C_FWriter_spi_wr);
                txData.AddRange(IntToByte(data.Count));
                txData.AddRange(data);
                txCmdCount++;
            }

            /// <summary>
            /// data must hold exactly cmdByteCount + nvmProgramByteCount bytes: a count of 2 and 4
            /// needs 6. Otherwise ArgumentException is thrown before anything is appended, so the
            /// buffer and the count stay unchanged.
            /// </summary>
            public void WriteNvmOverSPI(List<byte> data, int cmdByteCount, int nvmProgramByteCount)
            {
                if (data.Count != nvmProgramByteCount + cmdByteCount)
                {
                    throw new ArgumentException("Data Count Error");
                }

                txData.Add((byte)bin_codes.F_WRITER_BIN_CODE.C_FWriter_spi_NvmPgm);

                txData.AddRange(ConvertIntTo4BytesLittleEndian(cmdByteCount));
                txData.AddRange(ConvertIntTo4BytesLittleEndian(nvmProgramByteCount));
                txData.AddRange(data);

                txCmdCount++;
            }

            /// <summary>
            /// Same layout as the driver's ReadSPI payload.
            /// </summary>
            public void ReadSPI(List<byte> writeData, int readByteCount)
            {
                txData.Add((byte)bin_codes.F_WRITER_BIN_CODE.C_FWriter_spi_rd);
                txData.AddRange(IntToByte(writeData.Count));
                txData.AddRange(IntToByte(readByteCount));
                txData.AddRange(writeData);
                txCmdCount++;
            }
            /// <summary>
            /// Returns the live internal list, not a copy; later AddCmd or Clear calls change what
            /// the caller holds.
            /// </summary>
            public List<byte> binData => this.txData;

            /// <summary>
            /// Little-endian on any host: GetBytes gives host order and big-endian hosts reverse
            /// it, so 300 becomes 2C 01 00 00.
            /// </summary>
            private static List<byte> IntToByte(int value)
            {
                byte[] bytes = BitConverter.GetBytes(value);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(bytes);
                }
                return new List<byte>(bytes);
            }
            /// <summary>
            /// Concatenates the 4-byte little-endian form of each value in list order; [1, 2] gives
            /// 01 00 00 00 02 00 00 00.
            /// </summary>
            private static List<byte> IntToByte(List<int> value)
            {
                List<byte> byte_list = new List<byte>();
                foreach (int val in value)
                {
                    byte[] bytes = BitConverter.GetBytes(val);
                    if (!BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(bytes);
                    }
                    byte_list.AddRange(bytes.ToArray());
                }
                return byte_list;
            }

            /// <summary>
            /// Same conversion as IntToByte, but public and static for the framing and driver code;
            /// -1 gives FF FF FF FF.
            /// </summary>
            public static List<byte> ConvertIntTo4BytesLittleEndian(int value)
            {
                byte[] bytes = BitConverter.GetBytes(value);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(bytes);
                }
                return new List<byte>(bytes);
            }

            /// <summary>
            /// 0xF1D1 becomes D1 F1, the order in which TxBinary appends the CRC.
            /// </summary>
            public static List<byte> ConvertUShortTo2BytesLittleEndian(ushort value)
            {
                byte[] bytes = BitConverter.GetBytes(value);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(bytes);
                }
                return new List<byte>(bytes);
            }
        }
        #endregion

        /// <summary>
        /// The zero member, V18, is the default value of the vccSel property.
        /// </summary>
        public enum VccSel
        {
            V18,
            V25,
            V33,
        }
        /// <summary>
        /// The zero member, v60, is the default value of the vppSel property.
        /// </summary>
        public enum VppSel
        {
            v60,
            v75,
            SET_VO,
        }
    }
}
