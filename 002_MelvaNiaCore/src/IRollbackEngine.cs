/*
 * Contract that evaluates a tree from its root into a rollback result.
 */
namespace MelvaNia.Core
{
    public interface IRollbackEngine
    {
        RollbackResult Evaluate(TreeNode root);
    }
}
