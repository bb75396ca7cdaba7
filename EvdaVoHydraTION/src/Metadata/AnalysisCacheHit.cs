using System.Text.Json;

namespace EvdaVo.HydraTION.Metadata;

/// <summary>
/// Cached audio analysis for one track.
/// </summary>
/// <param name="Analysis">The raw JSON object stored by the analysis.</param>
/// <param name="PeaksCount">Number of samples (used to size UI Waveform).</param>
public sealed record AnalysisCacheHit(JsonElement Analysis, int PeaksCount);
