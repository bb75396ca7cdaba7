/*
 * Totals for one finished download job: the session folder it wrote to, how many tracks it saw,
 * downloaded, could not find or skipped, and whether it was cancelled.
 */
namespace EvdaVo.HydraTION.Models;

public sealed record DownloadSummary(
    string SessionDirectory,
    int Total,
    int Downloaded,
    int NotFound,
    int Skipped,
    bool Cancelled);
