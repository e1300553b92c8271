using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BoxCar.Engine.Windows.HyperV;

/// <summary>
/// The one piece of Host Compute Service knowledge BoxCar needs from managed code: the runtime
/// GUID of the running WSL VM.
///
/// Two strategies, in order: the computecore.dll API, then the hcsdiag tool as the fallback.
/// </summary>
public static class HcsInterop
{
    [DllImport("computecore.dll", ExactSpelling = true)]
    private static extern nint HcsCreateOperation(nint context, nint callback);

    [DllImport("computecore.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int HcsEnumerateComputeSystems(
        string query, nint operation);

    [DllImport("computecore.dll", ExactSpelling = true)]
    private static extern int HcsWaitForOperationResult(nint operation, uint timeoutMs, out nint resultDocument);

    [DllImport("computecore.dll", ExactSpelling = true)]
    private static extern void HcsCloseOperation(nint operation);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern nint LocalFree(nint mem);

    public static Guid? TryGetWslVmId()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // The API is tried first; hcsdiag runs only when it returns nothing.
        return TryGetViaHcsApi() ?? TryGetViaHcsdiag();
    }

    private static Guid? TryGetViaHcsApi()
    {
        nint operation = 0;
        nint result = 0;
        try
        {
            if ((operation = HcsCreateOperation(0, 0)) == 0)
                return null;

            // The query limits enumeration to compute systems owned by WSL.
            if (HcsEnumerateComputeSystems("{\"Owners\":[\"WSL\"]}", operation) < 0)
                return null;

            // Waits up to 5000 ms; a timeout or empty result falls through to hcsdiag.
            if (HcsWaitForOperationResult(operation, 5000, out result) < 0 || result == 0)
                return null;

            string? json = Marshal.PtrToStringUni(result); // HCS returns UTF-16
            if (string.IsNullOrEmpty(json)) return null;

            using var doc = JsonDocument.Parse(json);
            // The response is an array of compute system records.
            foreach (JsonElement el in doc.RootElement.EnumerateArray())
            {
                if (el.TryGetProperty("RuntimeId", out JsonElement rid) &&
                    Guid.TryParse(rid.GetString(), out Guid parsed))
                    return parsed;
            }
            return null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // The result buffer is freed with LocalFree and the operation closed on every path,
            // including early returns and exceptions.
            if (result != 0) LocalFree(result);
            if (operation != 0) HcsCloseOperation(operation);
        }
    }

    private static Guid? TryGetViaHcsdiag()
    {
        try
        {
            var psi = new ProcessStartInfo("hcsdiag", "list")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var p = Process.Start(psi);
            if (p is null) return null;

            // Output is read fully before the wait so a full pipe cannot block the child.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);

            // hcsdiag list prints one block per compute system: its GUID line, followed by a
            // line naming the owner. The last GUID seen before a line mentioning WSL is the
            // WSL VM's.
            Guid? current = null;
            foreach (string raw in output.Split('\n'))
            {
                string line = raw.Trim();
                if (Guid.TryParse(line, out Guid parsed))
                {
                    current = parsed;
                    continue;
                }
                // A WSL line before any GUID is ignored because current is still null.
                if (line.Contains("WSL", StringComparison.OrdinalIgnoreCase) && current is not null)
                    return current;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }
}
