/*
 * The two kinds of search scope that telemetry tells apart: a whole element (one wanted track)
 * and one variant query of it.
 */
namespace EvdaVo.HydraTION.Services;

public enum SearchScopeKind
{
    Element,
    Variant,
}
