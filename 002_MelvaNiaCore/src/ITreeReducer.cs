/*
 * Contract that collapses or expands the subtree at a node id, returning a model.
 */
namespace MelvaNia.Core
{
    public interface ITreeReducer
    {
        DecisionTreeModel CollapseSubtree(DecisionTreeModel model, string nodeId);
        DecisionTreeModel ExpandSubtree(DecisionTreeModel model, string nodeId);
    }
}
