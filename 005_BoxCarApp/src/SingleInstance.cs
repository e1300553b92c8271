using System;
using System.IO;
using System.Text;
using BoxCar.Core;

namespace BoxCar.App;

/// <summary>
/// One-instance gate: an exclusive file lock held for the process's lifetime, with the
/// holder's process id written into the file.
/// </summary>
internal static class SingleInstance
{
    private static FileStream? _lock; // held open for process lifetime; exclusive by design

    public static bool TryAcquire()
    {
        Directory.CreateDirectory(AppPaths.Root);
        try
        {
            _lock = new FileStream(
                Path.Combine(AppPaths.Root, "app.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            // The file is truncated so that a shorter PID does not leave trailing digits from an
            // earlier holder.
            _lock.SetLength(0);
            _lock.Write(Encoding.UTF8.GetBytes(Environment.ProcessId.ToString()));
            _lock.Flush();
            return true;
        }
        catch (IOException)
        {
            // A share violation means another process holds the file. Other IO failures also read
            // as "another instance is running".
            return false;
        }
    }

    public static void Release()
    {
        _lock?.Dispose();
        _lock = null;
    }
}
