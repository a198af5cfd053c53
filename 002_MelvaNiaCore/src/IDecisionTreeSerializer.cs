/*
 * Contract for turning a decision tree model into a string and back.
 */
namespace MelvaNia.Core
{
    public interface IDecisionTreeSerializer
    {
        string Serialize(DecisionTreeModel model);

        DecisionTreeModel Deserialize(string data);
    }
}
