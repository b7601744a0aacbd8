/*
 * Runs the F_WRITER driver against an FWriterStandIn board object holding a G9P21, checking that
 * each driver job sends frames the board accepts and reads back what was set. The second region
 * checks the failure rules: acknowledge resends, timeouts, short replies, refused supply changes,
 * EEPROM limits and a nonzero chip status. xUnit creates a new DriverTests instance for each test,
 * so every test gets its own board and its own open port. Each test talks to the driver through
 * awaited calls, and the board's Refusals, Silent, Status and Chip properties are set before a
 * call to steer how the board answers it.
 */
using System.Text;
using Stubs;
using Xunit;
using static F_WRITER_Driver.F_WRITER_Driver;
using static F_WRITER_Driver.F_WRITER_Driver.bin_codes;
using Driver = F_WRITER_Driver.F_WRITER_Driver;

namespace F_WRITER.Tests
{
    /// <summary>
    /// The driver's jobs against the board stand-in: each test starts a board with a G9P21 in the
    /// socket, opens the driver on its port, and closes both at the end.
    /// </summary>
    public sealed class DriverTests : IDisposable
    {
        /// <summary>
        /// The board is built before the driver opens its port, because the constructor opens the
        /// port named by board.PortName.
        /// </summary>
        private readonly FWriterStandIn board = new FWriterStandIn(SocketChip.G9P21);
        private readonly Driver driver = new Driver();

        public DriverTests()
        {
            // Opening here means every test starts with an open port, and
            // OpenSendsFramesTheBoardAcceptsAndCloses asserts that state first.
            driver.serial.OpenSerialPort(board.PortName);
        }

        /// <summary>
        /// The port is closed before the board is disposed, so the driver's side lets go of the
        /// port before the board is torn down; a test that already closed the port still reaches
        /// this call.
        /// </summary>
        public void Dispose()
        {
            driver.serial.CloseSerialPort();
            board.Dispose();
        }

        #region Jobs

        [Fact]
        public async Task OpenSendsFramesTheBoardAcceptsAndCloses()
        {
            Assert.True(driver.serial.serialPort.IsOpen);
            // PowerOffForWorkPiece reports the board's acknowledge as a bool; SoftwareReset
            // returns nothing to check, so only the absence of an exception is tested.
            Assert.True(await driver.PowerOffForWorkPiece());
            await driver.SoftwareReset();
            driver.serial.CloseSerialPort();
            Assert.False(driver.serial.serialPort.IsOpen);
            // Opening a port name the board does not provide returns false instead of throwing.
            Assert.False(driver.serial.OpenSerialPort(board.PortName + "-missing"));
        }

        [Fact]
        public async Task FirmwareRevisionsAreTheBoardsText()
        {
            board.FirmwareRevision = "9.8.7.6";
            Assert.Equal("9.8.7.6", await driver.GetSimpleFwRevision());
            // GetFwRevision returns the revision behind the "F-WRITER firmware " prefix, while
            // GetSimpleFwRevision returns the bare text.
            Assert.Equal("F-WRITER firmware 9.8.7.6", await driver.GetFwRevision());
        }

        [Fact]
        public async Task SuppliesAreSelectedAndMeasured()
        {
            Assert.True(await driver.SetVccV18());
            // vccSel and vppSel are the driver's record of the last supply it selected, updated by
            // each successful Set call.
            Assert.Equal(VccSel.V18, driver.vccSel);
            // TestVccTarVoltage returns a result whose readData holds one measured value, here the
            // 1.8 V just selected.
            Assert.Equal(1.8f, (await driver.TestVccTarVoltage(100)).readData.Single());
            Assert.True(await driver.SetVccV33());
            Assert.Equal(VccSel.V33, driver.vccSel);
            Assert.Equal(3.3f, await driver.GetVccTarADCVoltage());
            Assert.True(await driver.SetVccV25());
            Assert.Equal(VccSel.V25, driver.vccSel);
            Assert.True(await driver.SetVppV75());
            Assert.Equal(VppSel.v75, driver.vppSel);
            Assert.Equal(7.5f, (await driver.GetVppADCVoltage()).readData.Single());
            Assert.True(await driver.SetVppV60());
            Assert.Equal(VppSel.v60, driver.vppSel);
            Assert.True(await driver.AutoConfVoltage());
            // GetAutoConfVoltage returns five values in ascending order, covering both the Vcc and
            // the Vpp levels.
            Assert.Equal(new[] { 1.8f, 2.5f, 3.3f, 6.0f, 7.5f }, await driver.GetAutoConfVoltage());
        }

