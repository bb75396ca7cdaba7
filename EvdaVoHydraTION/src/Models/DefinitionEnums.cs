/*
 * Which definition list a write addresses (tags, set times, styles or kreacje), which of the three
 * indexed definition kinds a lookup or usage count means, and how a definition write ended.
 */
namespace EvdaVo.HydraTION.Models;

public enum DefinitionList
{
    Tag,
    SetTime,
    Style,
    Kreacja,
}

public enum DefinitionKind
{
    Tag,
    SetTime,
    Style,
}

public enum DefinitionWriteStatus
{
    Saved,
    Unchanged,
    Invalid,
    NotFound,
}
