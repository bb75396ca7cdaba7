/*
 * Supports error texts that stay translatable. DomainError builds an exception whose message is
 * the Polish rendering of a text key, and it stores the unrendered key and parameters in the
 * exception's Data slots. TryGet, KeyOrNull and ArgsOrNull later find that pair by walking the
 * inner-exception chain from the outermost exception, so a wrapped domain error can still be
 * rendered again. MessageDef and KeyMeta are the records that describe a message's plural forms
 * and a key's parameters, register and flags.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdaVo.HydraTION.I18n;

/// <summary>Message definition with optional plural forms.</summary>
/// <param name="Forms">Raw keys of forms; <c>null</c> for singular.</param>
/// <param name="PluralParam">Parameter name which selects the valid plural form.</param>
public sealed record MessageDef(string Text, string? PluralParam, IReadOnlyDictionary<string, string>? Forms)
{
    /// <summary>True when the message has plural forms.</summary>
    public bool IsPlural => Forms != null;
}

/// <summary>Errors whose message is rendered from a text key; the key and its parameters are kept in the exception's <c>Data</c>
/// so the message can be rendered again later.</summary>
public static class DomainError
{
    /// <summary>Names of the <c>Data</c> slots holding the text key and its parameters.</summary>
    public const string KeySlot = "hyd.textKey";
    /// <summary>
    /// Both slots must be present together; TryGet ignores an exception that carries only one of
    /// them.
    /// </summary>
    public const string ArgsSlot = "hyd.textArgs";

    /// <summary>Create an exception with a message rendered from the key and parameters, and store both in its <c>Data</c> slots.
    /// A string <c>operation</c> parameter is itself a key and is rendered before the message; the stored parameters keep it unrendered.</summary>
    public static TException Of<TException>(Func<string, TException> create, string key, params (string, object)[] args) where TException : Exception
    {
        // The pairs become an ordinal name dictionary, with null values stored as empty strings.
        IReadOnlyDictionary<string, object?> named = ConsoleText.Args(args);
        IReadOnlyDictionary<string, object?> rendered = named;

        if (named.TryGetValue("operation", out object? operation) && operation is string literal)
        {
            // Example: ("operation", "op.key") makes the message use the Polish text of op.key,
            // while Data keeps "op.key" so it can be translated again later. A non-string
            // operation is passed through unchanged.
            rendered = new Dictionary<string, object?>(named) { ["operation"] = ApiText.Pl(literal) };
        }

        TException exception = create(ApiText.Pl(key, rendered));
        exception.Data[KeySlot] = key;
        // The unrendered parameters are stored, not the rendered ones, so later rendering in
        // another language starts from keys.
        exception.Data[ArgsSlot] = named;
        return exception;
    }

    /// <summary>Text key found along the exception chain, or <c>null</c> when there is none.</summary>
    public static string? KeyOrNull(Exception ex) =>
        TryGet(ex, out string key, out _) ? key : null;

    /// <summary>Parameters of the text key found along the exception chain, or <c>null</c> when there is no key.</summary>
    public static IReadOnlyDictionary<string, object?>? ArgsOrNull(Exception ex) =>
        TryGet(ex, out _, out IReadOnlyDictionary<string, object?> args) ? args : null;

    /// <summary>Search the exception chain for the first exception carrying both a text key and its parameters.</summary>
    public static bool TryGet(Exception ex, out string key, out IReadOnlyDictionary<string, object?> args)
    {
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            // Arguments stored as any other dictionary type do not satisfy this test, and the
            // search moves on to the inner exception.
            if (current.Data[KeySlot] is string k && current.Data[ArgsSlot] is IReadOnlyDictionary<string, object?> a)
            {
                key = k; args = a;
                return true;
            }
        }

        // On a miss, the out values are an empty key and an empty dictionary; callers must rely on
        // the return value, not on the key being empty.
        key = ""; args = new Dictionary<string, object?>();
        return false;
    }
}

/// <summary>Description of a text key: its parameters, register, area and flags.</summary>
public sealed record KeyMeta(
    IReadOnlyDictionary<string, string> Params,
    string Rejestr,
    string Obszar,
    bool Risk,
    bool Fraction);