        [Fact]
        public async Task AdcReadsFollowTheCoefficientsSet()
        {
            await driver.SetVccADCCoeficient(0.002f);
            Assert.Equal(0.002f, await driver.GetVccADCCoeficient());
            // The values are consistent with voltage = code × coefficient: 1250 × 0.002 = 2.5.
            Assert.Equal(2.5f, await driver.GetVccADCVoltage());
            Assert.Equal(1250, await driver.GetVccADCCode());
            await driver.SetVccTarADCCoeficient(0.01f);
            Assert.Equal(0.01f, await driver.GetVccTarADCCoeficient());
            Assert.Equal(250, await driver.GetVccTarADCCode());
            await driver.SetVppADCCoeficient(0.005f);
            Assert.Equal(0.005f, await driver.GetVppADCCoeficient());
            // GetVppADCCode, unlike the Vcc getters, returns a result object whose readData holds
            // the single code.
            Assert.Equal(1200, (await driver.GetVppADCCode()).readData.Single());
            // The ADC pin getters return the fixed pin numbers of F_WRITER_Pins, so they are
            // compared as ints.
            Assert.Equal((int)F_WRITER_Pins.PIN_FB_Vcc, await driver.GetVccADCPin());
            Assert.Equal((int)F_WRITER_Pins.PIN_FB_DUTVcc, await driver.GetVccTarADCPin());
            Assert.Equal((int)F_WRITER_Pins.PIN_FB_Vpp, await driver.GetVppADCPin());
        }

        [Fact]
        public async Task SwitchesAndPwmReadBackAsSet()
        {
            await driver.InitVccSwPins(7, 8);
            await driver.SetVccSwTiming(100, 200);
            await driver.SetVccSwStatus(F_WRITER_VccSWStatus.ON);
            // Pin and timing pairs come back as tuples in the order they were set.
            Assert.Equal((7, 8), await driver.GetVccSwPins());
            Assert.Equal((100, 200), await driver.GetVccSwTiming());
            Assert.Equal(F_WRITER_VccSWStatus.ON, await driver.GetVccSwStatus());
            await driver.InitVppSwPins(11, 12, 13);
            await driver.SetVppSwTiming(1, 2, 3);
            await driver.SetVppSwStatus(F_WRITER_VppSWStatus.DIO);
            Assert.Equal((11, 12, 13), await driver.GetVppSwPins());
            Assert.Equal((1, 2, 3), await driver.GetVppSwTiming());
            Assert.Equal(F_WRITER_VppSWStatus.DIO, await driver.GetVppSwStatus());
            await driver.SetVccPwmPeriod(500);
            await driver.SetVccPwmDuty(42.5f);
            await driver.SetVppPwmPeriod(800);
            await driver.SetVppPwmDuty(12.25f);
            // Both reads of each tuple are awaited one after the other, so period and duty are
            // fetched in turn.
            Assert.Equal((500, 42.5f), (await driver.GetVccPwmPeriod(), await driver.GetVccPwmDuty()));
            Assert.Equal((800, 12.25f), (await driver.GetVppPwmPeriod(), await driver.GetVppPwmDuty()));
            Assert.Equal((int)F_WRITER_Pins.PIN_PWM_Vcc, await driver.GetVccPwmPin());
            Assert.Equal((int)F_WRITER_Pins.PIN_PWM_Vpp, await driver.GetVppPwmPin());
        }

