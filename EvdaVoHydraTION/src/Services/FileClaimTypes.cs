/*
 * Three immutable positional records, compared by value: two instances with equal fields are
 * equal.
 */
namespace EvdaVo.HydraTION.Services;

/// <summary>
/// Internal, so only this assembly can use it, unlike the two public records below.
/// </summary>
internal sealed record FileClaim( string Path, string Slot, string State );

public sealed record WaitingAlternative( string Path, string FileName, string BaseName, string State );

public sealed record ReviewNotice( ReviewNoticeKind Kind, string SessionName, string FileName, string Detail );
