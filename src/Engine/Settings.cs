/*
 * Persists user settings as key=value lines in settings.ini and manages an autostart task. Load
 * starts from defaults and overrides only the keys that are present, and any read error returns
 * the defaults. Autostart.Set copies the running executable into the app folder when needed, then
 * creates or deletes a logon task with the highest run level that starts that copy with
 * --autostart.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace CalvoNo.Engine
{
    public class Settings
    {
        public string Strategy = "";
        /// <summary>
        /// These defaults apply when the file or a key is missing: game mode on and the dark theme.
        /// </summary>
        public bool GameMode = true;
        public bool Autostart;
        public string Theme = "dark";
        public string Server = "";

        private static string FilePath => Path.Combine(EngineFiles.AppDir, "settings.ini");

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var i = line.IndexOf('=');
                    // Splits at the first '=', so values may contain '='. Lines without '=' or
                    // beginning with it are skipped, and a later duplicate key overwrites an
                    // earlier one.
                    if (i > 0) map[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
                if (map.TryGetValue("strategy", out var v)) s.Strategy = v;
                // Only exactly "1" is true; any other value, for example "true", turns the flag
                // off.
                if (map.TryGetValue("game", out v)) s.GameMode = v == "1";
                if (map.TryGetValue("autostart", out v)) s.Autostart = v == "1";
                // Any theme other than "light" becomes "dark".
                if (map.TryGetValue("theme", out v)) s.Theme = (v == "light" ? "light" : "dark");
                if (map.TryGetValue("server", out v)) s.Server = v;
            }
            catch { /* битый файл — берём дефолты */ }
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(EngineFiles.AppDir);
                // Write errors are swallowed, so the caller gets no signal that saving failed.
                File.WriteAllLines(FilePath, new[]
                {
                    "strategy=" + Strategy,
                    "game=" + (GameMode ? "1" : "0"),
                    "autostart=" + (Autostart ? "1" : "0"),
                    "theme=" + Theme,
                    "server=" + Server
                });
            }
            catch { }
        }
    }

    public static class Autostart
    {
        // Планировщик с highest — запуск без UAC-окна.
        private const string TaskName = "CALVONO";

        public static void Set(bool enabled)
        {
            if (enabled)
            {
                // Задача запускает копию программы из постоянной папки.
                var installed = Path.Combine(EngineFiles.AppDir, "CalvoNo.exe");
                var running = Process.GetCurrentProcess().MainModule.FileName;
                // Copies only when running from another path, because copying the running file
                // onto itself would fail.
                if (!string.Equals(Path.GetFullPath(running), Path.GetFullPath(installed),
                    StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(EngineFiles.AppDir);
                    File.Copy(running, installed, true);
                }
                // The /tr value wraps the path in escaped quotes so that a path with spaces
                // survives, and /f replaces any existing task with the same name.
                Run("schtasks", "/create /tn \"" + TaskName + "\" /tr \"\\\"" + installed +
                    "\\\" --autostart\" /sc onlogon /rl highest /f");
            }
            else
            {
                Run("schtasks", "/delete /tn \"" + TaskName + "\" /f");
            }
        }

        private static void Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
            using (var p = Process.Start(psi))
            {
                // Waits up to 10 seconds, then ends the tool, which counts as a failure; only a
                // failed /create throws, while a failed /delete is ignored.
                if (!p.WaitForExit(10000))
                {
                    p.Kill();
                    p.WaitForExit();
                }
                if (p.ExitCode != 0 && args.StartsWith("/create"))
                    throw new InvalidOperationException("Не удалось включить автозапуск (schtasks " + p.ExitCode + ")");
            }
        }
    }
}