        [Fact]
        public async Task DigitalIoReadsBackWithNonzeroFoldedToOne()
        {
            // Only pin 3 is configured in this block; its function and data are read back
            // unchanged.
            await driver.InitDioPins();
            await driver.SetDioPinFunction(3, F_WRITER_PinMode.OUTPUT_OPENDRAIN);
            await driver.SetDioPinData(3, 1);
            Assert.Equal((int)F_WRITER_PinMode.OUTPUT_OPENDRAIN, await driver.GetDioPinFunction(3));
            Assert.Equal(1, await driver.GetDioPinData(3));

            await driver.InitializeDioGroup(F_WRITER_WORKPIECE_IF.I2C_VPP);
            // Direction and output values are sent as given, including 5, -1, 9 and -7.
            await driver.SetDIO1Direction(5);
            await driver.SetDIO2Direction(0);
            await driver.SetDIO3Direction(-1);
            await driver.SetDIO1OutputData(0);
            await driver.SetDIO2OutputData(9);
            await driver.SetDIO3OutputData(-7);
            // Any nonzero direction reads back as 1 and zero stays 0, so 5 and -1 both become 1.
            Assert.Equal((1, 0, 1), (await driver.GetDIO1Direction(), await driver.GetDIO2Direction(), await driver.GetDIO3Direction()));
            Assert.Equal((0, 1, 1), (await driver.GetDIO1OutputData(), await driver.GetDIO2OutputData(), await driver.GetDIO3OutputData()));
            // The input data mirrors the output data just written, with 9 and -7 folded to 1.
            Assert.Equal((0, 1, 1), (await driver.GetDIO1InputData(), await driver.GetDIO2InputData(), await driver.GetDIO3InputData()));

            // IsSpecialPins answers without a board round trip: SDA counts as special, a DIO data
            // pin does not.
            Assert.True(driver.IsSpecialPins((int)F_WRITER_Pins.PIN_AD4_SDA));
            Assert.False(driver.IsSpecialPins((int)F_WRITER_Pins.PIN_DIO1_DATA));
        }

        [Fact]
        public async Task EepromWritesAndReadsBackSplittingPast128Bytes()
        {
            // Two hundred distinct bytes, more than one 128-byte block, so the write and read must
            // each be split.
            byte[] data = Enumerable.Range(0, 200).Select(i => (byte)(i * 7)).ToArray();
            Assert.True(await driver.WriteOnBoardEEPROM(20, data));
            Assert.Equal(data, (await driver.ReadOnBoardEEPROM(20, 200)).readData);
            // Reading 10 bytes at address 25 starts 5 bytes into the data written at 20, so it
            // matches data[5..15].
            Assert.Equal(data[5..15], (await driver.ReadOnBoardEEPROM(25, 10)).readData);
        }

        [Fact]
        public async Task TargetInterfaceSettingsReadBackAsSet()
        {
            await driver.SetEntryTiming(1, 2, 3, 4, 5, 6);
            await driver.SetNvmPgmTiming(7, 8, 9, 10);
            await driver.SetNvmProgramFormat(11, 12, 13);
            await driver.SetEntryPulse(14, 15);
            await driver.SetSpiFormat(0, 1, 1);
            // Eight timing values are set but GetSpiTiming returns only the first six.
            await driver.SetSpiTiming(21, 22, 23, 24, 25, 26, 27, 28);
            await driver.SetI2CAddress(0x3C);
            // TxEntryPulse sends the pulse using the values set above and is checked only for not
            // throwing.
            await driver.TxEntryPulse();
            Assert.Equal((1, 2, 3, 4, 5, 6), await driver.GetEntryTiming());
            Assert.Equal((7, 8, 9, 10), await driver.GetNvmPgmTiming());
            Assert.Equal((11, 12, 13), await driver.GetNvmProgramFormat());
            Assert.Equal((14, 15), await driver.GetEntryPulse());
            Assert.Equal((0, 1, 1), await driver.GetSpiFormat());
            Assert.Equal((21, 22, 23, 24, 25, 26), await driver.GetSpiTiming());
            Assert.Equal(0x3C, await driver.GetI2CAddress());
        }

