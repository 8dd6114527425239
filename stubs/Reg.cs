// STAND-IN, not part of the product: reg.exe for Mono, which has none. Does `add` (REG_DWORD,
// REG_BINARY) and `delete` of one value in Mono's registry, as Bios.cs and Avvio.cs call it:
//   reg add "HKLM\path" /v Name /t REG_DWORD|REG_BINARY /d data /f
//   reg delete "HKLM\path" /v Name /f
// Exits 1 on anything it cannot do.
using System;
using System.Globalization;
using Microsoft.Win32;

static class Reg
{
    static string Dopo(string[] a, string opzione) { int i = Array.IndexOf(a, opzione); return i >= 0 && i + 1 < a.Length ? a[i + 1] : null; }

    static int Main(string[] a)
    {
        try
        {
            if (a.Length < 2) return 1;
            string chiave = a[1]; int s = chiave.IndexOf('\\');
            string radice = s < 0 ? chiave : chiave.Substring(0, s), percorso = s < 0 ? "" : chiave.Substring(s + 1);
            RegistryKey r = radice == "HKLM" || radice == "HKEY_LOCAL_MACHINE" ? Registry.LocalMachine : radice == "HKCU" || radice == "HKEY_CURRENT_USER" ? Registry.CurrentUser : null;
            string nome = Dopo(a, "/v");
            if (r == null || nome == null) return 1;
            if (a[0].Equals("add", StringComparison.OrdinalIgnoreCase))
            {
                string tipo = Dopo(a, "/t"), dati = Dopo(a, "/d") ?? "";
                using (RegistryKey k = r.CreateSubKey(percorso))
                    if (tipo == "REG_DWORD") k.SetValue(nome, int.Parse(dati), RegistryValueKind.DWord);
                    else if (tipo == "REG_BINARY")
                    {
                        byte[] b = new byte[dati.Length / 2];
                        for (int i = 0; i < b.Length; i++) b[i] = byte.Parse(dati.Substring(2 * i, 2), NumberStyles.HexNumber);
                        k.SetValue(nome, b, RegistryValueKind.Binary);
                    }
                    else return 1;
                Console.WriteLine("Operazione completata.");
                return 0;
            }
            if (a[0].Equals("delete", StringComparison.OrdinalIgnoreCase))
            {
                using (RegistryKey k = r.OpenSubKey(percorso, true))
                {
                    if (k == null || k.GetValue(nome) == null) return 1;
                    k.DeleteValue(nome);
                }
                Console.WriteLine("Operazione completata.");
                return 0;
            }
            return 1;
        }
        catch (Exception e) { Console.Error.WriteLine("reg: " + e.Message); return 1; }
    }
}
