using System;
using System.Collections.Generic;
using Avalonia;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace BoxCar.App;

/// <summary>
/// A macOS system-bar item created directly over the Objective-C runtime. Clicks on its
/// button are routed to a callback through a target class registered once per process.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacStatusItem : IDisposable
{
    // NSSquareStatusItemLength.
    private const double SquareLength = -2;

    // The Objective-C class that receives the button's action. A registration failure
    // surfaces as an InvalidOperationException from the constructor.
    private const string TargetClassName = "BoxCarStatusItemTarget";

    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    /// <summary>
    /// Registered at most once per process, since the runtime keeps a class name registered for
    /// good and a second objc_allocateClassPair with the same name returns zero.
    /// </summary>
    private static nint _targetClass;
    /// <summary>
    /// Held in a static field so the delegate behind the native function pointer is never collected
    /// while the registered class can still call it.
    /// </summary>
    private static readonly ClickImp ClickThunk = OnClick;
    /// <summary>
    /// Maps each native target back to its managed item, because the native callback receives only
    /// the target pointer. An entry lives from construction until Dispose.
    /// </summary>
    private static readonly Dictionary<nint, MacStatusItem> Live = [];

    private readonly Action _clicked;
    private nint _item;
    private nint _target;

    public MacStatusItem(Action clicked)
    {
        _clicked = clicked;

        // Anything the runtime autoreleases during construction is drained when this pool is
        // popped, so only explicitly retained objects outlive the constructor.
        var pool = objc_autoreleasePoolPush();
        try
        {
            // statusItemWithLength: hands back an autoreleased item, so it is retained here.
            _item = Send(Send(Send(Class("NSStatusBar"), Sel("systemStatusBar")),
                Sel("statusItemWithLength:"), SquareLength), Sel("retain"));
            if (_item == nint.Zero)
            {
                throw new InvalidOperationException("The system status bar refused a new item.");
            }

            // The target is owned by this instance (alloc/init gives a +1 reference) and is
            // released in Dispose.
            _target = Send(Send(TargetClass(), Sel("alloc")), Sel("init"));

            // Registered before the button is wired, so a click can never reach a target missing
            // from the map.
            Live[_target] = this;

            // Clicks arrive through a target/action pair on the item's button.
            var button = Button;
            Send(button, Sel("setTarget:"), _target);
            Send(button, Sel("setAction:"), Sel("statusItemClicked:"));
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>The status item's button.</summary>
    private nint Button => Send(_item, Sel("button"));

    /// <summary>
    /// Installs the encoded image as this item's image. The buffer is copied before return,
    /// so the caller keeps ownership of its array.
    /// </summary>
    public void SetImage(byte[] encoded)
    {
        if (_item == nint.Zero) return;

        var pool = objc_autoreleasePoolPush();
        // Unmanaged memory, freed in the finally block whether or not the image decodes.
        var bytes = Marshal.AllocHGlobal(encoded.Length);
        try
        {
            Marshal.Copy(encoded, 0, bytes, encoded.Length);
            // The length is passed as nint to match NSUInteger on 64-bit platforms.
            var data = Send(Class("NSData"), Sel("dataWithBytes:length:"), bytes, (nint)encoded.Length);
            var image = Send(Send(Class("NSImage"), Sel("alloc")), Sel("initWithData:"), data);
            // An undecodable buffer leaves the current image in place; the finally block still
            // frees the buffer and pops the pool.
            if (image == nint.Zero) return;

            // Scale the image to the menu font's point size, keeping its aspect ratio.
            var size = SendSize(image, Sel("size"));
            // The menu font's point size is scaled by about 4/3 and floored. A 13-point menu font
            // gives floor(17.33) = 17.
            var pointSize = Math.Floor(SendDouble(
                Send(Class("NSFont"), Sel("menuFontOfSize:"), 0d),
                Sel("pointSize")) * 1.333333);
            // A zero height would divide by zero, so such an image keeps its own size.
            if (size.Height > 0)
            {
                // The width follows the height's scale. A 32×16 image at a point size of 17
                // becomes floor(32 × 17/16) = 34 wide by 17 high.
                Send(image, Sel("setSize:"),
                    new CGSize(Math.Floor(size.Width * (pointSize / size.Height)), pointSize));
            }
            Send(Button, Sel("setImage:"), image);

            // The button retains what it holds.
            Send(image, Sel("release"));
        }
        finally
        {
            Marshal.FreeHGlobal(bytes);
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>Sets the tooltip of the item's button.</summary>
    public void SetToolTip(string text)
    {
        if (_item == nint.Zero) return;

        var pool = objc_autoreleasePoolPush();
        // NSString copies the bytes during stringWithUTF8String:, so the buffer can be freed
        // straight afterwards.
        var utf8 = Marshal.StringToCoTaskMemUTF8(text);
        try
        {
            var value = Send(Class("NSString"), Sel("stringWithUTF8String:"), utf8);
            Send(Button, Sel("setToolTip:"), value);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>
    /// The frame of the item's window, rounded to whole units, with a top-left origin measured
    /// against the main screen's height.
    /// </summary>
    /// <remarks>
    /// Null when the item, its window or its screen is missing, or when the window's top edge
    /// is not at the top of its screen.
    /// </remarks>
    public PixelRect? ScreenBounds
    {
        get
        {
            if (_item == nint.Zero) return null;

            var pool = objc_autoreleasePoolPush();
            try
            {
                var window = Send(Button, Sel("window"));
                if (window == nint.Zero) return null;

                var screen = Send(window, Sel("screen"));
                // The first entry in NSScreen.screens is the screen whose bottom-left corner is
                // the origin of global coordinates, so its height is the reference for flipping.
                var main = Send(Send(Class("NSScreen"), Sel("screens")),
                    Sel("firstObject"));
                if (screen == nint.Zero || main == nint.Zero) return null;

                var frame = SendRect(window, Sel("frame"));    // AppKit rect, bottom-left origin
                var screenFrame = SendRect(screen, Sel("frame"));
                var mainHeight = SendRect(main, Sel("frame")).Size.Height;

                // The window's top edge must lie within one unit of its screen's top edge;
                // otherwise null is returned.
                if (Math.Abs(frame.Origin.Y + frame.Size.Height
                    - (screenFrame.Origin.Y + screenFrame.Size.Height)) > 1.0)
                {
                    return null;
                }

                // The Y value is flipped to a top-left origin. With a main height of 900 and a
                // window at y = 876 that is 24 high, Y becomes 900 − 876 − 24 = 0.
                return new PixelRect(
                    (int)Math.Round(frame.Origin.X),
                    (int)Math.Round(mainHeight - frame.Origin.Y - frame.Size.Height), // flip
                    (int)Math.Round(frame.Size.Width),
                    (int)Math.Round(frame.Size.Height));
            }
            finally
            {
                objc_autoreleasePoolPop(pool);
            }
        }
    }

    /// <summary>
    /// Pulls the item off the bar and releases it, then unregisters and releases its click target.
    /// </summary>
    public void Dispose()
    {
        // Dispose is idempotent: after the first call the item is zero and later calls return
        // immediately.
        if (_item == nint.Zero) return;

        Send(Send(Class("NSStatusBar"), Sel("systemStatusBar")),
            Sel("removeStatusItem:"), _item);
        Send(_item, Sel("release"));
        _item = nint.Zero;
        // The entry is removed before the release, so a late click finds no live item and does
        // nothing.
        Live.Remove(_target);
        Send(_target, Sel("release"));
        _target = nint.Zero;
    }

    // Called from native code: an exception must not escape into AppKit.
    private static void OnClick(nint self, nint cmd, nint sender)
    {
        try
        {
            // A click for a target that is no longer in the map is ignored.
            if (Live.TryGetValue(self, out var item)) item._clicked();
        }
        catch
        {
            // Nothing on the native stack can handle it.
        }
    }

    private static nint TargetClass()
    {
        if (_targetClass != nint.Zero) return _targetClass;

        // An extraBytes value of 0 means instances carry no extra storage, since the map holds all
        // per-item state.
        var cls = objc_allocateClassPair(Class("NSObject"), TargetClassName, 0);
        if (cls == nint.Zero)
        {
            throw new InvalidOperationException("Could not register BoxCarStatusItemTarget.");
        }

        // The type encoding "v@:@" describes a void return with self, _cmd and one object
        // argument, which matches ClickImp. The method is added before the class is registered
        // because methods must exist before registration.
        class_addMethod(cls, Sel("statusItemClicked:"),
            Marshal.GetFunctionPointerForDelegate<ClickImp>(ClickThunk), "v@:@");
        objc_registerClassPair(cls);
        _targetClass = cls;
        return cls;
    }

    private static nint Class(string name)
    {
        var cls = objc_getClass(name);
        if (cls == nint.Zero)
        {
            throw new InvalidOperationException("Objective-C class " + name + " is not loaded.");
        }
        return cls;
    }

    private static nint Sel(string name) => sel_registerName(name);

    // On x64 a CGRect comes back through a hidden pointer; elsewhere in registers.
    private static CGRect SendRect(nint self, nint sel) =>
        RuntimeInformation.ProcessArchitecture != Architecture.X64
            ? SendRectRegisters(self, sel)
            : SendRectStret(self, sel);

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport(ObjC, EntryPoint = "objc_allocateClassPair")]
    private static extern nint objc_allocateClassPair(nint superclass, string name, nint extraBytes);

    [DllImport(ObjC, EntryPoint = "objc_registerClassPair")]
    private static extern void objc_registerClassPair(nint cls);

    [DllImport(ObjC, EntryPoint = "class_addMethod")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool class_addMethod(nint cls, nint sel, nint imp, string types);

    [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPush")]
    private static extern nint objc_autoreleasePoolPush();

    [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPop")]
    private static extern void objc_autoreleasePoolPop(nint pool);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint self, nint sel);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint self, nint sel, nint arg);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint self, nint sel, nint bytes, nint length);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint self, nint sel, double arg);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void Send(nint self, nint sel, CGSize arg);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern double SendDouble(nint self, nint sel);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern CGSize SendSize(nint self, nint sel);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern CGRect SendRectRegisters(nint self, nint sel);

    /// <summary>
    /// Only used on x64, where objc_msgSend_stret returns structs too large for registers. On arm64
    /// this entry point does not exist.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend_stret")]
    private static extern CGRect SendRectStret(nint self, nint sel);

    private readonly record struct CGPoint(double X, double Y);

    private readonly record struct CGSize(double Width, double Height);

    private readonly record struct CGRect(CGPoint Origin, CGSize Size);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ClickImp(nint self, nint cmd, nint sender);
}