        [Fact]
        public async Task I2cAndSpiWriteAndReadTheChip()
        {
            // 7E, the frame's start byte, inside a payload.
            Assert.True(await driver.WriteI2C(new byte[] { 0x20, 0x7E, 0x05 }));
            // Reading two bytes at register 0x20 returns the two bytes written after it, so the 7E
            // survives the trip both ways.
            Assert.Equal(new byte[] { 0x7E, 0x05 }, (await driver.ReadI2C(new byte[] { 0x20 }, 2)).readData);
            // Register 0x70 of the chip holds a seven-character ASCII identifier.
            Assert.Equal("G9P21-A", Encoding.ASCII.GetString((await driver.ReadI2C(new byte[] { 0x70 }, 7)).readData.ToArray()));
            Assert.True(await driver.WriteSPI(new byte[] { 0x30, 0x11 }));
            Assert.Equal(new byte[] { 0x11 }, (await driver.ReadSPI(new byte[] { 0x30 }, 1)).readData);
        }

        [Fact]
        public async Task TxDataBatchIsAnsweredInOneReply()
        {
            // TxData collects commands in binData without sending them; nothing reaches the board
            // until TxBinary.
            var tx = new TxData();
            tx.AddCmd(F_WRITER_BIN_CODE.SETVCCV33);
            tx.AddCmd(F_WRITER_BIN_CODE.SETDLY, new List<int> { 1, 1, 150, 15 });
            tx.AddCmd(F_WRITER_BIN_CODE.GetFwrStatus, 53);
            tx.WriteI2C(new List<byte> { 0x40, 0x7E });
            // The 7E here again puts the frame's start byte inside a payload.
            tx.WriteNvmOverI2C(new List<byte> { 0x7E, 0x08 }, 1);
            tx.ReadI2C(new List<byte> { 0x40 }, 1);
            tx.WriteSPI(new List<byte> { 0x41, 0x09 });
            tx.WriteNvmOverSPI(new List<byte> { 0x7E, 0x08 }, 2, 0);
            tx.ReadSPI(new List<byte> { 0x41 }, 1);
            tx.AddCmd(F_WRITER_BIN_CODE.C_Fwriter_test_vcctar_voltage, 100);
            // The whole batch goes out as one frame, and the board answers all its commands in one
            // reply.
            Assert.True(await driver.serial.TxBinary(tx.binData));

            // The reply is 11 status and read bytes followed by four bytes of float.
            byte[] reply = new byte[15];
            Assert.Equal((true, 15), await driver.serial.RxBinary(reply));
            // 0x7E at index 6 is the byte ReadI2C fetched from 0x40, and 9 at index 10 is the byte
            // ReadSPI fetched from 0x41, both written earlier in the same batch.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 1, 0, 0x7E, 0, 1, 0, 9 }, reply[..11]);
            // The closing float is the vcctar measurement, 3.3 because SETVCCV33 came first in the
            // batch.
            Assert.Equal(3.3f, BitConverter.ToSingle(reply, 11));

            // WriteNvmOverSPI rejects this combination of data and arguments with an
            // ArgumentException before anything is sent.
            Assert.Throws<ArgumentException>(() => tx.WriteNvmOverSPI(new List<byte> { 1, 2, 3 }, 1, 1));
        }

        [Fact]
        public void DfuSwitchReturnsTrueAndLeavesThePortClosed()
        {
            // The port is closed first because SwitchCdcToDfuMode is given a port name, not the
            // open port.
            driver.serial.CloseSerialPort();
            Assert.True(driver.serial.SwitchCdcToDfuMode(board.PortName));
            Assert.False(driver.serial.serialPort.IsOpen);
        }

        #endregion

        #region Rules

