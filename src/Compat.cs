using System.Diagnostics;

// APIs of newer .NET that the code uses and that net48 (run here under Mono) lacks, one each.

/// <summary>What the WinForms project template generates for newer .NET.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

namespace System.Text.RegularExpressions
{
    /// <summary>Marks the patterns; net48 has no generator, so each method returns a Regex built beside it.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;
    }
}

namespace Sylavo
{
    internal static class Compat
    {
        extension(Path)
        {
            /// <summary>A drive-rooted or UNC path on Windows, a path from "/" elsewhere.</summary>
            public static bool IsPathFullyQualified(string path)
            {
                static bool IsSeparator(char c) => c == '\\' || c == '/';
                if (Path.DirectorySeparatorChar == '/')
                {
                    return path.StartsWith("/", StringComparison.Ordinal);
                }
                return path.Length >= 3 && path[1] == ':' && char.IsLetter(path[0]) && IsSeparator(path[2])
                    || path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]);
            }
        }

        extension(Environment)
        {
            public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        extension(FileAttributes)
        {
            public static FileAttributes None => 0;
        }

        extension(System.IO.Compression.ZipArchiveEntry entry)
        {
            /// <summary>The CRC-32 the central directory records; net48 keeps it in a private field. 0 when unknown.</summary>
            public uint Crc32 => ZipEntryCrc?.GetValue(entry) is uint crc ? crc : 0;
        }

        private static readonly System.Reflection.FieldInfo? ZipEntryCrc = typeof(System.IO.Compression.ZipArchiveEntry)
            .GetField("_crc32", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <summary>Split with TrimEntries | RemoveEmptyEntries, which net48's Split rejects.</summary>
        public static string[] SplitTrimmed(this string value, char separator)
            => value.Split(separator).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
    }
}
