/*
 * Writes the wintun.dll embedded in the assembly to a fixed folder under the machine-wide
 * application data path, loads it, and routes this assembly's wintun.dll imports to the loaded
 * handle. Ensure does this once per process, under a lock.
 */
using System.Runtime.InteropServices;

namespace GarlaTix.Shared;

/// <summary>把内嵌的 wintun.dll 落盘为真实文件后加载。
///
/// 用 NativeLibrary.SetDllImportResolver 把 [DllImport("wintun.dll")]
/// 指向落盘的文件，对 P/Invoke 透明。</summary>
public static class WintunNative
{
    private const string ResourceName = "wintun.dll";
    private const string Version = "0.14.1"; // 与构建打包的 wintun.dll 一致

    public static void Ensure()
    {
        // _ready is set only after the resolver is installed, so a failed attempt throws and the
        // next call retries; the guard also stops a second SetDllImportResolver call, which would
        // throw.
        if (_ready) return;
        lock (Gate)
        {
            if (_ready) return;
            var assembly = typeof(WintunNative).Assembly;

            // 落到全机固定路径（%ProgramData%），不用进程级临时目录。
            var drop = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "FlashLink", "wintun-" + Version);
            var dll = Path.Combine(drop, ResourceName);

            byte[] expected;
            using (var src = assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException(
                    "exe 内缺少 wintun.dll 资源"))
            using (var buf = new MemoryStream())
            {
                src.CopyTo(buf);
                expected = buf.ToArray();
            }

            bool current = false;
            if (File.Exists(dll))
            {
                using var existing = File.OpenRead(dll);
                current = SameContent(existing, expected);
            }
            if (!current)
            {
                Directory.CreateDirectory(drop);
                // Writing to a uniquely named temp file and then moving it means the final path
                // never holds a partly written DLL.
                var tmp = dll + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (var dst = File.Create(tmp))
                {
                    dst.Write(expected, 0, expected.Length);
                }
                File.Move(tmp, dll, overwrite: true);
            }

            // 加载期间持有只读共享句柄，文件内容须与内嵌资源逐字节一致。
            nint handle;
            // FileShare.Read keeps writers out while this handle is open, so the bytes checked are
            // the bytes loaded.
            using (var held = new FileStream(dll, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!SameContent(held, expected))
                    throw new InvalidOperationException(
                        "wintun.dll 与 exe 内嵌资源不一致");
                handle = NativeLibrary.Load(dll);
            }

            // [DllImport("wintun.dll")] 透明指向刚落盘的实体文件。
            NativeLibrary.SetDllImportResolver(assembly, (name, _, __) =>
                string.Equals(name, ResourceName, StringComparison.OrdinalIgnoreCase)
                    ? handle
                    : IntPtr.Zero);
            _ready = true;
        }
    }

    private static bool SameContent(Stream s, byte[] expected)
    {
        if (s.Length != expected.Length) return false;
        using var buf = new MemoryStream();
        s.CopyTo(buf);
        // GetBuffer can be longer than the data, so only the first Length bytes are compared.
        return buf.GetBuffer().AsSpan(0, (int)buf.Length).SequenceEqual(expected);
    }

    private static readonly object Gate = new();
    private static bool _ready;
}
