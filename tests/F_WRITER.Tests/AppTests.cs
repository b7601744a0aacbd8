using F_WRITER_App;
using F_WRITER_App.Models;
using F_WRITER_App.ViewModels;
using Stubs;
using Xunit;
using P81 = PRONTO81;
using P82 = PRONTO82;

namespace F_WRITER.Tests
{
    /// <summary>
    /// The programming pages' jobs through their view models, as the pages call them, with the
    /// board on a stand-in: SG-8101 stands for the G9P21 pages, SG-8200 for the G9P51 pages.
    /// </summary>
    [Collection("ArduinoIF")]
    public class AppTests
    {
        private const string G9P21Name = "SG-8101CA 25.000000MHz TJGPA";
        private const string G9P51Name = "SG-8200CG 25.000000MHz TJJPA";

        private static byte[] BlankG9P21(P81.Function function = P81.Function.OE)
        {
            return P81.G9P21_FAMOS.Instance.GetCorrectDeviceMemory(P81.Model.SG_8101, P81.PKG.CA, P81.FreqTolerance.ppm50,
                P81.Temperature.m40p85, function, P81.RiseFallTime.Default);
        }

        private static byte[] BlankG9P51() => PRONTO82Tests.Blank(P82.Model.SG8200, P82.PKG.CG);

        /// <summary>
        /// The image the G9P51 model builds for the page's SG-8200 request from a blank and a calibration value.
        /// </summary>
        private static byte[] ImageG9P51(byte[] blank, byte calibrationValue)
        {
            var chip = P82.G9P51_FAMOS.Instance;
            chip.CheckDevice(blank, P82.Model.SG8200, P82.PKG.CG, P82.FreqTolerance.ppm50, P82.Temperature.m40p125,
                P82.Function.OE, P82.RiseFallTime.Default, 25, out _);
            return chip.GetMemory4SGWriter(calibrationValue, 0, out _);
        }

        private static HomeSGViewModel Page(bool g9p21, string frequency = "25")
        {
            HomeSGViewModel vm = g9p21 ? new HomeSG8101ViewModel() : new HomeSG8200ViewModel();
            vm.pPackage.Value = g9p21 ? "CA" : "CG";
            vm.pTemperature.Value = g9p21 ? "-40 °C ~ +85 °C" : "-40 °C ~ +125 °C";
            vm.pOEfunc.Value = "P: OE";
            vm.pSlewrate.Value = "A: Default";
            vm.pTolerance.Value = "±50 ppm";
            vm.pFrequency.Value = frequency;
            return vm;
        }

        private static async Task<HomeSGViewModel> Program(bool g9p21, FWriterStandIn board, string frequency = "25")
        {
            HomeSGViewModel vm = Page(g9p21, frequency);
            ArduinoIF.comPortName = board.PortName;
            await vm.Program();
            return vm;
        }

        private static void AssertProgrammed(HomeSGViewModel vm, string partNumber)
        {
            Assert.Equal((1, 0), (vm.pPassCount.Value, vm.pFailCount.Value));
            Assert.Equal("Programmed: " + partNumber + Environment.NewLine, vm.pMessageBox.Value);
            Assert.False(vm.pDialogOpen.Value);
        }

        private static void AssertFailed(HomeSGViewModel vm, string code)
        {
            Assert.Equal((0, 1), (vm.pPassCount.Value, vm.pFailCount.Value));
            Assert.True(vm.pDialogOpen.Value);
            Assert.StartsWith(code + ": ", vm.pDialogText.Value);
            Assert.Contains(vm.pDialogText.Value, vm.pMessageBox.Value);
        }

