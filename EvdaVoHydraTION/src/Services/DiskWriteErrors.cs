/*
 * Tells which failed writes mean the disk cannot take the download: a full volume (NoSpace) or a
 * refused write (WriteDenied). Classify looks at the exception and its inner exceptions: an
 * UnauthorizedAccessException, an IOException whose error number is "no space", "permission
 * denied", "operation not permitted" or "read-only file system" (Win32 codes on Windows, errno
 * elsewhere), or a SQLite "full" or "read-only" error. Anything else gives null. Code gives the
 * cause's short code and WaitText the Polish wait line shown for it.
 */
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace EvdaVo.HydraTION.Services;

public static class DiskWriteErrors
{
    // errno values shared by Linux and macOS.
    private const int EPERM = 1, EACCES = 13, ENOSPC = 28, EROFS = 30;
    // Win32 error codes, carried in the low word of an HRESULT.
    private const int ErrorAccessDenied = 5, ErrorHandleDiskFull = 39, ErrorDiskFull = 112, ErrorWriteProtect = 19;
    private const int SqliteReadOnly = 8, SqliteFull = 13;

    public static DiskPauseCause? Classify(Exception ex, OSPlatform? platform = null)
    {
        var windows = platform is { } p ? p == OSPlatform.Windows : OperatingSystem.IsWindows();
        for (var e = ex; e is not null; e = e.InnerException)
        {
            switch (e)
            {
                case UnauthorizedAccessException:
                    return DiskPauseCause.WriteDenied;
                case SqliteException sqlite when sqlite.SqliteErrorCode == SqliteFull:
                    return DiskPauseCause.NoSpace;
                case SqliteException sqlite when sqlite.SqliteErrorCode == SqliteReadOnly:
                    return DiskPauseCause.WriteDenied;
                case IOException io:
                    var code = windows ? io.HResult & 0xFFFF : io.HResult;
                    if (windows ? code is ErrorDiskFull or ErrorHandleDiskFull : code == ENOSPC)
                        return DiskPauseCause.NoSpace;
                    if (windows ? code is ErrorAccessDenied or ErrorWriteProtect : code is EACCES or EPERM or EROFS)
                        return DiskPauseCause.WriteDenied;
                    break;
            }
        }
        return null;
    }

    public static string Code(DiskPauseCause cause) => cause switch
    {
        DiskPauseCause.NoSpace => "no_space",
        _ => "write_denied",
    };

    public static string WaitText(DiskPauseCause cause) => cause switch
    {
        DiskPauseCause.NoSpace => "czeka: brak miejsca na dysku",
        _ => "czeka: brak prawa zapisu w folderze",
    };
}
