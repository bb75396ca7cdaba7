/*
 * Declares a record that reports analyser availability: the mode, the local command and whether it
 * is available, whether a cloud endpoint is configured and its URL. It also declares two analysis
 * failures, one carrying an optional file path. Both failures derive from
 * InvalidOperationException, so handlers for that type catch them too.
 */
using System.Net.Http.Json;
using System.Text.Json;
using EvdaVo.HydraTION.I18n;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Metadata;

public sealed record AnalyzerAvailability(
    string Mode,
    bool LocalAvailable,
    string LocalCommand,
    bool CloudConfigured,
    string CloudUrl,
    string? Note = null);

/// <summary>
/// Porażka analizy związana z plikiem audio (np. plik nie istnieje lub nie daje się dekodować).
/// </summary>
public sealed class AnalysisFileException : InvalidOperationException
{
    public AnalysisFileException(string message, string? filePath = null) : base(message)
        => FilePath = filePath;

    public string? FilePath { get; }
}

public sealed class AnalysisIndistinctException : InvalidOperationException
{
    public AnalysisIndistinctException(string message) : base(message)
    {
    }
}
