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

namespace System.Runtime.CompilerServices
{
    /// <summary>What the compiler calls for a range on an array (<c>raw[n..]</c>); net48 lacks it.</summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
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

        extension(FileSystemInfo info)
        {
            /// <summary>The target of a symbolic link or junction, null for anything else.</summary>
            public string? LinkTarget => Path.DirectorySeparatorChar == '/'
                ? LinkNative.ReadLinkUnix(info.FullName)
                : LinkNative.ReadLinkWindows(info.FullName);
        }

        extension(FileAttributes)
        {
            public static FileAttributes None => 0;
        }

        extension(string)
        {
            /// <summary>An interpolated string formatted with the given provider.</summary>
            public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
        }

        extension(Array)
        {
            public static void Fill<T>(T[] array, T value)
            {
                for (int i = 0; i < array.Length; i++) array[i] = value;
            }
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

    /// <summary>Reads link targets for <see cref="Compat"/>'s FileSystemInfo.LinkTarget.</summary>
    internal static class LinkNative
    {
        private const uint IoReparseTagMountPoint = 0xA0000003;
        private const uint IoReparseTagSymlink = 0xA000000C;

        public static string? ReadLinkUnix(string path)
        {
            var buffer = new byte[4096];
            long length = (long)readlink(path, buffer, (IntPtr)buffer.Length);
            return length < 0 ? null : System.Text.Encoding.UTF8.GetString(buffer, 0, (int)length);
        }

        public static string? ReadLinkWindows(string path)
        {
            // FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT opens the link itself, folders too.
            using var handle = CreateFileW(path, 0, 7, IntPtr.Zero, 3, 0x02000000 | 0x00200000, IntPtr.Zero);
            if (handle.IsInvalid) return null;
            var data = new byte[16 * 1024];
            // FSCTL_GET_REPARSE_POINT
            if (!DeviceIoControl(handle, 0x000900A8, IntPtr.Zero, 0, data, data.Length, out _, IntPtr.Zero)) return null;
            uint tag = BitConverter.ToUInt32(data, 0);
            // Symbolic links carry a 4-byte Flags field before the names; junctions do not.
            int pathBuffer = tag == IoReparseTagSymlink ? 20 : tag == IoReparseTagMountPoint ? 16 : -1;
            if (pathBuffer < 0) return null;
            int substituteOffset = BitConverter.ToUInt16(data, 8), substituteLength = BitConverter.ToUInt16(data, 10);
            int printOffset = BitConverter.ToUInt16(data, 12), printLength = BitConverter.ToUInt16(data, 14);
            if (printLength > 0)
                return System.Text.Encoding.Unicode.GetString(data, pathBuffer + printOffset, printLength);
            string target = System.Text.Encoding.Unicode.GetString(data, pathBuffer + substituteOffset, substituteLength);
            return target.StartsWith(@"\??\", StringComparison.Ordinal) ? target.Substring(4) : target;
        }

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name, uint access, uint share,
            IntPtr security, uint creation, uint flags, IntPtr template);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle device, uint code, IntPtr inBuffer,
            int inSize, byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);
    }
}

namespace System.IO.Enumeration
{
    // net48 has no System.IO.Enumeration; this walks the tree with DirectoryInfo, which Mono runs
    // too, with only the members FileScanner uses.

    internal ref struct FileSystemEntry
    {
        internal FileSystemInfo Info;

        public readonly bool IsDirectory => Info is DirectoryInfo;
        public readonly FileAttributes Attributes => Info.Attributes;
        public readonly ReadOnlySpan<char> FileName => Info.Name.AsSpan();
        public readonly string ToFullPath() => Info.FullName;
    }

    internal sealed class FileSystemEnumerable<TResult>(string directory, FileSystemEnumerable<TResult>.FindTransform transform, EnumerationOptions? options = null)
        : IEnumerable<TResult>
    {
        public delegate TResult FindTransform(ref FileSystemEntry entry);
        public delegate bool FindPredicate(ref FileSystemEntry entry);

        private readonly EnumerationOptions _options = options ?? new EnumerationOptions();

        public FindPredicate? ShouldIncludePredicate { get; set; }
        public FindPredicate? ShouldRecursePredicate { get; set; }

        public IEnumerator<TResult> GetEnumerator()
        {
            var pending = new Queue<DirectoryInfo>();
            pending.Enqueue(new DirectoryInfo(directory));
            while (pending.Count > 0)
            {
                var dir = pending.Dequeue();
                FileSystemInfo[] infos;
                try { infos = dir.GetFileSystemInfos(); }
                catch (Exception ex) when (_options.IgnoreInaccessible && ex is UnauthorizedAccessException or IOException or Security.SecurityException)
                { continue; }
                foreach (var info in infos)
                {
                    var (include, result, recurse) = Visit(info);
                    if (include) yield return result;
                    if (recurse) pending.Enqueue((DirectoryInfo)info);
                }
            }
        }

        private (bool Include, TResult Result, bool Recurse) Visit(FileSystemInfo info)
        {
            var entry = new FileSystemEntry { Info = info };
            if ((entry.Attributes & _options.AttributesToSkip) != 0) return (false, default!, false);
            bool include = ShouldIncludePredicate?.Invoke(ref entry) ?? true;
            bool recurse = _options.RecurseSubdirectories && entry.IsDirectory
                && (ShouldRecursePredicate?.Invoke(ref entry) ?? true);
            return (include, include ? transform(ref entry) : default!, recurse);
        }

        Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Sylavo.UI
{
    /// <summary>
    /// Per-monitor DPI members (Control.DeviceDpi, LogicalToDeviceUnits, DpiChanged) came with
    /// .NET Framework 4.7 and are missing from Mono's WinForms; there the one DPI is UiLayout's.
    /// The framework's members are touched only in methods that run where they exist.
    /// </summary>
    internal static class DpiCompat
    {
        public static readonly bool Supported = typeof(Control).GetProperty("DeviceDpi") != null;

        public static int DeviceDpi(Control control)
            => Supported ? FrameworkDeviceDpi(control) : (int)Math.Round(96 * UiLayout.DpiScale);

        public static int LogicalToDeviceUnits(Control control, int value)
            => Supported ? FrameworkLogicalToDeviceUnits(control, value) : (int)Math.Round(value * UiLayout.DpiScale);

        private static int FrameworkDeviceDpi(Control control) => control.DeviceDpi;

        private static int FrameworkLogicalToDeviceUnits(Control control, int value) => control.LogicalToDeviceUnits(value);
    }

    /// <summary>
    /// Mono's RichTextBox keeps SelectionBackColor but never paints it, so a match marked by a
    /// back colour alone does not show there; its selection (with HideSelection off) does.
    /// </summary>
    internal static class RichTextCompat
    {
        public static readonly bool PaintsSelectionBackColor = Type.GetType("Mono.Runtime") == null;
    }
}