        [Fact]
        public async Task NonzeroAcknowledgeResendsUpToFiveTimes()
        {
            // With four refusals the fifth attempt is acknowledged, so the call succeeds and the
            // board's refusal counter is used up to 0.
            board.Refusals = 4;
            await driver.SetVccPwmPeriod(250);
            Assert.Equal(0, board.Refusals);
            // Reading back 250 proves the resent frame, not a refused one, took effect.
            Assert.Equal(250, await driver.GetVccPwmPeriod());
            board.Refusals = 5;
            // Five refusals exhaust all five attempts and the driver throws IOException.
            await Assert.ThrowsAsync<IOException>(() => driver.SetVccPwmPeriod(300));
        }

        [Fact]
        public async Task SilentBoardThrows()
        {
            board.Silent = true;
            // A command that waits for an acknowledge throws IOException on silence, while a read
            // that waits for data throws TimeoutException.
            await Assert.ThrowsAsync<IOException>(() => driver.PowerOffForWorkPiece());
            await Assert.ThrowsAsync<TimeoutException>(() => driver.GetSimpleFwRevision());
            // The timed-out read is gone: the board's next acknowledge reaches the next command.
            board.Silent = false;
            // Once the board answers again, the next command gets its own acknowledge, so no stale
            // bytes from the failed calls are left in between.
            Assert.True(await driver.PowerOffForWorkPiece());
        }

        [Fact]
        public async Task RxBinaryIsFalseOnAShortReply()
        {
            // The command byte is sent raw, without any driver job wrapping it.
            Assert.True(await driver.serial.TxBinary(new List<byte> { (byte)F_WRITER_BIN_CODE.C_VccPWM_get_period_us }));
            // Asking for five bytes within 200 of waiting gets a shorter answer, reported as
            // (false, 0) instead of an exception.
            Assert.Equal((false, 0), await driver.serial.RxBinary(new byte[5], 200));
        }

        [Fact]
        public async Task SupplySelectionChangesOnlyOnConfirmation()
        {
            Assert.True(await driver.SetVccV33());
            Assert.True(await driver.SetVppV75());
            // Status 1 makes the board answer later commands with a nonzero status.
            board.Status = 1;
            Assert.False(await driver.SetVccV18());
            Assert.False(await driver.SetVppV60());
            // The refused selections leave vccSel and vppSel at the values of the last successful
            // selections.
            Assert.Equal((VccSel.V33, VppSel.v75), (driver.vccSel, driver.vppSel));
            Assert.False(await driver.AutoConfVoltage());
        }

        [Fact]
        public async Task EepromRefusesPastItsLimitsAndOnANonzeroStatus()
        {
            // Address 256 and length 257 are each one past what the driver accepts, and both write
            // and read return false without throwing.
            Assert.False(await driver.WriteOnBoardEEPROM(256, new byte[1]));
            Assert.False(await driver.WriteOnBoardEEPROM(0, new byte[257]));
            Assert.False((await driver.ReadOnBoardEEPROM(256, 1)).bResult);
            Assert.False((await driver.ReadOnBoardEEPROM(0, 257)).bResult);
            // A split write whose second half would start past 255 fails as a whole.
            Assert.False(await driver.WriteOnBoardEEPROM(200, new byte[129]));

            board.Status = 1;
            // A nonzero board status also turns EEPROM writes and reads into false.
            Assert.False(await driver.WriteOnBoardEEPROM(0, new byte[1]));
            Assert.False((await driver.ReadOnBoardEEPROM(0, 1)).bResult);
        }

        [Fact]
        public async Task I2cAndSpiReportANonzeroStatus()
        {
            // With no chip in the socket, every I2C and SPI transfer comes back with a nonzero
            // status.
            board.Chip = SocketChip.None;
            Assert.False(await driver.WriteI2C(new byte[] { 0x20, 0x01 }));
            Assert.False(await driver.WriteSPI(new byte[] { 0x20, 0x01 }));
            var i2c = await driver.ReadI2C(new byte[] { 0x20 }, 2);
            var spi = await driver.ReadSPI(new byte[] { 0x20 }, 2);
            Assert.False(i2c.bResult || spi.bResult);
            // A failed read returns no data at all, not a partial buffer.
            Assert.Empty(i2c.readData.Concat(spi.readData));
        }

        #endregion
    }
}
