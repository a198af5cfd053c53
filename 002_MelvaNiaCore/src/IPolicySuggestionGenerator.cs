/*
 * Contract that builds a policy suggestion from a tree's root node.
 */
namespace MelvaNia.Core
{
    public interface IPolicySuggestionGenerator
    {
        PolicySuggestion Generate(TreeNode root);
    }
}
