// Stand-in for MAUI Essentials on Linux: Preferences and SecureStorage (JSON files under the app-data folder, mode 600,
// SecureStorage NOT encrypted), FileSystem, Launcher and Connectivity.
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        private static string Folder(string xdg, string fallback, string leaf)
        {
            var root = Environment.GetEnvironmentVariable(xdg);
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), fallback);
            var dir = Path.Combine(root, Assembly.GetEntryAssembly()?.GetName().Name ?? "App", leaf);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string AppDataDirectory => Folder("XDG_DATA_HOME", ".local/share", "Data");
        public static string CacheDirectory => Folder("XDG_CACHE_HOME", ".cache", "Cache");

        /// <summary>Package files lie beside the executable; a missing one throws, as in MAUI.</summary>
        public static Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    public abstract class FileBase
    {
        protected FileBase(string fullPath) => FullPath = fullPath;
        public string FullPath { get; }
        public string FileName => Path.GetFileName(FullPath);
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class ReadOnlyFile : FileBase
    {
        public ReadOnlyFile(string fullPath) : base(fullPath) { }
    }

    /// <summary>A string map kept in one JSON file, rewritten atomically on every change.</summary>
    internal sealed class JsonStore(string fileName)
    {
        private readonly object _lock = new();
        private Dictionary<string, string>? _values;
        private string FilePath => Path.Combine(FileSystem.AppDataDirectory, fileName);

        private Dictionary<string, string> Values => _values ??= File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
            : new();

        public string? Get(string key) { lock (_lock) return Values.TryGetValue(key, out var v) ? v : null; }

        public void Set(string key, string? value)
        {
            lock (_lock)
            {
                if (value == null) Values.Remove(key); else Values[key] = value;
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(Values));
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                File.Move(tmp, FilePath, true);
            }
        }
    }

    public interface IPreferences
    {
        T Get<T>(string key, T defaultValue, string? sharedName = null);
        void Set<T>(string key, T value, string? sharedName = null);
        void Remove(string key, string? sharedName = null);
    }

    public static class Preferences
    {
        private sealed class Store : IPreferences
        {
            internal readonly JsonStore Json = new("preferences.json");

            /// <summary>
            /// sharedName is ignored here and in Set and Remove, so every key lives in
            /// preferences.json. MAUI keeps a separate store for each shared name.
            /// </summary>
            public T Get<T>(string key, T defaultValue, string? sharedName = null)
            {
                var raw = Json.Get(key);
                if (raw == null) return defaultValue;
                try
                {
                    var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                    return (T)Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
                }
                catch { return defaultValue; }
            }

            public void Set<T>(string key, T value, string? sharedName = null) =>
                Json.Set(key, value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));

            public void Remove(string key, string? sharedName = null) => Json.Set(key, null);
        }

        public static IPreferences Default { get; } = new Store();
        public static string? Get(string key, string? defaultValue) => Default.Get(key, defaultValue);
        public static void Set(string key, string? value) => Default.Set(key, value);
        public static void Remove(string key) => Default.Remove(key);
    }

    public interface ISecureStorage
    {
        Task<string?> GetAsync(string key);
        Task SetAsync(string key, string value);
        bool Remove(string key);
    }

    public static class SecureStorage
    {
        private sealed class Store : ISecureStorage
        {
            private readonly JsonStore _json = new("securestorage.json");
            public Task<string?> GetAsync(string key) => Task.FromResult(_json.Get(key));
            /// <summary>
            /// A null value removes the key here, where MAUI's SecureStorage throws
            /// ArgumentNullException.
            /// </summary>
            public Task SetAsync(string key, string value) { _json.Set(key, value); return Task.CompletedTask; }
            public bool Remove(string key) { var had = _json.Get(key) != null; _json.Set(key, null); return had; }
        }

        public static ISecureStorage Default { get; } = new Store();
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    using Microsoft.Maui.Storage;

    public class OpenFileRequest
    {
        public OpenFileRequest() { }
        public OpenFileRequest(string? title, FileBase file) { Title = title; File = file; }
        public string? Title { get; set; }
        public FileBase? File { get; set; }
    }

    public interface ILauncher
    {
        Task<bool> OpenAsync(Uri uri);
        Task<bool> OpenAsync(OpenFileRequest request);
    }

    /// <summary>Prints "[Launcher] open &lt;target&gt;" and, where a display exists, hands the target to xdg-open.</summary>
    public static class Launcher
    {
        private sealed class Impl : ILauncher
        {
            public Task<bool> OpenAsync(Uri uri) => Open(uri.ToString());

            public Task<bool> OpenAsync(OpenFileRequest request)
            {
                var path = request.File?.FullPath ?? throw new ArgumentNullException(nameof(request));
                if (!System.IO.File.Exists(path)) throw new FileNotFoundException(path);
                return Open(path);
            }

            private static Task<bool> Open(string target)
            {
                Console.Error.WriteLine($"[Launcher] open {target}");
                var display = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
                    || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
                if (!display || Environment.GetEnvironmentVariable("MAUISTUB_NO_LAUNCH") == "1") return Task.FromResult(false);
                // Success means only that xdg-open started. Its exit is not awaited, so a target
                // it cannot open still gives true.
                try { Process.Start(new ProcessStartInfo("xdg-open", target) { UseShellExecute = false }); return Task.FromResult(true); }
                catch { return Task.FromResult(false); }
            }
        }

        public static ILauncher Default { get; } = new Impl();
    }
}

namespace Microsoft.Maui.Networking
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }
    public enum ConnectionProfile { Unknown, Bluetooth, Cellular, Ethernet, WiFi }

    public class ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> profiles) : EventArgs
    {
        public NetworkAccess NetworkAccess { get; } = access;
        public IEnumerable<ConnectionProfile> ConnectionProfiles { get; } = profiles;
    }

    public interface IConnectivity
    {
        NetworkAccess NetworkAccess { get; }
        event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    }

    /// <summary>MAUISTUB_NETWORK (internet|local|none) when set, else Internet while any non-loopback interface is up.</summary>
    public static class Connectivity
    {
        private sealed class Impl : IConnectivity
        {
            public NetworkAccess NetworkAccess => Environment.GetEnvironmentVariable("MAUISTUB_NETWORK")?.ToLowerInvariant() switch
            {
                "internet" => NetworkAccess.Internet,
                "local" => NetworkAccess.Local,
                "none" => NetworkAccess.None,
                _ => NetworkInterface.GetIsNetworkAvailable() ? NetworkAccess.Internet : NetworkAccess.None,
            };

            public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged
            {
                add { if (_handlers.Count == 0) NetworkChange.NetworkAvailabilityChanged += Raise; _handlers.Add(value!); }
                remove { _handlers.Remove(value!); if (_handlers.Count == 0) NetworkChange.NetworkAvailabilityChanged -= Raise; }
            }

            private readonly List<EventHandler<ConnectivityChangedEventArgs>> _handlers = new();

            private void Raise(object? sender, NetworkAvailabilityEventArgs e)
            {
                // Every change reports Ethernet as the sole profile, whatever interface changed.
                // Only availability changes raise the event; address changes do not.
                var args = new ConnectivityChangedEventArgs(NetworkAccess, new[] { ConnectionProfile.Ethernet });
                foreach (var h in _handlers.ToArray()) h(this, args);
            }
        }

        public static IConnectivity Current { get; } = new Impl();
    }
}
