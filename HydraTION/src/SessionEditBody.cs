/*
 * Holds a field name plus its new value and a diff, both kept as raw JSON elements.
 */
using System.Text.Json;

internal sealed record SessionEditBody(string Field, System.Text.Json.JsonElement NewValue, System.Text.Json.JsonElement Diff);
