// Stands in for the maker's QuabeNix library: its general helpers, with the members that
// ZALVOTOInventory calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace QuabeNix
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    /// <summary>
    /// An assembly's file, folder and version
    /// </summary>
    public sealed class AppInfo
    {
        private readonly Assembly _assembly;

        private AppInfo(Assembly assembly)
        {
            _assembly = assembly;
        }

        /// <summary>The caller's own assembly</summary>
        public static AppInfo Executing
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return new AppInfo(Assembly.GetCallingAssembly()); }
        }

        /// <summary>The assembly that started the process, else the caller's</summary>
        public static AppInfo Entry
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return new AppInfo(Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()); }
        }

        public string AssemblyFileName => _assembly.Location;

        public string AssemblyDirectory => Path.GetDirectoryName(_assembly.Location);

        public Version Version => _assembly.GetName().Version;
    }

    public interface ILibraryProgramInfo
    {
    }

    public class LibraryProgramInfo : ILibraryProgramInfo
    {
        public static ILibraryProgramInfo Root { get; internal set; }
    }

    public static class ProgramInfo
    {
        /// <summary>
        /// Creates the program's info, and makes it the root one when <paramref name="isRoot"/>
        /// </summary>
        public static void Initialize<T>(bool isRoot) where T : LibraryProgramInfo, new()
        {
            var info = new T();
            if (isRoot)
            {
                LibraryProgramInfo.Root = info;
            }
        }
    }

    /// <summary>
    /// A value of any type, read as another type
    /// </summary>
    public struct ReflectedValue
    {
        private readonly object _value;

        public ReflectedValue(object value)
        {
            _value = value;
        }

        private bool IsEmpty => _value == null || _value is DBNull || _value as string == string.Empty;

        public int AsInt() => IsEmpty ? 0 : Convert.ToInt32(_value, CultureInfo.InvariantCulture);

        public long AsLong() => IsEmpty ? 0 : Convert.ToInt64(_value, CultureInfo.InvariantCulture);

        public decimal AsDecimal() => IsEmpty ? 0 : Convert.ToDecimal(_value, CultureInfo.InvariantCulture);

        public bool AsBool(bool fallback)
            => _value is bool value ? value : bool.TryParse(_value as string, out var parsed) ? parsed : fallback;
    }

    public static class Extensions
    {
        public static ReflectedValue Reflect(this object value) => new ReflectedValue(value);

        public static string AsString(this object value) => value?.ToString() ?? string.Empty;

        public static bool IsNotEmpty(this string value) => !string.IsNullOrEmpty(value);

        public static string Plural(this string singular, string plural, long count) => count == 1 ? singular : plural;

        public static string JoinWith(this IEnumerable<string> values, string separator) => string.Join(separator, values);

        public static List<T> AsList<T>(this IEnumerable<T> values) => values as List<T> ?? values.ToList();

        public static void ForEach<T>(this IEnumerable<T> values, Action<T> action)
        {
            foreach (var value in values)
            {
                action(value);
            }
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
            => dictionary.TryGetValue(key, out var value) ? value : default(TValue);

        public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
            => dictionary.GetValueOrDefault(key);

        public static TimeSpan Elapsed(this DateTime since) => DateTime.Now - since;

        public static string GetFullStackTrace(this Exception error) => error.ToString();

        [CanBeNull]
        public static string GetAttributeValue(this XElement element, XName name) => element.Attribute(name)?.Value;
    }

    /// <summary>
    /// A value created once, on first use, through its type's constructor without arguments
    /// </summary>
    public sealed class OnDemand<T> where T : class
    {
        private readonly Lazy<T> _value = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        public T Value => _value.Value;
    }

    /// <summary>
    /// File operations that never throw
    /// </summary>
    public static class FileSystem
    {
        public static bool SafeFileExists(string path) => File.Exists(path);

        public static bool SafeDirectoryExists(string path) => Directory.Exists(path);

        public static bool TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool TryDeleteDirectory(string path, bool recursive)
        {
            try
            {
                Directory.Delete(path, recursive);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A file locked while this is held, so that other processes see it in use.
    /// The file stays when the lock is released.
    /// </summary>
    public sealed class LockFile : IDisposable
    {
        private const FileShare Share = FileShare.ReadWrite | FileShare.Delete;
        private readonly FileStream _stream;

        public LockFile(string path)
        {
            _stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, Share);
            try
            {
                _stream.Lock(0, 1);
            }
            catch (Exception)
            {
                _stream.Dispose();
                throw;
            }
        }

        public static bool IsLocked(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, Share))
                {
                    stream.Lock(0, 1);
                    stream.Unlock(0, 1);
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }

    public static class Assertion
    {
        public static T NotNull<T>([CanBeNull] T value) where T : class
            => value ?? throw new ArgumentNullException(nameof(value));
    }
}
