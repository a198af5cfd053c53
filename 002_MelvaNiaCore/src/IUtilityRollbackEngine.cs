/*
 * Contract that evaluates a tree from its root under a given utility function.
 */
namespace MelvaNia.Core
{
    public interface IUtilityRollbackEngine
    {
        RollbackResult Evaluate(TreeNode root, IUtilityFunction utilityFunction);
    }
}
