/*
 * Checks a remote version manifest against the build string compiled into the game and, on
 * request, installs the newer build. The caller runs CheckAsync first, and its reply in OnVersion
 * stores the latest version and the package URLs. StartUpdate relies on those stored URLs, so it
 * reports that no package exists until a check has been parsed. On Android it opens the package
 * link in the browser. Elsewhere it downloads a zip beside the executable, reports progress from
 * _Process, asks the player to confirm, then writes a batch script that waits for this process to
 * exit, unpacks the zip over the install folder and relaunches the game.
 */
using Godot;
using System.Text;

namespace QubeQraft.UI;

/// Sprawdza serwer aktualizacji i instaluje aktualizację.
/// Na desktopie pobiera nową paczkę do folderu instalacji i restartuje grę
/// (bat czeka na zamknięcie starego procesu, PowerShell podmienia pliki i gra
/// uruchamia się na nowo). Na androidzie otwiera przeglądarkę
/// z linkiem do APK (użytkownik robi upgrade przez PackageInstallera).
public partial class UpdateChecker : Node
{
    const string VersionUrl = "https://updates.example/qq/version.json";
    HttpRequest _http;
    /// <summary>
    /// OnVersion fills these, and StartUpdate reads the URL for the current platform, so all three
    /// stay null until a reply has been parsed.
    /// </summary>
    string _winUrl, _apkUrl, _latest;
    /// <summary>
    /// Set only once a download request has started and cleared in OnDownloaded, so _Process
    /// reports progress only while a download runs.
    /// </summary>
    bool _downloading;
    HttpRequest _dl;
    /// Pokazuje komunikat: (tekst, jestAktualizacja).
    public event System.Action<string, bool> StatusChanged;
    /// Postęp pobierania 0..1 (-1 = nieznany rozmiar) gdy dostępna aktualizacja.
    public event System.Action<float> DownloadProgress;
    /// Wołane tuż przed restartem.
    public static System.Action BeforeRestart;

    // Build identity — porównywany z wersją podaną przez serwer.
    const string LocalBuild = "43a427c · 2026-07-13 11:41";

    public override void _Ready()
    {
        // The 8-second timeout arrives in OnVersion as a non-success result, so a slow server ends
        // in the offline message instead of a check that never finishes.
        _http = new HttpRequest { Timeout = 8 };
        AddChild(_http);
        _http.RequestCompleted += OnVersion;
    }

    public void CheckAsync()
    {
        // _http is created in _Ready, so this needs the node to be in the tree first; a non-Ok
        // return means the request never started and OnVersion will not run for it.
        var err = _http.Request(VersionUrl, null, HttpClient.Method.Get, "");
        if (err != Error.Ok) StatusChanged?.Invoke("serwer aktualizacji offline — spróbuj później", false);
    }

    void OnVersion(long result, long code, string[] headers, byte[] body)
    {
        if (result != (long)HttpRequest.Result.Success || code != 200 || body == null)
        { StatusChanged?.Invoke("serwer aktualizacji offline — spróbuj później", false); return; }
        try
        {
            // The byte order mark is trimmed so the parser sees the JSON from its first character.
            var j = Json.ParseString(Encoding.UTF8.GetString(body).TrimStart('\uFEFF')).AsGodotDictionary();
            var isAndroid = OS.GetName() == "Android";
            var ver = isAndroid
                ? (j.TryGetValue("apk_version", out var a) ? a.AsString() : null)
                : (j.TryGetValue("win_version", out var b) ? b.AsString() : null);
            // Example: on Windows, a manifest with an empty win_version and version "abc" gives
            // _latest "abc"; with neither key present, _latest stays null and the next check
            // reports offline.
            _latest = !string.IsNullOrEmpty(ver) ? ver
                : (j.TryGetValue("version", out var v) ? v.AsString() : null);  // fallback do starego schematu
            _winUrl = j.TryGetValue("win_url", out var w) ? w.AsString() : null;
            _apkUrl = j.TryGetValue("apk_url", out var ap) ? ap.AsString() : null;
        }
        catch { StatusChanged?.Invoke("serwer aktualizacji offline — spróbuj później", false); return; }

        if (string.IsNullOrEmpty(_latest))
        { StatusChanged?.Invoke("serwer aktualizacji offline — spróbuj później", false); return; }
        // This is exact string inequality, not an ordering, so any server string different from
        // LocalBuild counts as an update.
        var has = _latest != LocalBuild;
        StatusChanged?.Invoke(has ? "dostępna aktualizacja: " + _latest : "masz aktualną wersję", has);
    }

