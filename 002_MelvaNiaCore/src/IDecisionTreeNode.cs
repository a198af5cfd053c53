/*
 * Read-only view of a tree node: its name, kind, expected value and children.
 */
namespace MelvaNia.Core
{
    public interface IDecisionTreeNode
    {
        string Name { get; }
        NodeType NodeType { get; }
        double ExpectedValue { get; }
        IReadOnlyList<IDecisionTreeNode> Children { get; }
    }
}
