/*
 * Records the raw text a Link receives into a timestamped log for as long as the capture is
 * active. The constructor subscribes to RawReceived. OnRaw splits incoming chunks into lines and
 * stamps each with its chunk's UTC time. Mark adds "#" cue lines showing elapsed seconds. One lock
 * guards the shared builders, since the event can arrive on another thread. Finish can end the
 * capture only once: it flushes any partial line, unsubscribes, and writes a header, the snapshot
 * report and the timeline to root/DOC/LOG, then returns the file path. Dispose stops the capture
 * without writing anything.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalsaLia {
public sealed class TimedDiagnosticCapture : IDisposable {
    /// <summary>
    /// 32 × 1024 × 1024 characters in total.
    /// </summary>
    const int MaxCharacters = 33554432;
    readonly Link link; readonly object gate = new object(); readonly StringBuilder lines = new StringBuilder();
    readonly StringBuilder pending = new StringBuilder(); readonly Stopwatch clock = Stopwatch.StartNew();
    readonly DateTime started = DateTime.UtcNow; bool active = true, truncated;
    public TimedDiagnosticCapture(Link source) {
        if (source == null || !source.Opened) throw new InvalidOperationException("Connection is not open.");
        // The START cue is written after subscribing, so data arriving right away still follows it
        // in the log.
        link = source; link.RawReceived += OnRaw; Mark("START");
    }
    public double ElapsedSeconds { get { return clock.Elapsed.TotalSeconds; } }
    public bool ConnectionOpen { get { return link.Opened; } }
    public void Mark(string phase) {
        lock (gate) { if (active) lines.Append("# ").Append(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)).Append(" +").Append(clock.Elapsed.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture)).Append("s ").Append(phase).Append("\r\n"); }
    }
    void OnRaw(DateTime utc, string chunk) {
        lock (gate) {
            // Once truncation happens, all later data is dropped for the rest of the capture.
            if (!active || truncated) return;
            foreach (char c in chunk) {
                if (c == '\n') {
                    // Keeps 64 characters for the timestamp and separators; if the line would go
                    // over the limit, the capture stops instead of writing part of it.
                    if (lines.Length + pending.Length + 64 > MaxCharacters) { truncated = true; pending.Clear(); break; }
                    // Every line in a chunk gets that chunk's time, and a trailing CR is removed,
                    // so CRLF and LF endings both produce one line.
                    lines.Append(utc.ToString("O", CultureInfo.InvariantCulture)).Append('\t').Append(pending.ToString().TrimEnd('\r')).Append("\r\n"); pending.Clear();
                } else if (pending.Length < 8192) pending.Append(c);
                else { truncated = true; pending.Clear(); break; }
            }
        }
    }
    public string Finish(string root, InfoSnapshot snapshot) {
        string raw;
        lock (gate) {
            // Also throws after Dispose, since Dispose clears active as well.
            if (!active) throw new InvalidOperationException("Capture already ended.");
            active = false; clock.Stop();
            // A partial line with no newline yet is kept, stamped with the current time.
            if (pending.Length > 0) lines.Append(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)).Append('\t').Append(pending.ToString()).Append("\r\n");
            lines.Append("# ").Append(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)).Append(" END\r\n");
            if (truncated) lines.Append("# CAPTURE TRUNCATED: 32 MiB limit reached\r\n");
            raw = lines.ToString();
        }
        // Unsubscribing happens outside the lock.
        link.RawReceived -= OnRaw;
        string dir = Path.Combine(root, "DOC", "LOG"); Directory.CreateDirectory(dir);
        // The file name uses local time down to milliseconds, while the log contents use UTC.
        string path = Path.Combine(dir, "TX_TIME_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".txt");
        string header = "TIMED TX TIME CAPTURE\r\nSTART UTC: " + started.ToString("O", CultureInfo.InvariantCulture) +
            "\r\nDURATION: " + clock.Elapsed.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture) + " s" +
            "\r\nPTT: operator controlled; cues are timestamps, not confirmed radio state.\r\n\r\n";
        File.WriteAllText(path, header + snapshot.Report() + "\r\n\r\nFULL TIMELINE (UTC and received frames)\r\n" + raw, Encoding.UTF8);
        return path;
    }
    public void Dispose() { lock (gate) { active = false; clock.Stop(); } link.RawReceived -= OnRaw; }
}
}
