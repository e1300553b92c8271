using System.Runtime.InteropServices;

namespace BoxCar.Engine.Mac;

/// <summary>Hands a path to a named group, leaving its owner as it is.</summary>
internal static class UnixOwnership
{
    // struct group { char *gr_name; char *gr_passwd; gid_t gr_gid; ... }: the gid follows two pointers.
    private static readonly int GidOffset = 2 * IntPtr.Size;

    [DllImport("libc", EntryPoint = "getgrnam")]
    private static extern IntPtr GetGroupByName(string name);

    [DllImport("libc", EntryPoint = "chown", SetLastError = true)]
    private static extern int Chown(string path, uint owner, uint group);

    /// <summary>False when the group does not exist or the change is refused.</summary>
    public static bool TrySetGroup(string path, string group)
    {
        var entry = GetGroupByName(group);
        if (entry == IntPtr.Zero) return false;
        var gid = (uint)Marshal.ReadInt32(entry, GidOffset);
        // An owner of (uid_t)-1 leaves the owner unchanged.
        return Chown(path, uint.MaxValue, gid) == 0;
    }
}
