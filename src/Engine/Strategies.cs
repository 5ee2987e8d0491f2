/*
 * Turns general*.bat files from the engine folder into launch argument strings. Load reads each
 * file and keeps those from which ExtractArgs can pull the winws2.exe command. It sorts them
 * naturally by name, puts plain "general" first, and labels each one from the part of its name in
 * parentheses. BuildArgs later fills the placeholders in the stored arguments with absolute engine
 * paths and the game-mode port range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CalvoNo.Engine
{
    public class Strategy
    {
        public string Name;       // имя батника без расширения
        public string DisplayName;
        public string RawArgs;    // хвост winws2.exe со строками %BIN%/%LISTS%/%LUA%/%GameFilter*%
    }

    public class RunOptions
    {
        public bool GameMode;
    }

    public static class Strategies
    {
        /// <summary>Все general*.bat с командой запуска; «general» — первой.</summary>
        public static List<Strategy> Load(string engineDir)
        {
            return Directory.GetFiles(engineDir, "general*.bat")
                .OrderBy(f => NaturalKey(Path.GetFileNameWithoutExtension(f)), StringComparer.OrdinalIgnoreCase)
                .Select(f =>
                {
                    var name = Path.GetFileNameWithoutExtension(f);
                    var args = ExtractArgs(File.ReadAllLines(f, Encoding.UTF8));
                    // Files with no complete launch command are dropped.
                    if (args == null) return (Strategy)null;
                    return new Strategy { Name = name, DisplayName = Display(name), RawArgs = args };
                })
                .Where(s => s != null)
                .OrderBy(s => s.Name.Equals("general", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ToList();
        }

        /// <summary>general (ALT 11) → «ALT 11», без скобок → «Основная».</summary>
        private static string Display(string name)
        {
            var m = Regex.Match(name, @"\((.+)\)");
            // For example, "general (ALT 11)" gives "ALT 11"; the greedy match runs from the first
            // '(' to the last ')'.
            return m.Success ? m.Groups[1].Value : "Основная";
        }

        private static string NaturalKey(string s) =>
            Regex.Replace(s, @"\d+", m => m.Value.PadLeft(8, '0'));

        /// <summary>
        ///  Берём только команду запуска (после `start "winws2.exe"` до строки без `^`).
        ///  Остальные строки отбрасываются.
        /// </summary>
        public static string ExtractArgs(IEnumerable<string> lines)
        {
            var sb = new StringBuilder();
            int state = 0; // 0: ждём start; 1: после "winws2.exe"; 2: конец
            foreach (var raw in lines)
            {
                var t = raw.Trim();
                // Blank lines and :: comment lines are skipped, even in the middle of a continued
                // command.
                if (t.Length == 0 || t.StartsWith("::")) continue;
                if (state == 0)
                {
                    if (!t.StartsWith("start ", StringComparison.OrdinalIgnoreCase)) continue;
                    var i = t.IndexOf("winws2.exe\"", StringComparison.OrdinalIgnoreCase);
                    if (i < 0) continue;
                    // Keeps only the text after the quoted executable name; for example, a start
                    // line ending in winws2.exe" --a ^ leaves " --a ^".
                    t = t.Substring(i + "winws2.exe\"".Length);
                    state = 1;
                }
                // A trailing ^ marks a batch line continuation, and the first line without one
                // ends the command.
                bool cont = t.EndsWith("^");
                if (cont) t = t.Substring(0, t.Length - 1);
                sb.Append(' ').Append(t.Trim());
                if (!cont) { state = 2; break; }
            }
            // Returns null if no start line was found or the file ended while a command was still
            // being continued.
            return state == 2 ? sb.ToString().Trim() : null;
        }

        public static string BuildArgs(Strategy s, string engineDir, RunOptions o)
        {
            var bin = Path.Combine(engineDir, "bin") + "\\";
            var lists = Path.Combine(engineDir, "lists") + "\\";
            var lua = Path.Combine(engineDir, "lua") + "\\";
            // Game mode uses the range 1024-65535 for both TCP and UDP; otherwise the value is
            // "12".
            var filterRange = o.GameMode ? "1024-65535" : "12";

            var youtubeOptions = "--wf-tcp-empty=1 --ipcache-hostname=1 " +
                "--lua-init=@\"" + lua + "wssize-compensate.lua\" " +
                "--lua-init=@\"" + lua + "wssize-retry.lua\"";
            var youtubeProfile =
                "--name=GooglevideoWS --filter-tcp=443 --hostlist-domains=googlevideo.com --payload=all " +
                "--in-range=-s1 --lua-desync=wssize_first_retry --lua-desync=wssize_compensate " +
                "--in-range=x --lua-desync=wssize:wsize=1:scale=1 " +
                "--payload=tls_client_hello --lua-desync=multidisorder:pos=1,midsld-1:ip_id=zero " +
                "--new";

            // Paths end with a backslash, so batch-style text such as %BIN%winws2.exe joins
            // correctly; any placeholder not listed here stays in the string unchanged.
            return s.RawArgs
                .Replace("%BIN%", bin)
                .Replace("%LISTS%", lists)
                .Replace("%LUA%", lua)
                .Replace("%GameFilterTCP%", filterRange)
                .Replace("%GameFilterUDP%", filterRange)
                .Replace("%GameFilter%", filterRange)
                .Replace("%YoutubeWSOptions%", youtubeOptions)
                .Replace("%YoutubeWSProfile%", youtubeProfile);
        }
    }
}
