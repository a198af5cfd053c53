/*
 * Distinguishes decision, chance and terminal nodes in a decision tree.
 */
namespace MelvaNia.Core
{
    public enum NodeType
    {
        Decision,
        Chance,
        Terminal
    }
}
