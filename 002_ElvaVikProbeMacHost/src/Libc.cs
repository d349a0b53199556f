/*
 * Declares the few Linux C-library calls and flag values used for device access, ioctl requests
 * and memory mapping. Calls marked SetLastError keep errno for the caller to read after a failed
 * call; geteuid is not marked.
 */
namespace ElvaVik.Probe.MacHost;

using System.Runtime.InteropServices;

/// <summary>Minimal C-library imports.</summary>
internal static class Libc
{
    public const int O_RDONLY = 0x0000;
    public const int O_WRONLY = 0x0001;
    public const int O_RDWR = 0x0002;
    public const int O_NONBLOCK = 0x0800;
    /// <summary>
    /// Flag values are meant to be combined with a bitwise OR when passed to open.
    /// </summary>
    public const int O_CLOEXEC = 0x80000;
    public const int PROT_READ = 0x1;
    public const int MAP_SHARED = 0x1;
    /// <summary>
    /// mmap returns this value, not zero, when mapping fails.
    /// </summary>
    public static readonly nint MAP_FAILED = new(-1);
    [DllImport("libc", EntryPoint="open", SetLastError=true)]
    public static extern int open(string pfad, int flags);
    [DllImport("libc", EntryPoint="close", SetLastError=true)] public static extern int close(int fd);
    [DllImport("libc", EntryPoint="ioctl", SetLastError=true)] public static extern unsafe int ioctl(int fd, ulong anfrage, void* arg);
    /// <summary>
    /// Same ioctl entry point, but passes an int argument by value instead of a pointer.
    /// </summary>
    [DllImport("libc", EntryPoint="ioctl", SetLastError=true)] public static extern int ioctlWert(int fd, ulong anfrage, int wert);
    [DllImport("libc", EntryPoint="write", SetLastError=true)] public static extern unsafe nint write(int fd, void* puffer, nuint laenge);
    [DllImport("libc", EntryPoint="mmap", SetLastError=true)] public static extern nint mmap(nint adresse, nuint laenge, int prot, int flags, int fd, long versatz);
    [DllImport("libc", EntryPoint="munmap", SetLastError=true)] public static extern int munmap(nint adresse, nuint laenge);
    /// <summary>
    /// Returns the effective user id of the calling process; it reports no errors.
    /// </summary>
    [DllImport("libc", EntryPoint="geteuid")] public static extern uint geteuid();
    [DllImport("libc", EntryPoint="chown", SetLastError=true)] public static extern int chown(string pfad, int uid, int gid);
}
