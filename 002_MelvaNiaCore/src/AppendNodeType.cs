/*
 * Lists the two node kinds, Decision and Chance, offered for appending.
 */
namespace MelvaNia.Core;

public enum AppendNodeType
{
    Decision,
    Chance
}
