using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DraveNor
{
    // Newer .NET calls the code makes that neither net48 nor Polyfill has.
    static class Compat
    {
        extension(Path)
        {
            public static bool IsPathFullyQualified(string p)
                => Path.DirectorySeparatorChar == '/' ? p.Length > 0 && p[0] is '/' or '\\' // MONO_IOMAP=all reads \ as /
                    : p.Length > 2 && (p[1] == ':' && p[2] is '\\' or '/' || p.StartsWith(@"\\", StringComparison.Ordinal));
        }

        extension(double)
        {
            public static double Parse(ReadOnlySpan<char> s, IFormatProvider p) => double.Parse(s.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, p);

            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(Array)
        {
            public static void Fill<T>(T[] a, T v) { for (int i = 0; i < a.Length; i++) a[i] = v; }
        }

        extension(CharUnicodeInfo)
        {
            public static UnicodeCategory GetUnicodeCategory(int cp) => CharUnicodeInfo.GetUnicodeCategory(char.ConvertFromUtf32(cp), 0);
        }

        extension(nint v)
        {
            public long ToInt64() => v;
        }

        extension(string s)
        {
            public string Replace(string a, string b, StringComparison c)
                => c == StringComparison.Ordinal ? s.Replace(a, b) : Regex.Replace(s, Regex.Escape(a), b.Replace("$", "$$"), c is StringComparison.OrdinalIgnoreCase or StringComparison.CurrentCultureIgnoreCase or StringComparison.InvariantCultureIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        }

        extension(FolderBrowserDialog d)
        {
            // net48's dialog always shows the description; there is no title to choose.
            public bool UseDescriptionForTitle { get => false; set { } }
        }

        // Mono's shell-execute does not hand a document to the desktop's default app: xdg-open does.
        public static System.Diagnostics.ProcessStartInfo ShellOpen(string path) => Path.DirectorySeparatorChar == '\\'
            ? new(path) { UseShellExecute = true } : new("xdg-open", "\"" + path + "\"") { UseShellExecute = false };

        public static IEnumerable<T> Select<T>(this MatchCollection m, Func<Match, T> f) => m.Cast<Match>().Select(f);
    }

    // Apart from Compat: its lowered Parse would clash with double's.
    static class CompatLong
    {
        extension(long)
        {
            public static long Parse(ReadOnlySpan<char> s, IFormatProvider p) => long.Parse(s.ToString(), NumberStyles.Integer, p);
        }
    }
}

namespace System.Runtime.InteropServices
{
    delegate IntPtr DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath);

    // Mono maps DllImport names through the dllmap in ALRAVIO.exe.config and asks no resolver.
    static class NativeLibrary
    {
        public static void SetDllImportResolver(Assembly assembly, DllImportResolver resolver) { }

        [DllImport("libdl.so.2")] static extern IntPtr dlopen(string file, int mode);

        public static bool TryLoad(string path, out IntPtr handle) => (handle = dlopen(path, 2)) != IntPtr.Zero;

        public static IntPtr Load(string path) => TryLoad(path, out var h) ? h : throw new DllNotFoundException(path);
    }
}

namespace System.Runtime.CompilerServices
{
    // What the compiler calls for array[a..b].
    static partial class RuntimeHelpers
    {
        // What the compiler fills a constant array with: mscorlib's, which this class hides.
        static readonly Action<Array, RuntimeFieldHandle> Init = (Action<Array, RuntimeFieldHandle>)Delegate.CreateDelegate(
            typeof(Action<Array, RuntimeFieldHandle>), typeof(object).Assembly.GetType(typeof(RuntimeHelpers).FullName!)!.GetMethod(nameof(InitializeArray))!);

        public static void InitializeArray(Array array, RuntimeFieldHandle field) => Init(array, field);

        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (at, n) = range.GetOffsetAndLength(array.Length);
            var r = new T[n];
            Array.Copy(array, at, r, 0, n);
            return r;
        }
    }
}
