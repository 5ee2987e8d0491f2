/*
 * Manages the engine files on disk. Unpack extracts the embedded archive under the app folder only
 * when its SHA-256 differs from the stamp file or winws2.exe is gone. It stops engine processes
 * and deletes the old folder before extracting, and writes the stamp last, so an interrupted
 * extraction leaves no matching stamp and runs again next time. ApplyIpsetMode switches game mode
 * by swapping the ipset-all.txt contents between the real list, its backup and a one-line
 * replacement.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Linq;

namespace CalvoNo.Engine
{
    public static class EngineFiles
    {
        /// <summary>Домашняя папка программы: настройки, журнал, распакованный движок.</summary>
        public static string AppDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CalvoNo");

        /// <summary>
        ///  Распаковывает движок (engine.zip, вшитый ресурсом) в %ProgramFiles%\CalvoNo\engine.
        ///  Распаковка повторяется, только если изменился хеш архива или пропал winws2.exe.
        /// </summary>
        public static string Unpack(string targetRoot = null)
        {
            var engineDir = Path.Combine(targetRoot ?? AppDir, "engine");
            var stampPath = Path.Combine(engineDir, ".stamp");

            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("engine.zip"))
            {
                if (stream == null) throw new InvalidOperationException("engine.zip is missing from the build");

                // The resource is copied into memory once, so it can be hashed and then read again
                // by ZipArchive from position 0.
                var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                string hash;
                using (var sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(buffer.ToArray())).Replace("-", "");

                // Штамп = хеш архива: совпал и движок на месте — распаковка не нужна.
                if (File.Exists(stampPath) &&
                    File.ReadAllText(stampPath).Trim() == hash &&
                    File.Exists(Path.Combine(engineDir, "bin", "winws2.exe")))
                    return engineDir;

                // Called before the folder is deleted, since a running engine process would keep
                // its files locked.
                ZapretRunner.KillEngineProcesses(engineDir);
                if (Directory.Exists(engineDir)) Directory.Delete(engineDir, true);
                Directory.CreateDirectory(engineDir);

                buffer.Position = 0;
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Read))
                {
                    // The trailing separator stops a sibling folder whose name merely starts with
                    // "engine" from passing the prefix check.
                    var root = Path.GetFullPath(engineDir) + Path.DirectorySeparatorChar;
                    foreach (var entry in zip.Entries)
                    {
                        var dest = Path.GetFullPath(Path.Combine(engineDir, entry.FullName));
                        if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip

                        // An entry with an empty Name is a directory entry, and only the directory
                        // is created for it.
                        if (entry.Name == "")
                        {
                            Directory.CreateDirectory(dest);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        entry.ExtractToFile(dest, true);
                    }
                }
                // Written only after every entry has been extracted.
                File.WriteAllText(stampPath, hash);
            }
            return engineDir;
        }

        /// <summary>
        ///  ipset-all.txt: игровой режим переключается ПОДМЕНОЙ этого файла, а не строками в батнике.
        ///   gameMode: вернуть список из бэкапа, если он есть.
        ///   !gameMode: настоящий список в бэкап, в рабочий файл заглушку.
        /// </summary>
        public static void ApplyIpsetMode(string engineDir, bool gameMode)
        {
            var listsDir = Path.Combine(engineDir, "lists");
            var ipset = Path.Combine(listsDir, "ipset-all.txt");
            var backup = Path.Combine(listsDir, "ipset-all.txt.backup");

            // Game mode with no backup leaves the current file untouched.
            if (gameMode && File.Exists(backup))
            {
                File.Copy(backup, ipset, true);
            }
            else if (!gameMode)
            {
                // Backs up only when no backup exists yet and the file has more than one line, so
                // the one-line replacement is never saved over the real list.
                if (!File.Exists(backup) && File.Exists(ipset) && File.ReadLines(ipset).Skip(1).Any())
                    File.Copy(ipset, backup, true);
                // The working file is overwritten with one fixed entry on every call outside game
                // mode.
                File.WriteAllText(ipset, "203.0.113.113/32" + Environment.NewLine);
            }
        }
    }
}
