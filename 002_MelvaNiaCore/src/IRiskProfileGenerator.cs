/*
 * Contract that builds a risk profile from a tree's root node.
 */
namespace MelvaNia.Core
{
    public interface IRiskProfileGenerator
    {
        RiskProfile Generate(TreeNode root);
    }
}
