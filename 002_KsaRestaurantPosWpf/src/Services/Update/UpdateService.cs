/*
 * Checks a JSON manifest for a newer version, downloads a patch zip into local app data, and
 * applies it. Applying means launching a batch script that stops the app, extracts the zip over
 * the install folder and restarts it. CheckForUpdateAsync stores the manifest it read in
 * _lastManifest, and FetchUpdateAsync uses that for the patch URL and expected size. ApplyUpdate
 * needs the zip that FetchUpdateAsync left behind. Failures come back as anonymous objects with
 * status or ok fields instead of exceptions.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace KsaRestaurantPos.Wpf.Services.Update;

/// <summary>
/// Read case-insensitively from the manifest JSON; Size is in bytes and is shown as MB by dividing
/// by 1,048,576.
/// </summary>
public class ManifestInfo
{
    public string? Version { get; set; }
    public string? Channel { get; set; }
    public string? ReleaseDate { get; set; }
    public string? Name { get; set; }
    public string? Notes { get; set; }
    public string? PatchUrl { get; set; }
    public string? FullInstallerUrl { get; set; }
    public long Size { get; set; }
    public bool Mandatory { get; set; }
}

public class UpdateService
{
    public const string DefaultManifestUrl = "https://updates.example/downloads/ksa-update.json";
    public const string MirrorManifestUrl = "https://mirror.example/downloads/ksa-update.json";

    /// <summary>
    /// Prefers the informational version with any build metadata after '+' removed, so
    /// "2.4.1+abc123" becomes "2.4.1". Otherwise it uses Major.Minor.Build from the assembly
    /// version, and "0.0.0" on any failure.
    /// </summary>
    private static string ResolveVersion()
    {
        try
        {
            var asm = typeof(UpdateService).Assembly;
            var infoVer = (System.Attribute.GetCustomAttribute(asm, typeof(System.Reflection.AssemblyInformationalVersionAttribute)) as System.Reflection.AssemblyInformationalVersionAttribute)?.InformationalVersion ?? "";
            var plus = infoVer.IndexOf('+');
            if (plus > 0) infoVer = infoVer.Substring(0, plus);
            if (!string.IsNullOrWhiteSpace(infoVer)) return infoVer.Trim();
            var v = asm.GetName().Version;
            if (v != null) return $"{v.Major}.{v.Minor}.{v.Build}";
        }
        catch { }
        return "0.0.0";
    }

    public static readonly string CurrentVersion = ResolveVersion();
    /// <summary>
    /// Static initializers run in textual order, so CurrentVersion is already set when this name is
    /// built.
    /// </summary>
    public static readonly string DefaultPatchUrl = $"https://updates.example/downloads/ksa-update-patch-{CurrentVersion}.zip";

    private readonly HttpClient _http;
    private readonly string _updatesFolder;
    private ManifestInfo? _lastManifest;

    public UpdateService()
    {
        // One client serves both manifest checks and large patch downloads, which is why the
        // timeout is thirty minutes.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        _updatesFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroDexRestaurant", "updates");
        Directory.CreateDirectory(_updatesFolder);
    }

    /// <summary>
    /// Whether a downloaded patch waits in the updates folder for ApplyUpdate.
    /// </summary>
    public bool IsPatchReady => File.Exists(Path.Combine(_updatesFolder, "ksa-pos-patch.zip"));

    /// <summary>
    /// Only a failure on the default manifest URL falls back to the mirror; a custom URL that fails
    /// returns an error straight away. A manifest that parses and has a version is stored for
    /// FetchUpdateAsync, even when no update is available.
    /// </summary>
    public async Task<object> CheckForUpdateAsync(string? url = null)
    {
        string manifestUrl = !string.IsNullOrWhiteSpace(url) ? url.Trim() : DefaultManifestUrl;
        string json;

        try
        {
            json = await _http.GetStringAsync(manifestUrl);
        }
        catch (Exception ex)
        {
            if (manifestUrl == DefaultManifestUrl)
            {
                try
                {
                    json = await _http.GetStringAsync(MirrorManifestUrl);
                }
                catch
                {
                    return new { status = "error", why = "Could not reach update server: " + ex.Message, updateAvailable = false };
                }
            }
            else
            {
                return new { status = "error", why = "Could not fetch update manifest: " + ex.Message, updateAvailable = false };
            }
        }

        try
        {
            var manifest = JsonSerializer.Deserialize<ManifestInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
            {
                return new { status = "error", why = "Invalid update manifest format", updateAvailable = false };
            }

            _lastManifest = manifest;

            // An update is reported only for a strictly higher version; an equal or lower manifest
            // version counts as current.
            if (CompareVersions(manifest.Version, CurrentVersion) > 0)
            {
                return new
                {
                    status = "update",
                    updateAvailable = true,
                    version = manifest.Version,
                    currentVersion = CurrentVersion,
                    notes = manifest.Notes ?? "Maintenance and security patch.",
                    patchUrl = manifest.PatchUrl,
                    size = manifest.Size > 0 ? $"{(manifest.Size / 1048576.0):F1} MB" : "Lightweight Patch",
                    releaseDate = manifest.ReleaseDate ?? DateTime.UtcNow.ToString("yyyy-MM-dd")
                };
            }
            else
            {
                return new
                {
                    status = "current",
                    updateAvailable = false,
                    version = CurrentVersion,
                    currentVersion = CurrentVersion,
                    notes = "Your system is up to date.",
                    patchUrl = manifest.PatchUrl ?? DefaultPatchUrl,
                    message = $"You are running the latest version of FenroDex (v{CurrentVersion})."
                };
            }
        }
        catch (Exception ex)
        {
            return new { status = "error", why = "Error parsing manifest: " + ex.Message, updateAvailable = false };
        }
    }

    /// <summary>
    /// Picks the URL in this order: the argument, the last manifest's patch URL, the result of a
    /// new check if none was made, and finally DefaultPatchUrl. The download streams in 80 KB
    /// chunks and reports progress as (percent, bytes done, total or -1, speed label).
    /// </summary>
    public async Task<object> FetchUpdateAsync(string? patchUrl = null, Action<double, long, long, string>? onProgress = null)
    {
        string url = !string.IsNullOrWhiteSpace(patchUrl) ? patchUrl :
                     (_lastManifest?.PatchUrl ?? "");

        if (string.IsNullOrWhiteSpace(url))
        {
            if (_lastManifest == null)
            {
                try { await CheckForUpdateAsync(); } catch { }
            }
            url = _lastManifest?.PatchUrl ?? DefaultPatchUrl;
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            return new { ok = false, error = "No patch download URL available." };
        }

        string localFile = Path.Combine(_updatesFolder, "ksa-pos-patch.zip");
        try
        {
            // A previous patch is removed first, so an old file is never mistaken for the new
            // download.
            try { if (File.Exists(localFile)) File.Delete(localFile); } catch { }

            onProgress?.Invoke(0, 0, -1, "Connecting…");

            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // Uses Content-Length, then the manifest size, then -1; with -1 the reported percent
            // stays 0 until the final report.
            long total = response.Content.Headers.ContentLength ?? _lastManifest?.Size ?? -1;

            using var input = await response.Content.ReadAsStreamAsync();
            using var output = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

            var buffer = new byte[81920];
            long downloaded = 0;
            int read;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long lastReport = 0;

            while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await output.WriteAsync(buffer, 0, read);
                downloaded += read;

                // Reports at most about once every 120 ms, plus once when the byte count reaches a
                // known total. The speed is an average since the start; for example, 10 MB in 4
                // seconds reads "2.5 MB/s".
                if (onProgress != null && (sw.ElapsedMilliseconds - lastReport > 120 || (total > 0 && downloaded == total)))
                {
                    lastReport = sw.ElapsedMilliseconds;
                    double pct = total > 0 ? Math.Min(100.0, (downloaded * 100.0) / total) : 0;
                    // The 0.1-second floor keeps the first report from dividing by zero.
                    double secs = Math.Max(0.1, sw.ElapsedMilliseconds / 1000.0);
                    double mbps = (downloaded / 1048576.0) / secs;
                    string speedLabel = $"{mbps:F1} MB/s";
                    onProgress(pct, downloaded, total, speedLabel);
                }
            }

            // Closing flushes the file, so the FileInfo below reads the final length.
            output.Close();
            onProgress?.Invoke(100, downloaded, downloaded, "Complete");

            var fi = new FileInfo(localFile);
            return new
            {
                ok = true,
                status = "ready",
                filePath = localFile,
                size = fi.Length,
                sizeMb = $"{(fi.Length / 1048576.0):F1} MB"
            };
        }
        catch (Exception ex)
        {
            // Removes a partial download so that IsPatchReady does not report a truncated archive.
            try { if (File.Exists(localFile)) File.Delete(localFile); } catch { }
            return new { ok = false, error = "Failed to download patch: " + ex.Message };
        }
    }

    /// <summary>
    /// Requires the downloaded zip. It decides on elevation by trying to write into the app folder,
    /// then writes a batch script to the temp folder and starts it through cmd. It then shuts the
    /// WPF application down on the UI thread. The script kills the app, its companion executable
    /// and WebView2 until they are gone, clears read-only flags, extracts with tar or else
    /// Expand-Archive, relaunches both executables, and deletes the zip.
    /// </summary>
    public object ApplyUpdate()
    {
        try
        {
            string localFile = Path.Combine(_updatesFolder, "ksa-pos-patch.zip");
            if (!File.Exists(localFile))
            {
                return new { ok = false, error = "Update patch archive not found on disk. Please fetch update first." };
            }

            string appFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            string exeOfApp = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? Path.Combine(appFolder, "KsaRestaurantPos.Wpf.exe");

            bool requireElevation = false;
            try
            {
                // A random file name keeps the probe from clashing with existing files; any write
                // or delete failure means elevation is needed.
                string testFile = Path.Combine(appFolder, ".write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(testFile, "write-test");
                File.Delete(testFile);
            }
            catch
            {
                requireElevation = true;
            }

            // Single quotes are doubled because these paths sit inside single-quoted PowerShell
            // literals in the script; the cmd and tar lines use the raw paths in double quotes.
            string psLocalFile = localFile.Replace("'", "''");
            string psAppFolder = appFolder.Replace("'", "''");

            string scriptPath = Path.Combine(Path.GetTempPath(), "apply-ksa-update.bat");
            // Doubled braces stay literal in this interpolated string. The PowerShell step after
            // extraction turns off bidirectional support for each installed printer whose port
            // starts with USB or ESDPRT.
            string script = $@"@echo off
setlocal EnableDelayedExpansion
color 1F
title FenroDex - Installing Software Update...
cls
echo ==============================================================================
echo                      FenroDex - Software Updater                  
echo ==============================================================================
echo.
echo [1/3] Closing running POS instances...
taskkill /F /IM KsaRestaurantPos.Wpf.exe >nul 2>&1
taskkill /F /IM TormeVo.exe >nul 2>&1
taskkill /F /IM msedgewebview2.exe >nul 2>&1
timeout /t 2 /nobreak >nul

:WAIT_SHUTDOWN
tasklist /FI ""IMAGENAME eq KsaRestaurantPos.Wpf.exe"" 2>nul | find /I ""KsaRestaurantPos.Wpf.exe"" >nul
if %errorlevel% equ 0 (
    echo Waiting for POS to close...
    taskkill /F /IM KsaRestaurantPos.Wpf.exe >nul 2>&1
    taskkill /F /IM TormeVo.exe >nul 2>&1
    taskkill /F /IM msedgewebview2.exe >nul 2>&1
    timeout /t 1 /nobreak >nul
    goto WAIT_SHUTDOWN
)

:: Clear read-only flags from app directory if present
attrib -R ""{appFolder}\*.*"" /S /D >nul 2>&1

echo.
echo [2/3] Extracting update archive to:
echo       {appFolder}
echo.
echo Please wait, extracting files...

set ""EXTRACT_SUCCESS=0""

where tar >nul 2>&1
if %errorlevel% equ 0 (
    echo Using high-speed tar unpacker...
    tar -xf ""{localFile}"" -C ""{appFolder}""
    if !errorlevel! equ 0 set ""EXTRACT_SUCCESS=1""
)

if ""!EXTRACT_SUCCESS!"" neq ""1"" (
    echo Using PowerShell archive extractor...
    powershell -NoProfile -ExecutionPolicy Bypass -Command ""Expand-Archive -LiteralPath '{psLocalFile}' -DestinationPath '{psAppFolder}' -Force""
    if !errorlevel! equ 0 set ""EXTRACT_SUCCESS=1""
)

if ""!EXTRACT_SUCCESS!"" neq ""1"" (
    echo.
    echo ==============================================================================
    echo [ERROR] Failed to extract update patch archive!
    echo Error code: %errorlevel%
    echo ==============================================================================
    echo.
    pause
    exit /b 1
)

echo.
echo [3/3] Update installed successfully!
powershell -NoProfile -ExecutionPolicy Bypass -Command ""Get-ChildItem 'HKLM:\SYSTEM\CurrentControlSet\Control\Print\Printers' -ErrorAction SilentlyContinue | ForEach-Object {{ $p = (Get-ItemProperty $_.PSPath -Name Port -ErrorAction SilentlyContinue).Port; if ($p -like 'USB*' -or $p -like 'ESDPRT*') {{ $q = [char]34; Start-Process rundll32.exe -ArgumentList ('printui.dll,PrintUIEntry /Xs /n ' + $q + $_.PSChildName + $q + ' attributes -EnableBidi') -WindowStyle Hidden -Wait }} }}"" >nul 2>&1
start """" ""{Path.Combine(appFolder, "TormeVo.exe")}"" --background
echo Launching updated application...
start """" ""{exeOfApp}""
timeout /t 2 /nobreak >nul
del ""{localFile}"" >nul 2>&1
exit
";
            File.WriteAllText(scriptPath, script);

            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c \"" + scriptPath + "\"",
                CreateNoWindow = false,
                UseShellExecute = true
            };

            if (requireElevation)
            {
                startInfo.Verb = "runas";
            }

            try
            {
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception wex)
            {
                // Declining the UAC prompt raises Win32Exception; the app keeps running and the
                // patch stays on disk.
                return new { ok = false, error = "Update canceled or elevation denied: " + wex.Message };
            }

            // Shutdown must run on the dispatcher thread. The script's wait loop kills the process
            // if it has not exited by the time extraction starts.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                System.Windows.Application.Current.Shutdown();
            });

            return new { ok = true, restarting = true };
        }
        catch (Exception ex)
        {
            return new { ok = false, error = "Failed to apply update: " + ex.Message };
        }
    }

    /// <summary>
    /// Strips a leading v, splits on dots, and compares each part as an integer, treating missing
    /// or non-numeric parts as 0. For example, "1.10" against "1.9.5" is positive because 10 &gt;
    /// 9, and "1.2" against "1.2.0" is 0. On an exception it falls back to a case-insensitive
    /// string comparison.
    /// </summary>
    private static int CompareVersions(string vA, string vB)
    {
        try
        {
            var partsA = vA.TrimStart('v', 'V').Split('.');
            var partsB = vB.TrimStart('v', 'V').Split('.');
            int length = Math.Max(partsA.Length, partsB.Length);
            for (int i = 0; i < length; i++)
            {
                int numA = (i < partsA.Length && int.TryParse(partsA[i], out int valA)) ? valA : 0;
                int numB = (i < partsB.Length && int.TryParse(partsB[i], out int valB)) ? valB : 0;
                if (numA != numB) return numA.CompareTo(numB);
            }
            return 0;
        }
        catch
        {
            return string.Compare(vA, vB, StringComparison.OrdinalIgnoreCase);
        }
    }
}
