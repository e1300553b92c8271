using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;

namespace BoxCar.App;

/// <summary>
/// Sizes the panel's blur layer to the panel's own rect, rounded.
/// The one behind-window NSVisualEffectView in the content view is the blur layer
/// Avalonia creates for the window; it is inset by the panel margin and its layer is
/// given the corner radius, so the rounded panel's corners show the desktop instead of
/// the un-blurred window background.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacPanelBlur
{
    //   NSVisualEffectBlendingModeBehindWindow = 0
    //   NSVisualEffectStateActive              = 1 (blur even while the panel is inactive)
    private const nint BlendingModeBehindWindow = 0;
    /// <summary>
    /// Keeps the blur drawn even when the window is not key.
    /// </summary>
    private const nint StateActive = 1;

    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjC)] private static extern nint objc_getClass(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(ObjC)] private static extern nint sel_registerName(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(ObjC)] private static extern nint objc_autoreleasePoolPush();
    [DllImport(ObjC)] private static extern void objc_autoreleasePoolPop(nint pool);

    // All of these dispatch through objc_msgSend; NSRect returns are handled in SendRect.
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint self, nint sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint self, nint sel, nint arg);
    /// <summary>
    /// BOOL arguments are passed as a single byte, 1 for YES and 0 for NO.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void Send(nint self, nint sel, byte arg);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void Send(nint self, nint sel, double arg);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void Send(nint self, nint sel, CGRect arg);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint SendInteger(nint self, nint sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SendBool(nint self, nint sel, nint arg);

    /// <returns>False when the blur view or its layer is absent, or the panel is too small
    /// for the radius.</returns>
    public static bool Fit(nint nsWindow, Thickness margin, double radius)
    {
        // Pops in finally so autoreleased objects are drained on every return path, including the
        // early false returns.
        var pool = objc_autoreleasePoolPush();
        try
        {
            var contentView = Send(nsWindow, Sel("contentView"));
            var blurView = FindBlurView(contentView);
            if (blurView == nint.Zero) return false;

            // Only the size is used; the frame origin is recomputed from the margins.
            var bounds = SendRect(contentView, Sel("bounds")).Size;
            var width = bounds.Width - margin.Left - margin.Right;
            var height = bounds.Height - margin.Top - margin.Bottom;
            // Example: 300-wide bounds, margins 10 and 10, radius 12: width 280 passes; a width
            // under 24 would return false before any change.
            if (width < 2 * radius || height < 2 * radius) return false;

            // Content coordinates are bottom-up, so the origin is the bottom-left margin.
            Send(blurView, Sel("setFrame:"),
                new CGRect(new CGPoint(margin.Left, margin.Bottom), new CGSize(width, height)));

            // The layer is created lazily — without wantsLayer there's nothing to round.
            Send(blurView, Sel("setWantsLayer:"), (byte)1);
            var layer = Send(blurView, Sel("layer"));
            if (layer == nint.Zero) return false;

            Send(layer, Sel("setCornerRadius:"), radius);
            // Clips the blurred content to the rounded corners; corner radius alone rounds only
            // the layer's background.
            Send(layer, Sel("setMasksToBounds:"), (byte)1);
            Send(blurView, Sel("setState:"), StateActive);

            // Transparent window + fully-rounded blur rect: gap and corners show the desktop.
            Send(nsWindow, Sel("setOpaque:"), (byte)0);
            // Class throws when NSColor isn't loaded; the exception is not caught here and reaches
            // the caller after the pool is popped.
            Send(nsWindow, Sel("setBackgroundColor:"), Send(Class("NSColor"), Sel("clearColor")));
            return true;
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    // The blur view is the content view's NSVisualEffectView subview with behind-window blending.
    private static nint FindBlurView(nint contentView)
    {
        if (contentView == nint.Zero) return nint.Zero;
        var effectClass = objc_getClass("NSVisualEffectView");
        if (effectClass == nint.Zero) return nint.Zero;

        var subviews = Send(contentView, Sel("subviews"));
        // count is an NSUInteger, read as a native-size integer so the loop bound matches.
        var count = SendInteger(subviews, Sel("count"));
        for (nint i = 0; i < count; i++)
        {
            var view = Send(subviews, Sel("objectAtIndex:"), i);
            // The first behind-window NSVisualEffectView in subview order wins; views with other
            // blending modes are skipped.
            if (SendBool(view, Sel("isKindOfClass:"), effectClass)
                && SendInteger(view, Sel("blendingMode")) == BlendingModeBehindWindow)
                return view;
        }
        return nint.Zero;
    }

    private static nint Class(string name)
    {
        var cls = objc_getClass(name);
        if (cls == nint.Zero)
            throw new InvalidOperationException($"Objective-C class {name} is not loaded.");
        return cls;
    }

    private static nint Sel(string name) => sel_registerName(name);

    // On x86-64 the 32-byte NSRect comes back through objc_msgSend_stret; elsewhere through
    // plain objc_msgSend.
    private static CGRect SendRect(nint self, nint sel) =>
        RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? SendRectStret(self, sel)
            : SendRectRegisters(self, sel);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern CGRect SendRectRegisters(nint self, nint sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend_stret")]
    private static extern CGRect SendRectStret(nint self, nint sel);

    // Local mirrors of the CoreGraphics structs; same layout as NSPoint/NSSize/NSRect.
    private readonly record struct CGPoint(double X, double Y);
    private readonly record struct CGSize(double Width, double Height);
    /// <summary>
    /// Field order and double width must match NSRect exactly: origin x, y then width, height, 32
    /// bytes.
    /// </summary>
    private readonly record struct CGRect(CGPoint Origin, CGSize Size);
}
