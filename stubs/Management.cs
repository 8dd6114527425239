// STAND-IN, not part of the product: System.Management for Mono, which has no WMI. Only the members
// the project calls. Each query "SELECT ... FROM Class" is answered with the objects of that class
// read from the text file that YOPC_WMI names:
//   [Win32_Processor]        a line in brackets starts one object of that class
//   Name=Intel Core i7       then one property a line, name=value (values are strings)
// A class the file does not hold, or no file, fails like an invalid WMI class.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal Dictionary<string, object> Valori = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public object this[string nome] { get { object v; return Valori.TryGetValue(nome, out v) ? v : null; } }
    }

    public class ManagementObject : ManagementBaseObject { }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        internal List<ManagementObject> Oggetti = new List<ManagementObject>();
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator { oggetti = Oggetti }; }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            internal List<ManagementObject> oggetti; int i = -1;
            public ManagementBaseObject Current { get { return oggetti[i]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++i < oggetti.Count; }
            public void Reset() { i = -1; }
            public void Dispose() { }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        string query;
        public ManagementObjectSearcher(string query) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
            string classe = m.Success ? m.Groups[1].Value : "", file = Environment.GetEnvironmentVariable("YOPC_WMI");
            ManagementObjectCollection c = new ManagementObjectCollection();
            bool vista = false; ManagementObject o = null;
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
                foreach (string r in File.ReadAllLines(file))
                {
                    string riga = r.Trim();
                    if (riga.StartsWith("[") && riga.EndsWith("]"))
                    {
                        o = null;
                        if (riga.Substring(1, riga.Length - 2).Trim().Equals(classe, StringComparison.OrdinalIgnoreCase)) { vista = true; o = new ManagementObject(); c.Oggetti.Add(o); }
                    }
                    else if (o != null && riga.IndexOf('=') > 0)
                        o.Valori[riga.Substring(0, riga.IndexOf('=')).Trim()] = riga.Substring(riga.IndexOf('=') + 1).Trim();
                }
            if (!vista) throw new InvalidOperationException("Invalid class " + classe);
            return c;
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        // DMTF: yyyymmddHHMMSS.mmmmmm+UUU, UUU the offset from UTC in minutes; returns local time.
        public static DateTime ToDateTime(string dmtf)
        {
            DateTime t = DateTime.ParseExact(dmtf.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (dmtf.Length >= 22 && dmtf[15] != '*') t = t.AddTicks(long.Parse(dmtf.Substring(15, 6)) * 10);
            int scarto = dmtf.Length >= 25 ? int.Parse(dmtf.Substring(21, 4), CultureInfo.InvariantCulture) : 0;
            return new DateTime(t.AddMinutes(-scarto).Ticks, DateTimeKind.Utc).ToLocalTime();
        }
    }
}
