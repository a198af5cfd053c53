/*
 * Contract for model sensitivity analysis, varying either one input or two inputs jointly.
 */
namespace MelvaNia.Core
{
    public interface ISensitivityAnalyzer
    {
        OneWaySensitivityResult AnalyzeOneWay(DecisionTreeModel model, SensitivityInput input);
        TwoWaySensitivityResult AnalyzeTwoWay(DecisionTreeModel model, SensitivityInput input1, SensitivityInput input2);
    }
}
