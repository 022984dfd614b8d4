/*
 * Checks for and installs updates from raw files in a public GitHub repository, on the branch
 * chosen by UpdateChannel. CheckAsync fetches update.json into Info. Callers compare Info.version
 * with CurrentVersion through IsNewer, then call DownloadAndApplyAsync. That method streams the
 * new executable next to the running one, checks it, and starts a hidden batch script that waits
 * for this process to exit before swapping the files. Network and parse failures come back as null
 * or false, not as exceptions.
 */
using System.Net.Http;
using System.Text.Json;

namespace GEO_DASH.Update;

/// <summary>
/// Обновление без GitHub Releases: файлы лежат прямо в репозитории, который и так открыт —
/// значит никаких прав, паролей и входов в GitHub. Берём их по raw-ссылке.
/// </summary>
public static class Updater
{
    /// <summary>
    /// One client is shared by every request; it bypasses proxies and has a five-minute timeout.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromMinutes(5), };
    /// <summary>
    /// Drops build metadata after '+'; for example, "1.3.0+abc" becomes "1.3.0".
    /// </summary>
    public static string CurrentVersion => Application.ProductVersion.Split('+')[0];

    public static async Task<Info?> CheckAsync()
    {
        try
        {
            var url = $"{AppConfig.RawBase}/update.json";
            var json = await Http.GetStringAsync(url);
            return JsonSerializer.Deserialize<Info>(json);
        }
        catch { return null; }
    }

    /// <summary>
    /// An empty remote version is never newer. If either side fails to parse, any textual
    /// difference counts as an update.
    /// </summary>
    public static bool IsNewer(string remote, string local)
    {
        if (string.IsNullOrWhiteSpace(remote)) return false;
        try
        {
            var r = Version.Parse(Normalize(remote));
            var l = Version.Parse(Normalize(local));
            return r > l;
        }
        catch { return remote != local; }
    }

    static string Normalize(string v)
    {
        // Example: "v1.3" loses its prefix, splits into ["1","3"] and is padded to "1.3.0".
        // Anything past four parts is cut, since Version accepts at most four.
        var parts = v.Trim().TrimStart('v', 'V').Split('.');
        while (parts.Length < 3) parts = parts.Append("0").ToArray();     // "1.3" -> "1.3.0"
        return string.Join('.', parts.Take(4));
    }

    public static async Task<bool> DownloadAndApplyAsync(Info info, IProgress<string>? prog = null, IProgress<double>? percent = null)
    {
        try
        {
            // An empty exe field falls back to download/GEO_DASH.exe under the current channel's
            // raw base.
            var url = string.IsNullOrEmpty(info.exe) ? $"{AppConfig.RawBase}/download/GEO_DASH.exe" : info.exe;
            prog?.Report("Скачиваю обновление…");
            var exePath = Environment.ProcessPath ?? Application.ExecutablePath;
            var dir = Path.GetDirectoryName(exePath)!;
            // The running executable cannot be overwritten in place, so the download goes to a
            // side file that the batch script moves over it later.
            var newPath = Path.Combine(dir, "GEO DASH.new.exe");
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!resp.IsSuccessStatusCode) { prog?.Report("Сервер обновлений ответил " + (int)resp.StatusCode); return false; }
                // Without a Content-Length header, total stays 0, and only the final 100% is
                // reported.
                var total = resp.Content.Headers.ContentLength ?? 0L; long done = 0;
                using var src = await resp.Content.ReadAsStreamAsync();
                using (var dst = new FileStream(newPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buf = new byte[256 * 1024]; int n; var last = DateTime.MinValue;
                    while ((n = await src.ReadAsync(buf)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n)); done += n;
                        if (total > 0)
                        {
                            // Limits progress reports to roughly one per 120 ms, so the UI is not
                            // flooded for every buffer.
                            if ((DateTime.UtcNow - last).TotalMilliseconds > 120)
                            {
                                // Example: 5 MB done of 20 MB gives p = 0.25, shown as 25% (5.0 of
                                // 20.0 MB).
                                last = DateTime.UtcNow; var p = (double)done / total;
                                percent?.Report(p);
                                prog?.Report($"Скачиваю обновление… {p * 100:0}%  ({done / 1048576.0:0.0} из {total / 1048576.0:0.0} МБ)");
                            }
                        }
                    }
                }
                percent?.Report(1.0);
            }
            var downloaded = new FileInfo(newPath);
            // Anything under 1,000,000 bytes counts as broken and is deleted.
            if (!downloaded.Exists || downloaded.Length < 1_000_000) { prog?.Report("Файл обновления повреждён"); try { File.Delete(newPath); } catch { } return false; }
            // проверяем, что это настоящий EXE, а не страничка-ошибка
            { using var sig = File.OpenRead(newPath); if (sig.ReadByte() != 'M' || sig.ReadByte() != 'Z') { prog?.Report("Скачался не тот файл — обновление отменено"); sig.Close(); try { File.Delete(newPath); } catch { } return false; } }
            prog?.Report("Готовлю замену файла…");
            var bat = Path.Combine(Path.GetTempPath(), "geodash_update.bat");
            // The script switches the console to UTF-8 for the Cyrillic message. It then checks
            // each second whether a process with the exe's file name is still listed, moves the
            // new file over the old one, restarts it, and deletes itself through %~f0.
            await File.WriteAllTextAsync(bat,
                "@echo off\r\nchcp 65001 >nul\r\necho Обновление GEO DASH...\r\n" +
                 ":wait\r\ntimeout /t 1 /nobreak >nul\r\n" +
                 $"tasklist /fi \"imagename eq {Path.GetFileName(exePath)}\" | find /i \"{Path.GetFileName(exePath)}\" >nul && goto wait\r\n" +
                $"move /y \"{newPath}\" \"{exePath}\" >nul\r\n" +
                $"start \"\" \"{exePath}\"\r\ndel \"%~f0\"\r\n");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = bat, CreateNoWindow = true, UseShellExecute = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
            // True means only that the script started; the swap waits until every process with
            // that exe name has exited.
            return true;
        }
        catch (Exception ex) { prog?.Report("Ошибка обновления: " + ex.Message); return false; }
    }

    /// <summary>
    /// Always uses the main branch, unlike RawBase, which follows UpdateChannel.
    /// </summary>
    public static string CurlInstallCommand =>
        $"curl -fsSL \"https://raw.githubusercontent.com/{AppConfig.GitHubOwner}/{AppConfig.GitHubRepo}/main/{Uri.EscapeDataString(AppConfig.GitHubDir)}/install.sh\" | sudo bash";

    /// <summary>
    /// The lower-case property names match the keys in update.json, since the default serializer
    /// matches names case-sensitively.
    /// </summary>
    public class Info
    {
        public string version { get; set; } = "";
        public string exe { get; set; } = "";
        public string apk { get; set; } = "";
        public string notes { get; set; } = "";
        public string date { get; set; } = "";
    }
}