        [Theory]
        [InlineData(true, G9P21Name)]
        [InlineData(false, G9P51Name)]
        public async Task CheckParameter_ShowsThePartNumber_OrSaysTheRequestIsRefused_AndProgramLeavesTheBoardAlone(bool g9p21, string partNumber)
        {
            HomeSGViewModel vm = Page(g9p21);
            vm.CheckParameter();
            Assert.Equal(partNumber, vm.pProductName.Value);
            Assert.Equal("", vm.pMessageBox.Value);

            // Above 170 MHz, and beyond what the PLL makes at either end.
            foreach (string frequency in new[] { "171", "200", "0.5" })
            {
                vm.pFrequency.Value = frequency;
                vm.CheckParameter();
                Assert.Equal("", vm.pProductName.Value);
                Assert.EndsWith(": the selected parameters are not available." + Environment.NewLine, vm.pMessageBox.Value);
            }

            byte[] blank = g9p21 ? BlankG9P21() : BlankG9P51();
            using var board = new FWriterStandIn(g9p21 ? SocketChip.G9P21 : SocketChip.G9P51, (byte[])blank.Clone());
            vm = await Program(g9p21, board, "200");
            Assert.Equal(blank, board.Nvm);
            Assert.Equal((0, 0), (vm.pPassCount.Value, vm.pFailCount.Value));
            Assert.EndsWith(": the selected parameters are not available." + Environment.NewLine, vm.pMessageBox.Value);
            Assert.False(vm.pDialogOpen.Value);
        }

        [Fact]
        public void CheckParameter_EmptyOrNonNumericFrequency_SaysSo()
        {
            HomeSGViewModel vm = Page(true, "");
            vm.CheckParameter();
            vm.pFrequency.Value = "2x5";
            vm.CheckParameter();
            Assert.Equal("", vm.pProductName.Value);
            Assert.Equal("Enter the output frequency in MHz." + Environment.NewLine
                + "The output frequency \"2x5\" is not a number." + Environment.NewLine, vm.pMessageBox.Value);
        }

        [Fact]
        public async Task Program_BlankG9P21_CountsOneGoodDevice_AndWritesTheImage()
        {
            byte[] blank = BlankG9P21();
            using var board = new FWriterStandIn(SocketChip.G9P21, (byte[])blank.Clone());
            HomeSGViewModel vm = await Program(true, board);

            AssertProgrammed(vm, G9P21Name);
            // The image the chip model builds from the blank device and the board's calibration value.
            var chip = P81.G9P21_FAMOS.Instance;
            chip.Memory2RegValue(blank);
            chip.GetMemory4CSELSearchGUI(P81.Model.SG_8101, P81.PKG.CA, false, P81.FreqTolerance.ppm50, P81.Temperature.m40p85,
                P81.Function.OE, P81.RiseFallTime.Default, 25, P81.SPREAD_TYPE.UNDEFINED, P81.MODULATION_FREQUENCY.UNDEFINED, P81.MODULATION_PROFILE.UNDEFINED);
            chip.RegisterCSEL(board.CalibrationValue);
            Assert.Equal(chip.GetMemory4SGWriterII(), board.Nvm);
        }

        [Fact]
        public async Task Program_BlankG9P51_CountsOneGoodDevice_AndWritesTheImage()
        {
            byte[] blank = BlankG9P51();
            using var board = new FWriterStandIn(SocketChip.G9P51, (byte[])blank.Clone());
            HomeSGViewModel vm = await Program(false, board);

            AssertProgrammed(vm, G9P51Name);
            Assert.Equal(ImageG9P51(blank, board.CalibrationValue), board.Nvm);
        }

