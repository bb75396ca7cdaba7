/*
 * Moves files to the platform trash behind ISystemTrash. NoSystemTrash always answers that no
 * trash exists, while MacSystemTrash calls Foundation's NSFileManager through raw Objective-C
 * messages. Every native call runs inside an autorelease pool that is popped before the method
 * returns, and any native string is copied into a managed string before that pop. A volume that
 * reports trash as unsupported yields NoTrash rather than Failed, so callers can tell a missing
 * trash from a failed move.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace EvdaVo.HydraTION.Services;

/// <summary>The platform's own trash, and nothing else.</summary>
/// <remarks>
/// <para>
/// Unsupported trash is its own outcome. This implementation never
/// copies the file or deletes it permanently merely to simulate Trash.
/// </para>
/// </remarks>
public sealed class NoSystemTrash : ISystemTrash
{
    public bool HasTrashFor(string path) => false;
    public TrashResult MoveToTrash(string path) => new TrashResult(TrashOutcome.NoTrash, null, null);
}

/// <summary>
/// macOS's own FileManager trash through the Objective-C runtime already in
/// the process. Both return slots are consumed and autoreleased: their error
/// contains the requested path, and that path must not outlive this call in
/// retained native records.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacSystemTrash : ISystemTrash
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private const string FoundationPath =
        "/System/Library/Frameworks/Foundation.framework/Foundation";
    private const nuint NSTrashDirectory = 102;
    private const nuint NSUserDomainMask = 1;
    private const long NSFeatureUnsupportedError = 3328;

    // Foundation is a framework, loaded lazily.
    private static readonly Lazy<bool> Foundation = new(() =>
        NativeLibrary.TryLoad(FoundationPath, out _));

    [DllImport(ObjC)] private static extern nint objc_getClass(string name);
    [DllImport(ObjC)] private static extern nint sel_registerName(string name);
    [DllImport(ObjC)] private static extern nint objc_autoreleasePoolPush();
    [DllImport(ObjC)] private static extern void objc_autoreleasePoolPop(nint pool);
    /// <summary>
    /// objc_msgSend is bound once for each argument and return shape, because each call must match
    /// the native signature the selector expects.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint selector, nint a);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint SendUtf8(nint receiver, nint selector,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string text);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint SendCode(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern byte SendTrash(nint receiver, nint selector, nint url,
        out nint resultingUrl, out nint error);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint SendUrlForDirectory(nint receiver, nint selector,
        nuint directory, nuint domain, nint appropriateForUrl, byte create, out nint error);

    private static nint FileUrl(string path) => Send(objc_getClass("NSURL"),
        sel_registerName("fileURLWithPath:"),
        SendUtf8(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), path));

    /// <summary>
    /// UTF8String points into memory owned by the autoreleased object, so this copy must happen
    /// before the pool is popped; nil gives null.
    /// </summary>
    private static string? Text(nint nsString) => nsString == 0 ? null
        : Marshal.PtrToStringUTF8(Send(nsString, sel_registerName("UTF8String")));

    private static nint FileManager() => Send(objc_getClass("NSFileManager"),
        sel_registerName("defaultManager"));

    public bool HasTrashFor(string path)
    {
        if (!Foundation.Value) return false;
        var location = Path.GetFullPath(path);
        // Walks up to the nearest existing directory, because a file path never passes
        // Directory.Exists: /Users/u/Music/t.mp3 is checked as /Users/u/Music. Reaching the root
        // with nothing existing returns false.
        while (!Directory.Exists(location))
        {
            var parent = Path.GetDirectoryName(location);
            if (string.IsNullOrEmpty(parent)) return false;
            location = parent;
        }
        var pool = objc_autoreleasePoolPush();
        try
        {
            // A non-nil URL means the volume holding that location has a user trash. create=1 lets
            // Foundation create the folder, and the error is discarded.
            return SendUrlForDirectory(FileManager(),
                sel_registerName("URLForDirectory:inDomain:appropriateForURL:create:error:"),
                NSTrashDirectory, NSUserDomainMask, FileUrl(location), 1, out _) != 0;
        }
        finally { objc_autoreleasePoolPop(pool); }
    }

    // One call, trashItemAtURL:resultingItemURL:error:.
    public TrashResult MoveToTrash(string path)
    {
        var full = Path.GetFullPath(path);
        if (!Foundation.Value)
            return new TrashResult(TrashOutcome.NoTrash, null, null);
        // Only existing regular files continue; a directory path also fails here, because
        // File.Exists is false for it.
        if (!File.Exists(full))
            return new TrashResult(TrashOutcome.Failed, null, "Pliku nie ma na dysku.");  // nothing was copied

        var pool = objc_autoreleasePoolPush();
        try
        {
            var manager = FileManager();
            // A nonzero byte means YES. resultingUrl may still be nil, which is reported as a null
            // path.
            if (SendTrash(manager, sel_registerName("trashItemAtURL:resultingItemURL:error:"),
                FileUrl(full), out var resultingUrl, out var error) != 0)
            {
                return new TrashResult(TrashOutcome.Trashed, resultingUrl == 0 ? null
                    : Text(Send(resultingUrl, sel_registerName("path"))), null);
            }
            var message = error == 0 ? null
                : Text(Send(error, sel_registerName("localizedDescription")));
            // The unsupported-feature code becomes NoTrash. Any other error, or a missing error
            // object, gives Failed with the localized message when one exists.
            return new TrashResult(
                error != 0 && SendCode(error, sel_registerName("code")) == NSFeatureUnsupportedError
                    ? TrashOutcome.NoTrash
                    : TrashOutcome.Failed,
                null, message);
        }
        finally { objc_autoreleasePoolPop(pool); }
    }
}
