// Stand-in for WMI (System.Management), which Mono does not implement. Only what obnevex calls.
// Instances live in the repository file that WMI_REPOSITORY names: one a line, the class name then
// tab-separated Property=Value fields. Put of a Win32_Printer also adds its CUPS queue, so that the
// installed-printer list (read from CUPS under Mono) holds it.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum PutType
    {
        UpdateOrCreate
    }

    public class PutOptions
    {
        public PutType Type { get; set; }
    }

    public class ManagementObject
    {
        internal readonly string className;
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(string className)
        {
            this.className = className;
        }

        /// <summary>
        /// Values are stored and returned as strings, and a name never set reads as null; WMI gives
        /// typed values and throws for a property the class does not have.
        /// </summary>
        public object this[string propertyName]
        {
            get { string v; return fields.TryGetValue(propertyName, out v) ? v : null; }
            set { fields[propertyName] = value == null ? null : value.ToString(); }
        }

        /// <summary>
        /// Options are ignored, and the instance goes to the WMI_REPOSITORY file, replacing a line
        /// with the same class and Name; for Win32_Printer it first adds a CUPS queue, which WMI
        /// does not do.
        /// </summary>
        public void Put(PutOptions options)
        {
            string name = (string)this["Name"];
            if (className == "Win32_Printer") AddCupsQueue(name);
            List<string> lines = new List<string>(File.ReadAllLines(Repository()));
            int i = lines.FindIndex(l =>
            {
                ManagementObject o = Parse(l);
                return o != null && string.Equals(o.className, className, StringComparison.OrdinalIgnoreCase) && string.Equals((string)o["Name"], name, StringComparison.OrdinalIgnoreCase);
            });
            string line = className;
            foreach (KeyValuePair<string, string> f in fields) line += "\t" + f.Key + "=" + f.Value;
            if (i >= 0) lines[i] = line; else lines.Add(line);
            File.WriteAllLines(Repository(), lines);
        }

        private static void AddCupsQueue(string name)
        {
            ProcessStartInfo psi = new ProcessStartInfo("lpadmin", "-p \"" + name + "\" -E -v file:///dev/null");
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("lpadmin: " + err.Trim());
            }
        }

        internal static string Repository()
        {
            return Environment.GetEnvironmentVariable("WMI_REPOSITORY");
        }

        internal static ManagementObject Parse(string line)
        {
            string[] parts = line.Split('\t');
            if (parts[0].Length == 0) return null;
            ManagementObject o = new ManagementObject(parts[0]);
            for (int i = 1; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('=');
                if (eq > 0) o.fields[parts[i].Substring(0, eq)] = parts[i].Substring(eq + 1);
            }
            return o;
        }
    }

    public class ManagementClass
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(className);
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(
            @"^SELECT\s+.+?\s+FROM\s+(\w+)\s+WHERE\s+(\w+)\s*(=|LIKE)\s*'((?:[^']|'')*)'\s*$",
            RegexOptions.IgnoreCase);
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        /// <summary>Reads the repository afresh on every call.</summary>
        public IEnumerable<ManagementObject> Get()
        {
            // Only a single WHERE comparison with = or LIKE is understood; other WQL that WMI
            // accepts throws ArgumentException here.
            Match m = Query.Match(query);
            if (!m.Success) throw new ArgumentException("Invalid query: " + query);
            string value = m.Groups[4].Value.Replace("''", "'").Replace(@"\\", @"\");
            Regex like = null;
            if (m.Groups[3].Value.Equals("LIKE", StringComparison.OrdinalIgnoreCase))
                like = new Regex("^" + Regex.Escape(value).Replace("%", ".*").Replace("_", ".") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
            List<ManagementObject> found = new List<ManagementObject>();
            foreach (string line in File.ReadAllLines(ManagementObject.Repository()))
            {
                ManagementObject o = ManagementObject.Parse(line);
                if (o == null || !string.Equals(o.className, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) continue;
                string v = (string)o[m.Groups[2].Value];
                if (v == null) continue;
                if (like != null ? like.IsMatch(v) : string.Equals(v, value, StringComparison.OrdinalIgnoreCase))
                    found.Add(o);
            }
            return found;
        }

        public void Dispose()
        {
        }
    }
}
