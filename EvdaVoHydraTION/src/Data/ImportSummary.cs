namespace EvdaVo.HydraTION.Data;

/// <summary>
/// Wynik importu historii: liczba przeskanowanych sesji, utworzonych i
/// dopasowanych utworów, upsertowanych źródeł oraz zaimportowanych pól metadanych.
/// </summary>
public sealed record ImportSummary(
    int SessionsScanned,
    int TracksCreated,
    int TracksMatched,
    int SourcesUpserted,
    int MetadataFieldsImported);
