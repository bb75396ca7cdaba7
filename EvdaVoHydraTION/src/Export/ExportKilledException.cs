/*
 * Exception type that signals an export was stopped.
 */
namespace EvdaVo.HydraTION.Export;

/// <summary>
/// The message is "killed after " followed directly by phase, unseparated.
/// </summary>
internal sealed class ExportKilledException(string phase) : Exception("killed after "+phase);
