using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Platform;

namespace BoxCar.App;

/// <summary>
/// Real app icon for unpackaged macOS runs (`dotnet run`, dev iteration). The .app bundle
/// sets its own; Cocoa draws a generic placeholder for a packageless process, so we hand
/// it the icon over the Objective-C runtime.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacDockIcon
{
    private const string Icon = "avares://BoxCar.App/Assets/AppIcon.icns";
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjC)] private static extern nint objc_getClass(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(ObjC)] private static extern nint sel_registerName(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(ObjC)] private static extern nint objc_autoreleasePoolPush();
    [DllImport(ObjC)] private static extern void objc_autoreleasePoolPop(nint pool);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint self, nint sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint self, nint sel, nint arg);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint self, nint sel, nint bytes, nint length);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint SendString(nint self, nint sel,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    private static nint Sel(string name) => sel_registerName(name);

    /// <summary>
    /// Returns early when Info.plist names CFBundleIconFile; only then is the embedded asset
    /// loaded.
    /// </summary>
    public static void ApplyIfUnbundled()
    {
        // Objects returned by convenience constructors are autoreleased; the pool drained in
        // finally releases them, since no run loop drains it here.
        var pool = objc_autoreleasePoolPush();
        try
        {
            var bundle = Send(objc_getClass("NSBundle"), Sel("mainBundle"));
            var key = SendString(objc_getClass("NSString"), Sel("stringWithUTF8String:"), "CFBundleIconFile");
            if (Send(bundle, Sel("objectForInfoDictionaryKey:"), key) != nint.Zero)
                return; // launched from the .app — bundle supplies the icon

            // The icon bytes are copied to unmanaged memory and wrapped in NSData.
            using var ios = AssetLoader.Open(new Uri(Icon));
            using var buffer = new MemoryStream();
            ios.CopyTo(buffer);
            var bytes = buffer.ToArray();
            var mem = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, mem, bytes.Length);
                // dataWithBytes copies the bytes, so freeing mem in finally is done after NSData
                // holds its own copy.
                var data = Send(objc_getClass("NSData"), Sel("dataWithBytes:length:"), mem, bytes.Length);
                var alloc = Send(objc_getClass("NSImage"), Sel("alloc"));
                // alloc/init yields an owned image, released below after the application has taken
                // it.
                var image = Send(alloc, Sel("initWithData:"), data);
                // Returning here still frees mem and pops the pool through the finally blocks.
                if (image == nint.Zero) return;
                var app = Send(objc_getClass("NSApplication"), Sel("sharedApplication"));
                Send(app, Sel("setApplicationIconImage:"), image);
                Send(image, Sel("release"));
            }
            finally
            {
                Marshal.FreeHGlobal(mem);
            }
        }
        catch
        {
            // Cosmetic only — never let icon handling take the app down.
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }
}
