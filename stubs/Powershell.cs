// STAND-IN, not part of the product: powershell.exe for Mono, which has none. It runs nothing: it
// prints the script it was asked to run (-File path) and exits 0.
using System;
using System.IO;

static class Powershell
{
    static int Main(string[] a)
    {
        int i = Array.IndexOf(a, "-File");
        string file = i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        Console.WriteLine("[stub powershell] " + string.Join(" ", a));
        if (file != null && File.Exists(file)) Console.WriteLine(File.ReadAllText(file));
        return 0;
    }
}
