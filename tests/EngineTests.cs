/*
 * Tests of the engine code as the program joins it: engine.zip embedded in CalvoNo.exe and here,
 * unpacked, its strategies listed and built into arguments, winws2 run and stopped, the ipset swap
 * for game mode, and settings.ini.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Threading;
using CalvoNo.Engine;
using Xunit;

namespace CalvoNo.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// A new GUID-named folder for each call keeps tests from sharing files.
        /// </summary>
        private static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "calvono-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void ProgramBuild_EmbedsEngineZip()
        {
            // PEReader reads the built exe's metadata without loading it, to look for a manifest
            // resource named engine.zip.
            using var pe = new PEReader(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "CalvoNo.exe")));
            var md = pe.GetMetadataReader();
            Assert.Contains("engine.zip", md.ManifestResources.Select(h => md.GetString(md.GetManifestResource(h).Name)));
        }

        [Fact]
        public void Unpack_ExtractsEmbeddedEngine_AgainOnlyWhenArchiveChangedOrExeGone()
        {
            var root = TempDir();
            var engine = EngineFiles.Unpack(root);
            var exe = Path.Combine(engine, "bin", "winws2.exe");
            var marker = Path.Combine(engine, "marker");
            Assert.True(File.Exists(exe));
            Assert.True(File.Exists(Path.Combine(engine, "lists", "ipset-all.txt")));

            // A marker that survives the second Unpack shows nothing was extracted again while the
            // archive and exe were unchanged.
            File.WriteAllText(marker, "");
            EngineFiles.Unpack(root);
            Assert.True(File.Exists(marker));

            File.Delete(exe);
            EngineFiles.Unpack(root);
            Assert.True(File.Exists(exe));
            // The marker is gone after re-extraction, so extracting again clears the folder first.
            Assert.False(File.Exists(marker));

            File.WriteAllText(marker, "");
            // Any .stamp content other than the one Unpack wrote makes it treat the archive as
            // changed.
            File.WriteAllText(Path.Combine(engine, ".stamp"), "older archive");
            EngineFiles.Unpack(root);
            Assert.False(File.Exists(marker));
        }

        [Fact]
        public void EmbeddedStrategies_LoadGeneralFirst_AndBuildWithEveryPlaceholderFilled()
        {
            var engine = EngineFiles.Unpack(TempDir());
            var list = Strategies.Load(engine);
            Assert.Equal(new[] { "general", "general (ALT 2)", "general (ALT)" }, list.Select(s => s.Name));
            Assert.Equal(new[] { "Основная", "ALT 2", "ALT" }, list.Select(s => s.DisplayName));
            foreach (var s in list)
            {
                var args = Strategies.BuildArgs(s, engine, new RunOptions { GameMode = true });
                // No "%" left means every placeholder was filled; with game mode on, the range
                // 1024-65535 appears, and list paths are absolute with a trailing backslash.
                Assert.DoesNotContain("%", args);
                Assert.Contains("1024-65535", args);
                Assert.Contains(Path.Combine(engine, "lists") + "\\", args);
            }
        }

        [Fact]
        public void Load_SortsNaturally_AndDropsFilesWithoutLaunchCommand()
        {
            var dir = TempDir();
            // ALT 3's launch command ends in a continuation with no following line and ALT 4 has
            // no start command, and both are expected to be dropped; ALT 2 before ALT 10 shows
            // natural order, since ordinal order puts "10" before "2".
            var start = "start \"x\" /min \"%BIN%winws2.exe\" --a";
            File.WriteAllText(Path.Combine(dir, "general (ALT 10).bat"), start);
            File.WriteAllText(Path.Combine(dir, "general (ALT 2).bat"), start);
            File.WriteAllText(Path.Combine(dir, "general.bat"), start);
            File.WriteAllText(Path.Combine(dir, "general (ALT 3).bat"), start + " ^");
            File.WriteAllText(Path.Combine(dir, "general (ALT 4).bat"), "\"%BIN%winws2.exe\" --a");

            var list = Strategies.Load(dir);
            Assert.Equal(new[] { "general", "general (ALT 2)", "general (ALT 10)" }, list.Select(s => s.Name));
        }

        [Fact]
        public void ExtractArgs_JoinsContinuedLines_SkippingBlankAndCommentLines()
        {
            var args = Strategies.ExtractArgs(new[]
            {
                "@echo off",
                "start \"x\" /min \"%BIN%winws2.exe\" --a ^",
                ":: comment",
                "",
                "  --b ^",
                "--c",
                "--d",
            });
            // Only text after the exe is kept; each caret joins the next non-blank, non-comment
            // line, and "--c" has no caret, so "--d" is left out.
            Assert.Equal("--a --b --c", args);
        }

        [Fact]
        public void BuildArgs_FillsEachPlaceholder_GameModeOff()
        {
            var s = new Strategy { RawArgs = "%BIN%x %LISTS%y %LUA%z %GameFilterTCP% %GameFilterUDP% %GameFilter% %YoutubeWSOptions% %YoutubeWSProfile%" };
            var args = Strategies.BuildArgs(s, "E", new RunOptions { GameMode = false });
            var bin = Path.Combine("E", "bin") + "\\";
            var lua = Path.Combine("E", "lua") + "\\";
            // With game mode off, all three game filter placeholders become 12, and the YouTube
            // options start with "--wf-tcp-empty=1".
            Assert.StartsWith(bin + "x " + Path.Combine("E", "lists") + "\\y " + lua + "z 12 12 12 --wf-tcp-empty=1", args);
            Assert.Contains("--lua-init=@\"" + lua + "wssize-retry.lua\" --name=GooglevideoWS", args);
            Assert.EndsWith("--new", args);
        }

        [Fact]
        public void Runner_StartsWinws2WithBuiltArgs_AndStops()
        {
            var engine = EngineFiles.Unpack(TempDir());
            var exe = Path.Combine(engine, "bin", "winws2.exe");
            var log = Path.Combine(engine, "bin", "winws2.log");
            // Outside Windows the stand-in exe cannot run, so a script that does the same takes its place.
            if (!OperatingSystem.IsWindows())
            {
                File.WriteAllText(exe, "#!/bin/sh\nprintf '%s\\n' \"$@\" >> \"$(dirname \"$0\")/winws2.log\"\nexec sleep 60\n");
                File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            var runner = new ZapretRunner(engine);
            runner.Start(Strategies.Load(engine)[0], new RunOptions { GameMode = false });
            try
            {
                Assert.True(runner.IsRunning);
                // The process writes its log after Start returns, so the test polls up to 50 × 100
                // ms = 5 s.
                for (int i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
                Assert.Contains("--wf-tcp=80,443,12", File.ReadAllLines(log));
                // A one-line ipset list shows that Start applied the game-mode-off swap.
                Assert.Single(File.ReadAllLines(Path.Combine(engine, "lists", "ipset-all.txt")));
            }
            finally { runner.Stop(); }
            Assert.False(runner.IsRunning);
        }

        [Fact]
        public void ApplyIpsetMode_SwapsListOutAndBack()
        {
            var engine = TempDir();
            var lists = Directory.CreateDirectory(Path.Combine(engine, "lists")).FullName;
            var ipset = Path.Combine(lists, "ipset-all.txt");
            var real = "10.0.0.0/8\n192.0.2.0/24\n";
            File.WriteAllText(ipset, real);

            EngineFiles.ApplyIpsetMode(engine, false);
            // A second call with false must not overwrite the backup with the already shortened
            // list.
            EngineFiles.ApplyIpsetMode(engine, false);
            Assert.Single(File.ReadAllLines(ipset));
            Assert.Equal(real, File.ReadAllText(ipset + ".backup"));

            EngineFiles.ApplyIpsetMode(engine, true);
            Assert.Equal(real, File.ReadAllText(ipset));
        }

        [Fact]
        public void Settings_RoundTripThroughIni_WithDefaultsAndOnlyOneAsTrue()
        {
            // The test uses the program's real settings file in AppDir and deletes it both before
            // and after.
            var file = Path.Combine(Directory.CreateDirectory(EngineFiles.AppDir).FullName, "settings.ini");
            File.Delete(file);
            var d = Settings.Load();
            Assert.True(d.GameMode);
            Assert.False(d.Autostart);
            Assert.Equal("dark", d.Theme);

            new Settings { Strategy = "general (ALT)", GameMode = false, Autostart = true, Theme = "light", Server = "http://127.0.0.1:8080" }.Save();
            var s = Settings.Load();
            Assert.Equal(("general (ALT)", false, true, "light", "http://127.0.0.1:8080"), (s.Strategy, s.GameMode, s.Autostart, s.Theme, s.Server));

            // As this expects, "true" reads as false and only "1" as true, an unknown theme falls
            // back to dark, and the value splits at the first "=".
            File.WriteAllText(file, "game=true\nautostart=1\ntheme=blue\nstrategy=a=b\n");
            s = Settings.Load();
            Assert.Equal(("a=b", false, true, "dark"), (s.Strategy, s.GameMode, s.Autostart, s.Theme));
            File.Delete(file);
        }
    }
}
