/*
 * Touching Stubs or Cartella runs the static constructor, which changes PATH for the whole test
 * process, not only for the caller.
 */
using System;
using System.IO;

namespace IoLEDControl.Tests
{
    // Puts stubs/bin first on PATH (reg.exe, schtasks.exe, powershell.exe) and gives fresh folders.
    static class Ambiente
    {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/bin"));

        static Ambiente()
        {
            string p = Environment.GetEnvironmentVariable("PATH") ?? "";
            // The StartsWith check keeps Stubs from being added a second time when PATH already
            // begins with it.
            if (!p.StartsWith(Stubs)) Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + p);
        }

        public static string Cartella()
        {
            string d = Path.Combine(Path.GetTempPath(), "yopc-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
