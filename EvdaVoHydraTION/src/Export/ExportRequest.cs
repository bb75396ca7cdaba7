namespace EvdaVo.HydraTION.Export;

/// <summary>
/// How files are to be written into one shared folder (destination alias).
/// </summary>
/// <param name="TargetDirectory">The shared folder.</param>
/// <param name="Options">Tag-writing options.</param>
/// <param name="Names">Naming recipe.</param>
/// <param name="PersonalTags">Append the principal's personal annotation keyword.</param>
/// <param name="BlockMaxBytesUtf8">Payload budget per comment block in UTF-8 bytes. Default 256.</param>
/// <param name="CommentsBudgetChars">Character budget for comments. Default 256.</param>
/// <param name="SetTimeColour">Wraps the "imported at" timestamp set.</param>
/// <param name="OwnerGone">Wraps the "owner no longer present" record.</param>
public sealed record ExportRequest(
    string TargetDirectory,
    AudioTagWriter.Options Options,
    AudioTagWriter.Names Names,
    bool PersonalTags,
    int BlockMaxBytesUtf8 = 256,
    int CommentsBudgetChars = 256,
    Func<string, string>? SetTimeColour = null,
    Func<string, string>? OwnerGone = null);