        [Fact]
        public async Task Program_G9P51_APageCheckedDuringTheRunLeavesTheRunsImage()
        {
            byte[] blank = BlankG9P51();
            using var board = new FWriterStandIn(SocketChip.G9P51, (byte[])blank.Clone());
            ArduinoIF.comPortName = board.PortName;
            var chip = new G9P51();
            var param = new G9P51.Param { productModel = P82.Model.SG8200, package = P82.PKG.CG, freqTolerance = P82.FreqTolerance.ppm50,
                temperature = P82.Temperature.m40p125, OEfunc = P82.Function.OE, riseFallTime = P82.RiseFallTime.Default, frequency = 25 };
            var err = chip.openPort(G9P51.errorcode.no_error);
            (err, _) = await chip.FWR_Initialize(err);
            (err, _) = await chip.CheckContact(err);
            (err, _) = await chip.CheckDevice(err);
            (err, _, byte[] cselSearchData, _) = await chip.CheckBlank(err, param);
            Page(false, "100").CheckParameter();   // the user changes the frequency while the board works
            (err, _, byte[] programData) = await chip.Calibration(err, cselSearchData, param);
            err = await chip.Program(err, programData);
            (err, _) = await chip.Verify(err, programData);
            await chip.PowerOff();
            chip.closePort();

            Assert.Equal(G9P51.errorcode.no_error, err);
            Assert.Equal(ImageG9P51(blank, board.CalibrationValue), board.Nvm);
        }

        [Fact]
        public async Task Program_NoBoardAtThePort_IsE3001()
        {
            HomeSGViewModel vm = Page(true);
            ArduinoIF.comPortName = "/dev/no-f-writer";
            await vm.Program();
            AssertFailed(vm, "E3001");
        }

        [Fact]
        public async Task Program_BoardSilent_IsE3002()
        {
            using var board = new FWriterStandIn(SocketChip.G9P51, BlankG9P51()) { Silent = true };
            AssertFailed(await Program(false, board), "E3002");
        }

        [Fact]
        public async Task Program_SupplyOutsideTheWindow_IsE4001()
        {
            using var board = new FWriterStandIn(SocketChip.G9P21, BlankG9P21()) { TargetVoltage = 1.0f };
            AssertFailed(await Program(true, board), "E4001");
        }

        [Fact]
        public async Task Program_AnotherChipInTheSocket_IsE4002()
        {
            using var board = new FWriterStandIn(SocketChip.G9P21, BlankG9P21());
            AssertFailed(await Program(false, board), "E4002");

            // A G9P21 made for NC does not take the OE the page asks for: refused before calibration.
            byte[] nc = BlankG9P21(P81.Function.NC);
            using var ncBoard = new FWriterStandIn(SocketChip.G9P21, (byte[])nc.Clone());
            AssertFailed(await Program(true, ncBoard), "E4002");
            Assert.Equal(nc, ncBoard.Nvm);

            // No chip answers the chip ID read.
            using var empty = new FWriterStandIn(SocketChip.None);
            ArduinoIF.comPortName = empty.PortName;
            var chip = new G9P21();
            Assert.Equal(G9P21.errorcode.no_error, chip.openPort(G9P21.errorcode.no_error));
            try
            {
                Assert.Equal(G9P21.errorcode.not_targetdevice, (await chip.CheckDevice(G9P21.errorcode.no_error)).Item1);
            }
            finally
            {
                chip.closePort();
            }
        }

        [Fact]
        public async Task Program_DeviceAlreadyProgrammed_IsE4004()
        {
            using var board = new FWriterStandIn(SocketChip.G9P21, BlankG9P21());
            await Program(true, board);
            AssertFailed(await Program(true, board), "E4004");
        }

        [Fact]
        public async Task Program_VerifyMismatch_IsE4007()
        {
            // Byte 20 bit 0 belongs to no register: the image the chip model builds has it clear,
            // Program does not write byte 20, and Verify reads it back set.
            byte[] nvm = BlankG9P51();
            nvm[20] = 0x01;
            using var board = new FWriterStandIn(SocketChip.G9P51, nvm);
            AssertFailed(await Program(false, board), "E4007");
        }

        [Fact]
        public async Task ClearCounters_And_ClearMessages_EmptyWhatTheySay()
        {
            HomeSGViewModel vm = Page(false);
            ArduinoIF.comPortName = "/dev/no-f-writer";
            await vm.Program();
            vm.ClearCounters();
            Assert.Equal((0, 0), (vm.pPassCount.Value, vm.pFailCount.Value));
            Assert.NotEqual("", vm.pMessageBox.Value);
            vm.ClearMessages();
            Assert.Equal("", vm.pMessageBox.Value);
        }
    }
}
