/*
 * Request body for editing one session field, with its value and diff.
 */
using System.Text.Json;

internal sealed record SessionEditBody(
    string Field, JsonElement NewValue, JsonElement Diff);
