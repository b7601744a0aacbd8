/*
 * Holds application-wide settings in one lazily created instance: hard-coded defaults are assigned
 * first, then the constructor overlays any values found in appsettings.json in the working
 * directory. Some values are read-only outside the class, while others, including two
 * ReactivePropertySlim flags for binding, can be changed at run time by other code. The dfu-util
 * path is not stored but searched on every read, walking three candidate folders in turn.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Reactive.Bindings;

namespace F_WRITER_App;

/// <summary>
/// アプリ用 設定値を管理（シングルトン）
/// </summary>
internal class AppSetting
{
    private static AppSetting? _instance;
    /// <summary>
    /// Created on first access; that access also reads appsettings.json, so any file or parse
    /// exception surfaces from Instance.
    /// </summary>
    public static AppSetting Instance => _instance ??= new AppSetting();

    /// <summary>
    /// A relative name, so it resolves against Environment.CurrentDirectory at load time, not
    /// necessarily the executable's folder.
    /// </summary>
    private static readonly string FilePath = "appsettings.json";

    // debug
    public bool DEBUG_MODE { get; private set; } = true;

    /// <summary>
    /// installer version
    /// </summary>
    public string F_WRITER_INSTALLER_VERSION { get; private set; } = "0.0.1.0";

    /// <summary>
    /// software name
    /// </summary>
    public string F_WRITER_SOFTWARE_NAME { get; private set; } = "F-WRITER App";

    /// <summary>
    /// software version
    /// </summary>
    public Version F_WRITER_SOFTWARE_VERSION { get; private set; } = new Version("0.0.0.1");

    /// <summary>
    /// software copyright
    /// </summary>
    public string F_WRITER_SOFTWARE_COPYRIGHT { get; private set; } = "© 2026 Ixvomex Mivolix Corporation All rights reserved.";

    /// <summary>
    /// firmware version
    /// </summary>
    public string F_WRITER_FIRMWARE_VERSION { get; private set; } = "0.0.1.2";

    /// <summary>
    /// firmware file name
    /// </summary>
    public string F_WRITER_FIRMWARE_NAME { get; set; } = "firmware_0012.bin";
    public string FwriterAppManual_ja { get; private set; } = "ApplicationManual_ja.pdf";
    public string FwriterAppManual_en { get; private set; } = "ApplicationManual_en.pdf";

    // 一時ファイル保存用フォルダ
    public string FwriterTemporaryDirectoryPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", "F_WRITER_App") + Path.DirectorySeparatorChar;

    // download app url
    public Uri FwriterApp_url_ja { get; private set; } = new Uri("https://www.device-maker.example/ja/products/writer.html");
    public Uri FwriterApp_url_en { get; private set; } = new Uri("https://www.device-maker.example/en/products/writer.html");

    // Download arduino ide url
    public Uri Arduino_url { get; private set; } = new Uri("https://www.arduino.cc/en/software/");

    // download check url
    public Uri download_check_url { get; private set; } = new Uri("https://download.device-maker.example/dsc/YOUR_DOWNLOAD_ID/01/DriverUpdateInfo?PR=SW&LG2=JA&CTI=429");

    // dfu-util parameter
    public string DfuUtil_Arguments { get; set; } = "--device 0x2341:0x0069,:0x0369 -a0 -Q";

    // ハードウェアの接続
    public ReactivePropertySlim<bool> Hardware_enable { get; set; } = new ReactivePropertySlim<bool>(false);

    // 通信の有効化
    public ReactivePropertySlim<bool> NetworkConnect_enable { get; set; } = new ReactivePropertySlim<bool>(true);

    // 通信できない状態 (通信検索が失敗したとき)
    public bool OffLineMode_enable { get; set; } = false;

    // 古いファームウェアを使用する
    public bool OldFirmware_enable { get; set; } = false;

    // デバイス接続のタイムアウトを検知したか
    public bool HardwareConnectTimeoutOccurred { get; set; } = false;

    /// <summary>
    /// Private so Instance is the only way in; property initializers run before this body, so JSON
    /// values override the defaults above.
    /// </summary>
    private AppSetting()
    {
        // appsettings.jsonがあるなら上書きする
        this.LoadAppSettingsJson();
    }

    // Arduino Uno R4 Minima DFU Tool パス
    public string ArduinoUnoR4_DfuToolPath
    {
        get
        {
            // Searched anew on every get, which can walk large folder trees; an empty string,
            // never null, means dfu-util.exe was not found.
            string? path = FindDfuUtil();
            if (!string.IsNullOrEmpty(path))
                return path;

            return ""; // not found
        }
    }

    /// <summary>
    /// dfu-util検索
    /// </summary>
    /// <returns></returns>
    private static string? FindDfuUtil()
    {
        // 1. Current directoryから
        string? p = SearchFileRecursively(Environment.CurrentDirectory, "dfu-util.exe");
        // A copy under the working directory wins over any copy installed with the Arduino tools
        // searched next: first the IDE install under Programs, then the Arduino15 packages folder.
        if (p != null) return p;

        // 2. アーデュイーノ内
        p = SearchFileRecursively(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Arduino IDE"), "dfu-util.exe");
        if (p != null) return p;

        // 3. アーデュイーノ(v15)内を検索
        p = SearchFileRecursively(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Arduino15", "packages"), "dfu-util.exe");
        if (p != null) return p;

        // Null only when none of the three roots holds the file.
        return null;
    }

    private static string? SearchFileRecursively(string root, string filename)
    {
        // A missing root counts as not found instead of letting GetFiles throw.
        if (!Directory.Exists(root)) return null;

        // Any exception, such as one unreadable subfolder, discards the whole root and yields
        // null.
        try
        {
            // GetFiles builds the full list of matches across all subfolders before the loop takes
            // the first, so the whole tree is walked; which copy comes first follows GetFiles'
            // order.
            foreach (var f in Directory.GetFiles(root, filename, SearchOption.AllDirectories))
                return f;
        }
        catch { }

        return null;
    }

    public void LoadAppSettingsJson()
    {
        // No file means every default stays.
        if (!File.Exists(FilePath)) return;

        var json = File.ReadAllText(FilePath);
        if (json == null) return;

        // Default options are used, so property-name matching is case-sensitive, and malformed
        // JSON throws instead of returning null.
        var data = System.Text.Json.JsonSerializer.Deserialize<AppSettingsJson>(json, (JsonSerializerOptions)null);
        // Null when the JSON text is the literal null. Below, a SoftwareVersion that is not a
        // valid version string makes new Version throw, and any OfflineModeEnable or
        // OldFirmwareEnable other than 0 turns that mode on.
        if (data == null) return;

        // マニュアル
        if (data.Manual_ja != null)
            FwriterAppManual_ja = data.Manual_ja;

        // Each value is copied only when present, so keys absent from the JSON keep their
        // defaults.
        if (data.Manual_en != null)
            FwriterAppManual_en = data.Manual_en;

        // URLs
        if (Uri.TryCreate(data.AppUrl_ja, UriKind.Absolute, out var u) && u != null)
            FwriterApp_url_ja = u;
        
        // Uri.TryCreate returns false for a null or relative value, so a missing or non-absolute
        // URL keeps the previous one; u is reused for each URL.
        if (Uri.TryCreate(data.AppUrl_en, UriKind.Absolute, out u) && u != null)
            FwriterApp_url_en = u;

        if (Uri.TryCreate(data.ArduinoUrl, UriKind.Absolute, out u) && u != null)
            Arduino_url = u;
        
        if (Uri.TryCreate(data.DownloadCheckUrl, UriKind.Absolute, out u) && u != null)
            download_check_url = u;

        // バージョン情報
        if (data.InstallerVersion != null)
            F_WRITER_INSTALLER_VERSION = data.InstallerVersion;

        // ソフトウェアバージョン
        if (data.SoftwareVersion != null)
            F_WRITER_SOFTWARE_VERSION = new Version(data.SoftwareVersion);

        // ファームウェアバージョン
        if (data.FirmwareVersion != null)
            F_WRITER_FIRMWARE_VERSION = data.FirmwareVersion;

        // オフラインモード有効
        if (data.OfflineModeEnable == 0)
            OffLineMode_enable = false; // 機能無効
        else
            OffLineMode_enable = true; // 機能有効

        // 古いファームウェアの使用を有効にする
        if (data.OldFirmwareEnable == 0)
            OldFirmware_enable = false; // 機能無効
        else
            OldFirmware_enable = true; // 機能有効

        // ファームウェアファイル名
        if (data.FirmwareFileName != null)
            F_WRITER_FIRMWARE_NAME = data.FirmwareFileName;

        // DFU_UTilオプション
        if (data.DfuUtilArguments != null)
            DfuUtil_Arguments = data.DfuUtilArguments;
    }
}
