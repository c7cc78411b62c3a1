// Stand-in for Java.Lang.String/Class and reflection (Java.Lang.Reflect), Java.IO.File/FileDescriptor,
// Java.Util.Date/TimeZone and Java.Text.SimpleDateFormat. Class.ForName finds stand-in classes by their
// Java name (case-insensitive), including the hidden android.os.SystemProperties over Device.Props.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using StandIn;

namespace Java.Lang
{
    public sealed class String : Object, ICharSequence
    {
        readonly string s;
        public System.Collections.Generic.IEnumerator<char> GetEnumerator() => s.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => s.GetEnumerator();
        public String(string s) { this.s = s ?? ""; }
        public bool Equals(Object o) => o is String j && j.s == s;
        public override bool Equals(object o) => o is String j && j.s == s;
        public override int GetHashCode() => s.GetHashCode();
        public override string ToString() => s;
    }

    public sealed class Class : Object
    {
        internal readonly Type Type;
        Class(Type t) { Type = t; }
        public static Class FromType(Type t) => new Class(t);
        /// <summary>
        /// Unlike Java's Class.forName, which is case-sensitive and throws ClassNotFoundException,
        /// this matches the name against .NET type names in this assembly, ignoring case, and a
        /// miss throws TypeLoadException.
        /// </summary>
        public static Class ForName(string name) =>
            new Class(typeof(Class).Assembly.GetType(name, false, true) ?? throw new TypeLoadException("ClassNotFoundException: " + name));
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// Java's getMethod finds only public methods and matches names exactly; this one also
        /// finds non-public methods, ignores case and throws MissingMethodException.
        /// </summary>
        public Reflect.Method GetMethod(string name, params Class[] parameterTypes) =>
            new Reflect.Method(Type.GetMethods(All).FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameterTypes.Select(c => c.Type)))
                ?? throw new MissingMethodException("NoSuchMethodException: " + name));
        public Reflect.Field GetField(string name) =>
            new Reflect.Field(Type.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance) ?? throw new MissingFieldException("NoSuchFieldException: " + name));
    }
}

namespace Java.Lang.Reflect
{
    public sealed class Method : Object
    {
        readonly MethodInfo m;
        internal Method(MethodInfo m) { this.m = m; }
        public Object Invoke(Object receiver, params object[] args)
        {
            var ps = m.GetParameters();
            var a = args.Select((x, i) => x is string s && ps[i].ParameterType == typeof(String) ? new String(s) : x).ToArray();
            var r = m.Invoke(m.IsStatic ? null : receiver, a);
            return r is string rs ? new String(rs) : (Object)r;
        }
    }

    public sealed class Field : Object
    {
        readonly FieldInfo f;
        internal Field(FieldInfo f) { this.f = f; }
        public int GetInt(Object obj) => Convert.ToInt32(f.GetValue(f.IsStatic ? null : obj));
    }
}

namespace Android.OS
{
    /// <summary>android.os.SystemProperties, hidden from the app as on a phone: reached only by reflection.</summary>
    static class SystemProperties
    {
        static Java.Lang.String Get(Java.Lang.String key) => new Java.Lang.String(Device.Props.TryGetValue(key.ToString(), out var v) ? v : "");
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { Path = path; }
        public File(string parent, string child) : this(System.IO.Path.Combine(parent, child)) { }
        public File(File parent, string child) : this(parent.Path, child) { }
        public string Path { get; }
        public bool Exists() => System.IO.File.Exists(Path) || Directory.Exists(Path);
        public bool Mkdirs()
        {
            if (Exists()) return false;
            try { Directory.CreateDirectory(Path); return true; } catch { return false; }
        }
        public override string ToString() => Path;
    }

    /// <summary>An open file's handle; here the file it names.</summary>
    public sealed class FileDescriptor : Java.Lang.Object
    {
        internal readonly string Path;
        internal FileDescriptor(string path) { Path = path; }
    }
}

namespace Java.Util
{
    public class Date : Java.Lang.Object
    {
        public Date(long milliseconds) { Time = milliseconds; }
        public long Time { get; }
    }

    public class TimeZone : Java.Lang.Object
    {
        internal readonly TimeZoneInfo Info;
        public string ID { get; }
        TimeZone(string id, TimeZoneInfo info) { ID = id; Info = info; }
        /// <summary>The device's zone setting, else the system's.</summary>
        public static TimeZone Default => GetTimeZone(Device.Props.TryGetValue("timezone", out var z) && z != "" ? z : TimeZoneInfo.Local.Id);
        /// <summary>Unknown ids give GMT, as on Android.</summary>
        public static TimeZone GetTimeZone(string id)
        {
            // Java also accepts custom ids such as GMT+05:00; here only ids FindSystemTimeZoneById
            // knows are found, and any other id becomes GMT.
            try { return new TimeZone(id, TimeZoneInfo.FindSystemTimeZoneById(id)); }
            catch { return new TimeZone("GMT", TimeZoneInfo.Utc); }
        }
    }
}

namespace Java.Text
{
    public class SimpleDateFormat : Java.Lang.Object
    {
        readonly string format;
        public Java.Util.TimeZone TimeZone { get; set; } = Java.Util.TimeZone.Default;
        public SimpleDateFormat(string pattern) { format = ToNet(pattern); }

        public string Format(Java.Util.Date date) =>
            TimeZoneInfo.ConvertTimeFromUtc(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(date.Time), TimeZone.Info)
                .ToString(format, CultureInfo.CurrentCulture);

        /// <summary>Java pattern letters to a .NET custom format; everything else stays literal.</summary>
        static string ToNet(string p)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < p.Length;)
            {
                char c = p[i];
                if (c == '\'')
                {
                    int end = p.IndexOf('\'', i + 1);
                    if (end < 0) end = p.Length;
                    var lit = end == i + 1 ? "'" : p.Substring(i + 1, end - i - 1);
                    foreach (var l in lit) sb.Append('\\').Append(l);
                    i = end + 1;
                    continue;
                }
                int n = 1;
                while (i + n < p.Length && p[i + n] == c) n++;
                i += n;
                // Pattern letters other than y, M, d, H, h, m, s, S, E and a come out as literal
                // text, whereas Java's SimpleDateFormat formats others such as z, Z, k and D and
                // throws on letters it does not define.
                switch (c)
                {
                    case 'y': sb.Append(n == 2 ? "yy" : "yyyy"); break;
                    case 'M': case 'd': case 'H': case 'h': case 'm': case 's': sb.Append(c, Math.Min(n, c == 'M' ? 4 : 2)); break;
                    case 'S': sb.Append('f', Math.Min(n, 7)); break;
                    case 'E': sb.Append(n >= 4 ? "dddd" : "ddd"); break;
                    case 'a': sb.Append("tt"); break;
                    default: for (int k = 0; k < n; k++) sb.Append('\\').Append(c); break;
                }
            }
            return sb.Length == 1 ? "%" + sb : sb.ToString();
        }
    }
}
