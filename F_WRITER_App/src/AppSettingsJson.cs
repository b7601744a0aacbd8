/*
 * Plain settings holder with thirteen public read-write properties, eleven strings and two ints.
 * It has no logic or defaults, so unset strings stay null and unset ints stay zero.
 */
using System.Text.Json;

namespace F_WRITER_App
{
    public class AppSettingsJson
    {
        public string Manual_ja { get; set; }
        public string Manual_en { get; set; }
        public string AppUrl_ja { get; set; }
        public string AppUrl_en { get; set; }
        public string ArduinoUrl { get; set; }
        public string DownloadCheckUrl { get; set; }
        public string InstallerVersion { get; set; }
        public string SoftwareVersion { get; set; }
        public string FirmwareVersion { get; set; }
        /// <summary>
        /// These flags are ints, not bools. Nothing here limits them to 0 or 1.
        /// </summary>
        public int OfflineModeEnable { get; set; }
        public int OldFirmwareEnable { get; set; }
        public string FirmwareFileName { get; set; }
        public string DfuUtilArguments { get; set; }
    }
}