    public void StartUpdate()
    {
        if (OS.GetName() == "Android")
        {
            var url = _apkUrl;
            if (string.IsNullOrEmpty(url)) { StatusChanged?.Invoke("brak paczki dla tej platformy", false); return; }
            // On Android nothing is downloaded or restarted here; the browser and the system
            // installer take over.
            OS.ShellOpen(url);
            StatusChanged?.Invoke("pobieranie w przeglądarce — potwierdź instalację", false);
            return;
        }
        if (string.IsNullOrEmpty(_winUrl)) { StatusChanged?.Invoke("brak paczki dla tej platformy", false); return; }
        StatusChanged?.Invoke("pobieram aktualizację…", false);
        var installDir = OS.GetExecutablePath().GetBaseDir();
        var zipPath = installDir.PathJoin("_update.zip");
        // Timeout 0 disables the limit, and the body streams straight into zipPath instead of
        // memory.
        _dl = new HttpRequest { DownloadFile = zipPath, Timeout = 0 };  // brak timeoutu — duży plik na wolnym łączu
        AddChild(_dl);
        // The lambda carries installDir and zipPath through to the install step; the headers and
        // body are dropped because the payload is already on disk.
        _dl.RequestCompleted += (res, code, h, b) => OnDownloaded(res, code, installDir, zipPath);
        var err = _dl.Request(_winUrl, null, HttpClient.Method.Get, "");
        if (err != Error.Ok) { StatusChanged?.Invoke("nie udało się rozpocząć pobierania", false); return; }
        _downloading = true;
    }

    public override void _Process(double delta)
    {
        if (!_downloading || _dl == null) return;
        var total = _dl.GetBodySize();
        var got = _dl.GetDownloadedBytes();
        // Example: 2,500,000 of 10,000,000 bytes gives 0.25; when the response has no known
        // length, the body size is not positive and listeners get -1.
        DownloadProgress?.Invoke(total > 0 ? Mathf.Clamp((float)got / total, 0f, 1f) : -1f);
    }

    void OnDownloaded(long result, long code, string installDir, string zipPath)
    {
        _downloading = false;
        // Progress is pushed to 1 even on failure, so a progress display ends before the status
        // message arrives.
        DownloadProgress?.Invoke(1f);
        if (result != (long)HttpRequest.Result.Success || code != 200)
        { StatusChanged?.Invoke("pobieranie nie powiodło się — spróbuj później", false); return; }
        var dlg = new ConfirmationDialog
        {
            Title = "Aktualizacja gotowa",
            DialogText = "Pobrano nową wersję. Zrestartować grę teraz, żeby ją zainstalować?\nGra zamknie się i uruchomi ponownie.",
            OkButtonText = "Zrestartuj teraz",
            CancelButtonText = "Później",
            ProcessMode = ProcessModeEnum.Always,
        };
        dlg.Confirmed += () => InstallAndRestart(installDir, zipPath);
        dlg.Canceled += () =>
        {
            StatusChanged?.Invoke("aktualizacja pobrana — zrestartuj grę, gdy zechcesz", false);
            dlg.QueueFree();
        };
        AddChild(dlg);
        dlg.PopupCentered();
    }

    // Zapisuje bat i zamyka grę. Bat czeka aż PID zniknie,
    // PowerShell rozpakowuje paczkę nad katalogiem, start ponownie,
    // bat kasuje się sam.
    void InstallAndRestart(string installDir, string zipPath)
    {
        // This hook runs before the script is written, so it fires even when the write below
        // fails.
        BeforeRestart?.Invoke();
        var pid = OS.GetProcessId();
        var exe = OS.GetExecutablePath();
        var batPath = installDir.PathJoin("_update.bat");
        // The loop checks tasklist for this PID and uses ping as a roughly one-second sleep until
        // the game has exited. Only then are the files replaced, the zip deleted and the
        // executable started, and %~f0 deletes the script itself.
        var lines = "@echo off\r\n"
            + "echo Aktualizacja Tordavio...\r\n"
            + ":wait\r\n"
            + $"tasklist /fi \"PID eq {pid}\" | find \"{pid}\" >nul && (ping -n 2 127.0.0.1 >nul & goto wait)\r\n"
            + $"powershell -NoProfile -Command \"Expand-Archive -LiteralPath '{PsSingleQuoted(zipPath)}'"
            + $" -DestinationPath '{PsSingleQuoted(installDir)}' -Force\"\r\n"
            + "del \"" + zipPath + "\"\r\n"
            + "start \"\" \"" + exe + "\"\r\n"
            + "del \"%~f0\"\r\n";
        using (var f = FileAccess.Open(batPath, FileAccess.ModeFlags.Write))
        {
            // On failure the game keeps running and the downloaded zip stays in the install
            // folder.
            if (f == null) { StatusChanged?.Invoke("nie udało się zapisać aktualizatora", false); return; }
            f.StoreString(lines);
        }
        var batFsPath = ProjectSettings.GlobalizePath(batPath);
        // cmd runs without blocking, and quitting right after lets the script's wait loop see the
        // PID disappear.
        OS.CreateProcess("cmd.exe", new[] { "/c", "\"" + batFsPath + "\"" }, false);
        GetTree().Quit();
    }

    // Single-quoted w PowerShellu — '' znaczy literał '.
    static string PsSingleQuoted(string path) => path?.Replace("'", "''") ?? "";
}
