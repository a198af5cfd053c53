/*
 * Contract for checking a decision tree model and returning a validation result.
 */
namespace MelvaNia.Core
{
    public interface IDecisionTreeValidator
    {
        DecisionTreeValidationResult Validate(DecisionTreeModel model);
    }
}
