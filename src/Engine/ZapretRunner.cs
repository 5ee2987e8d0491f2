/*
 * Runs the engine: Start switches the ipset list for the game mode, then launches bin\winws2.exe
 * with the strategy's built arguments, without a window and with bin as its working folder. Stop
 * ends the process this runner started, and IsRunning tells whether it still runs.
 * KillEngineProcesses ends every winws2 process started from an engine folder, so the folder can
 * be replaced.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace CalvoNo.Engine
{
    public class ZapretRunner
    {
        private readonly string _engineDir;
        private Process _process;

        public ZapretRunner(string engineDir)
        {
            _engineDir = engineDir;
        }

        public bool IsRunning
        {
            get
            {
                var p = _process;
                return p != null && !p.HasExited;
            }
        }

        /// <summary>Перезапуск: прежний процесс останавливается перед новым.</summary>
        public void Start(Strategy s, RunOptions o)
        {
            Stop();
            EngineFiles.ApplyIpsetMode(_engineDir, o.GameMode);
            var bin = Path.Combine(_engineDir, "bin");
            _process = Process.Start(new ProcessStartInfo(Path.Combine(bin, "winws2.exe"), Strategies.BuildArgs(s, _engineDir, o))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = bin,
            });
        }

        public void Stop()
        {
            // Not disposed, so IsRunning on the UI thread may still read the process while a
            // restart on another thread stops it.
            var p = _process;
            _process = null;
            if (p != null) End(p);
        }

        public static void KillEngineProcesses(string engineDir)
        {
            var exe = Path.GetFullPath(Path.Combine(engineDir, "bin", "winws2.exe"));
            foreach (var p in Process.GetProcessesByName("winws2"))
                using (p)
                {
                    // Reading MainModule of a process of another user throws; such a process is skipped.
                    try
                    {
                        if (string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) End(p);
                    }
                    catch { }
                }
        }

        private static void End(Process p)
        {
            if (p.HasExited) return;
            p.Kill();
            // Files stay locked until the process is gone.
            p.WaitForExit(5000);
        }
    }
}
