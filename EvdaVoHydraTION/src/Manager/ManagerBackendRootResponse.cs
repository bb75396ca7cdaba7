/*
 * Deserialization shape; RootHint binds to the JSON property "rootHint" and stays null when that
 * property is absent.
 */
using System.Text.Json.Serialization;

namespace EvdaVo.HydraTION.Manager;

public sealed record ManagerBackendRootResponse(
    [property: JsonPropertyName("rootHint")] string? RootHint);
