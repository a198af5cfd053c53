/*
 * Rejects a null model, then returns the model's own Validate result without adding checks.
 */
namespace MelvaNia.Core;

public sealed class DecisionTreeValidator : IDecisionTreeValidator
{
    public DecisionTreeValidationResult Validate(DecisionTreeModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return model.Validate();
    }
}
