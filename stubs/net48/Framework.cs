// Stand-ins for the newer .NET members that Polyfill does not bring to .NET Framework / Mono (net48 build
// only): HMACSHA256.HashData, Environment.TickCount64 and NativeLibrary.
using System.Diagnostics;
using System.Reflection;

namespace System.Security.Cryptography
{
    public static class HmacSha256Stand
    {
        extension(HMACSHA256)
        {
            public static byte[] HashData(byte[] key, byte[] source)
            {
                using var h = new HMACSHA256(key);
                return h.ComputeHash(source);
            }
        }
    }
}

namespace System
{
    public static class EnvironmentStand
    {
        extension(Environment)
        {
            /// <summary>Milliseconds of a monotonic clock.</summary>
            public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        }
    }
}

namespace System.Runtime.InteropServices
{
    public delegate IntPtr DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath);

    /// <summary>
    /// Load opens the library with dlopen(RTLD_NOW | RTLD_GLOBAL). Mono has no import resolver; it finds a
    /// library already loaded under the imported name through its soname, so SetDllImportResolver keeps
    /// nothing. Mono binds a P/Invoke when it compiles the calling method, before TunDevice.Create has run
    /// WintunNative.Ensure, so this build loads the embedded wintun.dll when the assembly loads.
    /// </summary>
    public static class NativeLibrary
    {
        [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string file, int mode);
        [DllImport("libdl.so.2")] private static extern IntPtr dlerror();

        public static IntPtr Load(string libraryPath)
        {
            var h = dlopen(libraryPath, 2 | 0x100);
            if (h == IntPtr.Zero) throw new DllNotFoundException(Marshal.PtrToStringAnsi(dlerror()));
            return h;
        }

        public static void SetDllImportResolver(Assembly assembly, DllImportResolver resolver) { }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void PreloadWintun()
        {
            try { GarlaTix.Shared.WintunNative.Ensure(); } catch { /* TunDevice.Create reports it */ }
        }
    }
}
