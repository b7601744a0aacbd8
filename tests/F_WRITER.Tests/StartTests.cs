/*
 * Tests start-up behaviour: the port search, the About page's firmware query, loading
 * appsettings.json into AppSetting, and mapping exceptions and codes to error texts.
 * ArduinoIF.comPortName and AppSetting.Instance are shared static state, so the tests reset what
 * they read. The xUnit collection "ArduinoIF" keeps these tests from running in parallel with
 * others in that collection.
 */
using System.Text.Json;
using F_WRITER_App;
using F_WRITER_App.Models;
using F_WRITER_App.ViewModels;
using Stubs;
using Xunit;

namespace F_WRITER.Tests
{
    /// <summary>
    /// What the program does at start and on its Home, Help and About pages: finding the board,
    /// the firmware version, the settings file and the error texts.
    /// </summary>
    [Collection("ArduinoIF")]
    public class StartTests
    {
        /// <summary>
        /// A port name that should not exist, so opening it fails rather than timing out.
        /// </summary>
        private const string NoPort = "/dev/no-f-writer";

        /// <summary>
        /// Clears the three values SearchFWriter sets, so a board found by an earlier test can't
        /// make these asserts pass.
        /// </summary>
        private static void ResetSearch()
        {
            ArduinoIF.comPortName = "";
            AppSetting.Instance.Hardware_enable.Value = false;
            AppSetting.Instance.HardwareConnectTimeoutOccurred = false;
        }

        [Fact]
        public async Task SearchFWriter_TakesTheFirstPortThatAnswers_AndNotesOneThatTimesOut()
        {
            using var silent = new FWriterStandIn { Silent = true };
            using var board = new FWriterStandIn();
            ResetSearch();
            // Ports are tried in order: the missing one is skipped, the silent one sets the
            // timeout flag, and the answering board is taken.
            await ArduinoIF.SearchFWriter(new[] { NoPort, silent.PortName, board.PortName });
            Assert.Equal(board.PortName, ArduinoIF.comPortName);
            Assert.True(AppSetting.Instance.Hardware_enable.Value);
            Assert.True(AppSetting.Instance.HardwareConnectTimeoutOccurred);
        }

        [Fact]
        public async Task SearchFWriter_WithNoBoard_LeavesThePortEmpty()
        {
            ResetSearch();
            // A port that can't be opened is not counted as a timeout.
            await ArduinoIF.SearchFWriter(new[] { NoPort });
            Assert.Equal("", ArduinoIF.comPortName);
            Assert.False(AppSetting.Instance.Hardware_enable.Value);
            Assert.False(AppSetting.Instance.HardwareConnectTimeoutOccurred);
        }

        private static async Task<string> AboutFirmwareText(string portName)
        {
            // The About page takes its port from the static comPortName.
            ArduinoIF.comPortName = portName;
            // null means "not answered yet"; LoadedCommand finishes asynchronously, so the loop
            // polls at most 100 × 50 ms = 5 s.
            HomeAboutViewModel.CurrentFirmWareVersion_Text.Value = null;
            new HomeAboutViewModel().LoadedCommand.Execute(null);
            for (int i = 0; i < 100 && HomeAboutViewModel.CurrentFirmWareVersion_Text.Value == null; i++)
            {
                await Task.Delay(50);
            }
            return HomeAboutViewModel.CurrentFirmWareVersion_Text.Value;
        }

        [Fact]
        public async Task About_ShowsTheBoardsFirmwareVersion_OrWhyNot()
        {
            using var board = new FWriterStandIn { FirmwareRevision = "1.2.3.4" };
            // The found and not-found texts end with a newline, but the silent-port text does not;
            // the asserts pin these exact strings.
            Assert.Equal("Current Firmware Version: 1.2.3.4" + Environment.NewLine, await AboutFirmwareText(board.PortName));
            Assert.Equal("Current Firmware Version: F-WRITER is not found" + Environment.NewLine, await AboutFirmwareText(""));
            board.Silent = true;
            Assert.Equal("Current Firmware Version: No F-WRITER on " + board.PortName + " is found", await AboutFirmwareText(board.PortName));
        }

