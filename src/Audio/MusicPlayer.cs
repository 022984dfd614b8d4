using System;
using System.IO;
using System.Threading.Tasks;
using GEO_DASH.Net;
using NAudio.Wave;

namespace GEO_DASH.Audio;

/// <summary>Фоновый плеер музыки (mp3) на NAudio. Кэширует файлы локально: .../songs/{id}.mp3</summary>
public static class MusicPlayer
{
    static IWavePlayer? _out;
    static AudioFileReader? _reader;
    static int _currentId = -1;
    public static float Volume = 0.8f;
    public static bool Enabled = true;

    public static int CurrentId => _currentId;
    public static string CacheDir => AppConfig.MusicDir;
    public static string CachePath(int id) => Soundtrack.IsBuiltIn(id) ? Soundtrack.PathOf(id)
        : Path.Combine(CacheDir, id + ".mp3");

    public static bool IsCached(int id)
    {
        var p = CachePath(id);
        // Files of 4096 bytes or less count as not cached, so a truncated or empty download is
        // fetched again instead of being played.
        return File.Exists(p) && new FileInfo(p).Length > 4096;
    }

    /// <summary>Скачать в кэш, если ещё нет. Возвращает путь к файлу или null.</summary>
    public static async Task<string?> EnsureAsync(int id, IProgress<string>? prog = null)
    {
        // Built-in ids are resolved by Soundtrack before the id <= 0 check, so that check only
        // turns away non-built-in ids.
        if (Soundtrack.IsBuiltIn(id)) return await Task.Run(() => Soundtrack.Ensure(id, prog));
        if (id <= 0) return null;
        var path = CachePath(id);
        if (IsCached(id)) return path;
        prog?.Report($"Скачиваю трек #{id}…");
        try
        {
            var bytes = await ApiClient.DownloadSongAsync(id);
            // Responses under 4096 bytes are rejected with the same threshold IsCached uses, so
            // nothing is written that would later count as cached.
            if (bytes == null || bytes.Length < 4096) { LastError = "Трек не найден на сервере"; return null; }
            await File.WriteAllBytesAsync(path, bytes);
            return path;
        }
        catch (Exception e) { LastError = e.Message; if (File.Exists(path)) try { File.Delete(path); } catch { } return null; }
    }

    public static async Task<bool> PlayAsync(int id, double startSec = 0, double volume = 1, bool loop = true)
    {
        // When disabled, the current track keeps playing; only a new start is refused.
        if (!Enabled) return false;
        // An id of zero or below that is not a built-in track stops whatever is playing, so it
        // also serves as a "no music" request.
        if (id <= 0 && !Soundtrack.IsBuiltIn(id)) { Stop(); return false; }
        var path = await EnsureAsync(id);
        if (path == null) return false;
        return PlayFile(path, startSec, volume, loop, id);
    }

    /// <summary>Играть файл напрямую (без API).</summary>
    public static bool PlayFile(string path, double startSec, double volume, bool loop, int id = -1)
    {
        try
        {
            // The previous output and reader are disposed first, since the static fields hold only
            // one track at a time.
            Stop();
            // The per-call volume is scaled by the global Volume and clamped; e.g. 1.0 × 0.8 gives
            // 0.8.
            _reader = new AudioFileReader(path) { Volume = (float)Math.Clamp(volume * Volume, 0, 1) };
            // Start offsets at or beyond the track length are ignored and playback starts from
            // zero.
            if (startSec > 0 && startSec < _reader.TotalTime.TotalSeconds) _reader.CurrentTime = TimeSpan.FromSeconds(startSec);
            _out = new WaveOutEvent { DesiredLatency = 150 };
            _out.Init(_reader);
            _out.PlaybackStopped += (s, _) =>
            {
                // Looping restarts from this handler; after Stop the reader is null, so a
                // deliberate stop does not restart the track, and an output that was replaced by a
                // newer track (its event can arrive late) leaves that track alone.
                if (loop && _reader != null && s == _out) { try { _reader.Position = 0; _out?.Play(); } catch { } }
            };
            _out.Play(); _currentId = id;
            return true;
        }
        catch (Exception e) { LastError = e.Message; return false; }
    }
    public static string LastError = "";

    public static void Stop()
    {
        try { _out?.Stop(); _out?.Dispose(); } catch { }
        try { _reader?.Dispose(); } catch { }
        _out = null; _reader = null; _currentId = -1;
    }
    public static void Pause() { try { _out?.Pause(); } catch { } }
    public static void Resume() { try { _out?.Play(); } catch { } }
    /// <summary>
    /// Sets the reader volume to the global value alone, dropping any per-call factor given to
    /// PlayFile.
    /// </summary>
    public static void SetVolume(double v) { Volume = (float)Math.Clamp(v, 0, 1); try { if (_reader != null) _reader.Volume = Volume; } catch { } }
    /// <summary>Перемотать музыку на позицию (сек).</summary>
    public static void Seek(double sec) { try { if (_reader != null && sec >= 0 && sec < _reader.TotalTime.TotalSeconds) _reader.CurrentTime = TimeSpan.FromSeconds(sec); } catch { } }
    public static double PositionSec => _reader?.CurrentTime.TotalSeconds ?? 0;
    public static double LengthSec => _reader?.TotalTime.TotalSeconds ?? 0;
    public static bool Playing => _out?.PlaybackState == PlaybackState.Playing;
}
