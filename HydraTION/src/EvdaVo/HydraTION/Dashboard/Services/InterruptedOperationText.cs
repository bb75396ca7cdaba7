/*
 * Turns records of file operations cut short by the app closing into user messages, one for each
 * kind of removal. Lines groups attempt records by the part of the Id before '#' and keeps the
 * ordinally smallest Id, so op7, op7#2 and op7#3 give one line, for op7. Each message receives
 * only the file name from the record's path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvdaVo.HydraTION.Data;
using EvdaVo.HydraTION.Services;

namespace EvdaVo.HydraTION.Dashboard.Services;

public static class InterruptedOperationText
{
    private const string Closed = "(aplikacja została zamknięta lub przestała działać)";

    /// <summary>
    /// IsDefined is needed because TryParse also accepts integer text such as 999, which gives a
    /// value with no named member. Parsing is case-sensitive, and anything that fails gets the
    /// generic message.
    /// </summary>
    public static string For(string kind, string name)
        => System.Enum.TryParse<RemovalKind>(kind, out var parsed) && System.Enum.IsDefined(parsed)
            ? For(parsed, name)
            : Default(name);

    /// <summary>
    /// PhantomDelete alone takes its text from ApiText.Pl, with a key and a title built by
    /// StatePrefix.BaseNameOf(name). Every other case is an inline string that ends with Closed,
    /// and kinds without a case get Default instead of throwing.
    /// </summary>
    public static string For(RemovalKind kind, string name) => kind switch
    {
        RemovalKind.FileDelete => $"Usuwanie utworu „{name}” zostało przerwane {Closed}. Część plików mogła zostać usunięta; pozostałe nadal są w sesji. Jeśli nadal chcesz je usunąć, zrób to jeszcze raz.",
        RemovalKind.PhantomDelete => EvdaVo.HydraTION.I18n.ApiText.Pl("msg.err.phantom_interrupted", new Dictionary<string, object>
        {
            ["title"] = StatePrefix.BaseNameOf(name)
        }),
        RemovalKind.RescueReplaceSwap => $"Zastępowanie pliku „{name}” nowo dołączonym zostało przerwane {Closed}. Stary plik nadal jest w sesji. Jeśli nadal chcesz go zastąpić, dołącz plik jeszcze raz.",
        RemovalKind.RescueDecline => $"Usuwanie odrzuconego pliku „{name}” po pobraniu zamiennika zostało przerwane {Closed}. Plik nadal jest w sesji; możesz go usunąć ręcznie z folderu sesji.",
        RemovalKind.ReplaceApplyRename => $"Zastępowanie pliku „{name}” zamiennikiem zostało przerwane {Closed}. Sprawdź utwór w sesji; jeśli zamiennik nadal czeka, wybierz „Biorę zamiennik” jeszcze raz.",
        RemovalKind.ReplaceDecline => $"Usuwanie zamiennika „{name}” zostało przerwane {Closed}. Plik nadal jest w sesji. Jeśli nadal chcesz go usunąć, wybierz „Odrzuć zamiennik” jeszcze raz.",
        RemovalKind.OrphanNamingSweep => $"Sprzątanie starego pliku „{name}” zostało przerwane {Closed}. Plik nadal jest w sesji.",
        RemovalKind.TransferCopy => $"Przenoszenie „{name}” zostało przerwane {Closed}. Plik nadal jest w sesji. Jeśli nadal chcesz go przenieść, zrób to jeszcze raz.",
        RemovalKind.TransferFinalDelete => $"Usuwanie kopii „{name}” z folderu eksportu zostało przerwane {Closed}. Sprawdź folder eksportu.",
        RemovalKind.ArchiveSweep => $"Archiwizacja sesji została przerwana przy pliku „{name}” {Closed}. Część plików mogła już zostać usunięta tak, jak pokazało okno archiwizacji; pozostałe nadal są w sesji, a sesja jest na liście. Jeśli nadal chcesz ją zarchiwizować, zrób to jeszcze raz.",
        RemovalKind.StripRename => $"Zmiana nazwy pliku „{name}” (zdejmowanie przedrostka) została przerwana {Closed}. Sprawdź nazwę pliku w folderze sesji.",
        RemovalKind.StripRecord => $"Przywracanie starej nazwy pliku „{name}” zostało przerwane {Closed}. Lista starych i nowych nazw została na dysku.",
        _ => Default(name)
    };

    /// <summary>
    /// The generic message still names the file, so every interruption yields a usable line.
    /// </summary>
    private static string Default(string name)
        => $"Operacja na pliku „{name}” została przerwana {Closed}. Sprawdź plik; jeśli trzeba, powtórz akcję.";

    /// One line per interrupted operation of an item: attempt records share their first operation's Id up to '#', and only the first line is shown.
    public static IReadOnlyList<string> Lines(IEnumerable<FileOperation> interrupted)
        => interrupted.GroupBy(o => o.Id.Split('#')[0])
            .Select(g => g.OrderBy(o => o.Id, System.StringComparer.Ordinal).First())
            .Select(o => For(o.Kind, Path.GetFileName(o.Path)))
            .ToList();
}