        [Fact]
        public void AppSettingsJson_OverridesTheSettingsItNames_AndKeepsAMalformedUrlsDefault()
        {
            // AppSetting reads appsettings.json from the working directory, so the file goes into
            // a fresh temporary directory that is made current below.
            string dir = Directory.CreateTempSubdirectory().FullName;
            string cwd = Directory.GetCurrentDirectory();
            File.WriteAllText(Path.Combine(dir, "appsettings.json"), JsonSerializer.Serialize(new AppSettingsJson
            {
                Manual_en = "https://example.org/manual_en.pdf",
                AppUrl_ja = "not an address",
                AppUrl_en = "https://example.org/app",
                ArduinoUrl = "https://example.org/ide",
                DownloadCheckUrl = "https://example.org/check",
                InstallerVersion = "2.0.0.0",
                SoftwareVersion = "1.2.3.4",
                FirmwareVersion = "0.0.2.0",
                OfflineModeEnable = 1,
                OldFirmwareEnable = 1,
                FirmwareFileName = "firmware_0020.bin",
                DfuUtilArguments = "-a1",
            }));
            // AppSetting's constructor is not public, so the true argument is needed; this
            // instance is built in the original directory and gives the defaults to compare
            // against.
            AppSetting defaults = (AppSetting)Activator.CreateInstance(typeof(AppSetting), true);
            AppSetting setting;
            try
            {
                Directory.SetCurrentDirectory(dir);
                setting = (AppSetting)Activator.CreateInstance(typeof(AppSetting), true);
            }
            finally
            {
                // Runs even if construction throws: the working directory is restored first, then
                // the temporary directory is removed.
                Directory.SetCurrentDirectory(cwd);
                Directory.Delete(dir, true);
            }

            Assert.Equal("https://example.org/manual_en.pdf", setting.FwriterAppManual_en);
            // URL strings come back as Uri values, and the software version as a Version, while
            // the installer and firmware versions stay strings.
            Assert.Equal(new Uri("https://example.org/app"), setting.FwriterApp_url_en);
            Assert.Equal(new Uri("https://example.org/ide"), setting.Arduino_url);
            Assert.Equal(new Uri("https://example.org/check"), setting.download_check_url);
            Assert.Equal("2.0.0.0", setting.F_WRITER_INSTALLER_VERSION);
            Assert.Equal(new Version(1, 2, 3, 4), setting.F_WRITER_SOFTWARE_VERSION);
            Assert.Equal("0.0.2.0", setting.F_WRITER_FIRMWARE_VERSION);
            // The integer 1 in the file turns each flag on.
            Assert.True(setting.OffLineMode_enable && setting.OldFirmware_enable);
            Assert.Equal("firmware_0020.bin", setting.F_WRITER_FIRMWARE_NAME);
            Assert.Equal("-a1", setting.DfuUtil_Arguments);
            // Not named, or not an address: the built-in value stays.
            Assert.Equal(defaults.FwriterAppManual_ja, setting.FwriterAppManual_ja);
            // AppUrl_ja held "not an address", so the built-in value stays.
            Assert.Equal(defaults.FwriterApp_url_ja, setting.FwriterApp_url_ja);
            Assert.Equal(defaults.F_WRITER_SOFTWARE_NAME, setting.F_WRITER_SOFTWARE_NAME);
        }

        [Theory]
        [InlineData(typeof(DeviceNotFoundException), "E3001")]
        [InlineData(typeof(FirmwareException), "E3001")]
        [InlineData(typeof(CommunicationFailException), "E3002")]
        [InlineData(typeof(CurrentVccException), "E4001")]
        [InlineData(typeof(TargetDeviceException), "E4002")]
        [InlineData(typeof(BlankSampleException), "E4004")]
        [InlineData(typeof(CalibrationException), "E4005")]
        [InlineData(typeof(ProgramException), "E4006")]
        [InlineData(typeof(ReadNVMException), "E4003")]
        [InlineData(typeof(VerifyException), "E4007")]
        [InlineData(typeof(TimeoutException), "E4006")]   // not listed: a write failure
        public void ErrorHandler_GivesEachExceptionItsCodesText(Type exception, string text)
        {
            // Every exception type is built with its one-string constructor; only its type chooses
            // the code.
            var code = ErrorHandler.GetErrorCode((Exception)Activator.CreateInstance(exception, "x"));
            Assert.StartsWith(text + ": ", ErrorHandler.GetErrorMessage(code));
        }

        [Fact]
        public void G9P51ErrorHandler_GivesAMemoryReadFailureE4003()
        {
            // G9P51 has its own ErrorHandler and exception types, which map a memory-read failure
            // to the same E4003.
            var code = G9P51.ErrorHandler.GetErrorCode(new G9P51.ReadNVMException("x"));
            Assert.StartsWith("E4003: ", G9P51.ErrorHandler.GetErrorMessage(code));
        }

        [Fact]
        public void ErrorHandler_TextsOfCodesNoExceptionGives()
        {
            // Codes can be passed directly; ones with no text of their own, such as old_firmware
            // and no_error, get the generic message.
            Assert.StartsWith("E4003: ", ErrorHandler.GetErrorMessage(G9P21.errorcode.cannot_readnvm));
            Assert.Equal("An unexpected error occurred.", ErrorHandler.GetErrorMessage(G9P21.errorcode.old_firmware));
            Assert.Equal("An unexpected error occurred.", ErrorHandler.GetErrorMessage(G9P21.errorcode.no_error));
        }
    }
}
