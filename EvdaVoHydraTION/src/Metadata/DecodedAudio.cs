/*
 * Holds the outcome of decoding a track to a temporary WAV file: the file's path, the decoder
 * diagnosis, a truncation flag, and either a permanent failure or a transient one with a retry
 * delay. Disposing the object deletes the WAV file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Wynik dekodu do WAV: artefakt w katalogu run (§5.9b), diagnoza dekodera,
/// flaga ucięcia i ewentualna przyczyna awarii. Dispose usuwa artefakt z dysku.
/// </summary>
public sealed class DecodedAudio : IDisposable
{
    /// <summary>Ścieżka zdekodowanego pliku WAV albo null.</summary>
    public string? WavPath { get; }
    /// <summary>Trwała przyczyna awarii dekodera.</summary>
    public string? PermanentFailure { get; }
    /// <summary>Przejściowa przyczyna awarii dekodera.</summary>
    public string? TransientFailure { get; }
    /// <summary>Termin ponowienia po awarii przejściowej.</summary>
    public TimeSpan? RetryAfter { get; }
    /// <summary>Czy dekod został ucięty.</summary>
    public bool Truncated { get; }
    /// <summary>Stabilna diagnoza dekodera dla cache'a analizy.</summary>
    public string? Decoder { get; }

    /// <summary>
    /// Only code in the same assembly can create instances, and all values are set here once and
    /// never change afterwards.
    /// </summary>
    internal DecodedAudio(
        string wavPath,
        string decoder,
        string? permanent = null,
        string? transient = null,
        TimeSpan? retryAfter = null,
        bool truncated = false)
    {
        WavPath = wavPath;
        Decoder = decoder;
        PermanentFailure = permanent;
        TransientFailure = transient;
        RetryAfter = retryAfter;
        Truncated = truncated;
    }

    /// <summary>
    /// Artefakt dekodu to tymczasowy plik w katalogu run (§5.9b) —
    /// sprzątanie naturalnym końcem <c>using</c>, nie przez finalizer.
    /// </summary>
    public void Dispose()
    {
        // A null path leaves nothing to delete. Lock and permission errors are swallowed so that
        // disposing never throws, and disposing twice is harmless because deleting a missing file
        // does not throw.
        if (WavPath is null) return;
        try { File.Delete(WavPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
