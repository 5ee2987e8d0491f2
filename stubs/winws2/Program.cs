/*
 * Stand-in for the engine's winws2.exe, a packet filter that works through a Windows driver and is
 * not rebuilt here. It appends the arguments it was started with, one a line, to winws2.log beside
 * itself, then runs until it is stopped, so the program can start, watch and stop it.
 */
using System;
using System.IO;
using System.Threading;

static class Program
{
    static void Main(string[] args)
    {
        var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "winws2.log");
        File.AppendAllText(log, "# " + DateTime.Now.ToString("o") + Environment.NewLine +
            string.Join(Environment.NewLine, args) + Environment.NewLine);
        Thread.Sleep(Timeout.Infinite);
    }
}
