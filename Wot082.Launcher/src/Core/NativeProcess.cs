/*
 * Looks up another process's full executable path in three kernel32 steps: open it with limited
 * query access, read the image name into a buffer, and close the handle in a finally. A failure to
 * open or query returns null, which callers treat as unknown.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Wot082.Launcher.Core;

/// <summary>Full image path of another process, read through kernel32.</summary>
internal static class NativeProcess
{
    /// <summary>
    /// PROCESS_QUERY_LIMITED_INFORMATION, the narrowest right that allows the image-name query.
    /// </summary>
    private const uint QueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageName", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>Null when the process can't be opened or queried.</summary>
    public static string? ImagePath(int pid)
    {
        nint handle = OpenProcess(QueryLimitedInformation, false, pid);
        if (handle == IntPtr.Zero) return null;
        try
        {
            var name = new StringBuilder(1024);
            // size is in/out: capacity going in, and on success the number of characters written,
            // so ToString(0, size) drops the unused buffer.
            int size = name.Capacity;
            return QueryFullProcessImageName(handle, 0, name, ref size) ? name.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }
}
