/*
 * Tests the core decision engine on a five-node tree loaded from JSON, with no spreadsheet host.
 * The tests cover rollback and the optimal path, accumulated path values, validation, the decision
 * brief when minimizing, probability scaling, a JSON round trip, weight sensitivity,
 * force-to-outcome recipes and load errors. Each test loads its own copy of the tree, so edits to
 * nodes or settings stay within that test.
 */
using System.Text.Json;
using MelvaNia.Core;
using Xunit;

namespace MelvaNia.Tests;

public class CoreEngineTests
{
    // Invest costs 100 and leads to a 0.6/0.4 chance of 300 or 50; Skip pays 20.
    // Invest: -100 + 0.6 * 300 + 0.4 * 50 = 100, so Invest is optimal with EV 100.
    private const string SmallTreeJson = """
        {
          "RootId": "D",
          "Nodes": {
            "D": { "Type": "Decision", "Id": "D", "Name": "Invest?", "Options": [
              { "Name": "Invest", "ChildId": "C", "Value": -100 },
              { "Name": "Skip", "ChildId": "T3", "Value": 0 } ] },
            "C": { "Type": "Chance", "Id": "C", "Name": "Market", "Branches": [
              { "Name": "Up", "Probability": 0.6, "ChildId": "T1", "Value": 0 },
              { "Name": "Down", "Probability": 0.4, "ChildId": "T2", "Value": 0 } ] },
            "T1": { "Type": "Terminal", "Id": "T1", "Name": "High", "Value": 300 },
            "T2": { "Type": "Terminal", "Id": "T2", "Name": "Low", "Value": 50 },
            "T3": { "Type": "Terminal", "Id": "T3", "Name": "Nothing", "Value": 20 }
          }
        }
        """;

    [Fact]
    public void TreeFromJsonRollsBackToHandWorkedValueWithOptimalOption()
    {
        var model = DecisionTreeModel.FromJson(SmallTreeJson);

        // Compile then Rollback: the rolled-back root carries the EV, the chosen option and one
        // child per option.
        var result = model.Compile().Rollback();

        Assert.Equal(100, result.ExpectedValue, 9);
        Assert.Equal("Invest", result.SelectedDecisionOption);
        // Children are keyed by option name, and only the chosen option is flagged as optimal.
        Assert.True(result.Children!["Invest"].IsOptimalPath);
        Assert.False(result.Children["Skip"].IsOptimalPath);
        Assert.True(model.Validate().IsValid);
    }

    [Fact]
    public void AccumulatedValueIsThePathSumWithoutTheNodesOwnValue()
    {
        var model = DecisionTreeModel.FromJson(SmallTreeJson);

        // T1 is reached by Invest (−100) then Up (0), giving −100 with T1's own 300 left out; T3,
        // reached by Skip, sums to 0.
        Assert.Equal(-100, model.GetAccumulatedValue("T1"));
        Assert.Equal(0, model.GetAccumulatedValue("T3"));
    }

    [Fact]
    public void BriefOfAMinimizingTreeTakesEvpiOffTheRootCost()
    {
        // Minimizing, Skip's 20 is best; knowing the market first gives 0.6 × 20 + 0.4 × −50 = −8.
        var model = DecisionTreeModel.FromJson(SmallTreeJson);
        model.Settings.Maximize = false;

        // Key drivers and threats are turned off, so the brief is checked only for its EVPI
        // figures.
        var brief = DecisionBriefEngine.Compute(model, new DecisionBriefOptions { IncludeKeyDrivers = false, IncludeThreats = false });

        // Skip's 20 less the −8 available with perfect information gives an EVPI of 28, which
        // stays positive although the tree minimizes.
        Assert.Equal(28, brief.Evpi!.Value, 9);
        Assert.Equal(-8, brief.Evwpi!.Value, 9);
    }

    [Fact]
    public void ValidateNamesDanglingChildAndCycle()
    {
        var dangling = DecisionTreeModel.FromJson(SmallTreeJson);
        // Removing T2 leaves the Down branch pointing at a missing node; the error names the
        // chance node that holds the branch and the missing id.
        dangling.Remove("T2");
        var danglingResult = dangling.Validate();
        Assert.False(danglingResult.IsValid);
        Assert.Contains("C", danglingResult.ErrorNodeIds);
        Assert.Contains(danglingResult.Errors, e => e.Contains("T2"));

        var cyclic = DecisionTreeModel.FromJson(SmallTreeJson);
        // T3 becomes a decision whose only option leads back to the root, closing the loop D → T3
        // → D, and the root is among the flagged ids.
        cyclic.AddOrUpdate(new DecisionNodeDefinition("T3", "Loop", new[] { new DecisionOptionDefinition("Back", "D") }));
        var cyclicResult = cyclic.Validate();
        Assert.False(cyclicResult.IsValid);
        Assert.Contains("D", cyclicResult.ErrorNodeIds);
    }

    [Fact]
    public void ProbabilitiesOffHundredPercentFailOnlyWhereSettingsRequireIt()
    {
        var model = DecisionTreeModel.FromJson(SmallTreeJson);
        var chance = (ChanceNodeDefinition)model.Nodes["C"];
        model.AddOrUpdate(chance with { Branches = new[] { chance.Branches[0] with { Probability = 3 }, chance.Branches[1] with { Probability = 2 } } });

        Assert.True(model.Validate().IsValid);
        // In the default mode the weights are scaled to 3/5 and 2/5, which are the original 0.6
        // and 0.4, so the EV is still 100.
        Assert.Equal(100, model.Compile().Rollback().ExpectedValue, 9);

        // Requiring a 100 % total turns the same branches into a validation error on C.
        model.Settings.ChanceProbabilities = ChanceProbabilityMode.MustTotal100;
        Assert.Contains("C", model.Validate().ErrorNodeIds);
    }

    [Fact]
    public void JsonRoundTripKeepsTheModel()
    {
        var model = DecisionTreeModel.FromJson(SmallTreeJson);
        // Each field set below must survive the trip, including a two-dimensional AHP matrix and
        // per-node criteria scores.
        model.NodeMetadata["C"] = new NodeMetadata { IsCollapsed = true };
        model.UserFormulas["T1"] = "=A1*2";
        model.CalcOverrides["T2"] = "Panel!B2";
        model.Settings.ModelName = "Small";
        model.Settings.Mcda = new McdaSettings { AhpMatrix = new double[,] { { 1, 3 }, { 1.0 / 3, 1 } } };
        model.AddOrUpdate(new TerminalNodeDefinition("T3", "Nothing", 20)
        {
            CriteriaScores = new CriteriaScoreSet(new Dictionary<string, string> { ["risk"] = "Low" })
        });

        var json = model.ToJson();
        var copy = DecisionTreeModel.FromJson(json);

        // Serializing the reloaded copy gives identical text, so nothing is dropped or reordered.
        Assert.Equal(json, copy.ToJson());
        Assert.Equal("D", copy.RootId);
        Assert.True(copy.NodeMetadata["C"].IsCollapsed);
        Assert.Equal(3, copy.Settings.Mcda!.AhpMatrix![0, 1]);
        Assert.Equal("Low", ((TerminalNodeDefinition)copy.Nodes["T3"]).CriteriaScores!.Selections["risk"]);
    }

    [Fact]
    public void WeightSensitivityNamesTheOptionThatTakesOverPastEachFlip()
    {
        // Option1 leads on Financial (0.43 against 0.35), Option2 on Environment and Risk, and wins at the weights
        // 0.5 / 0.3 / 0.2: 0.39 against 0.52. Only Option1 can take over.
        var columns = new[] { "Financial", "Environment", "Risk" }
            .Select((name, i) => new CriterionColumnDef(name, name, new[] { 0.5, 0.3, 0.2 }[i], true, Array.Empty<string>())).ToList();
        // Rows are options and columns are criteria; 180/420 ≈ 0.429 and 145/420 ≈ 0.345 are the
        // Financial scores.
        var scores = new[,] { { 180.0 / 420, 0.45, 0.25 }, { 145.0 / 420, 0.5, 1 } };

        var verdict = WeightSensitivityAnalyzer.Analyze(new[] { "Option1", "Option2" }, scores, columns).Verdict;

        Assert.StartsWith("The recommendation (Option2)", verdict);
        Assert.Contains("Financial weight increases from 0.50 to 0.80 or higher (Option1 becomes optimal)", verdict);
        // Option2 already wins, so no flip can make it the option that becomes optimal.
        Assert.DoesNotContain("Option2 becomes optimal", verdict);
    }

    [Fact]
    public void ForceToOutcomeRecipesMakeTheTargetBeatEveryOtherOption()
    {
        // High pays 175, so Invest gives −100 + 0.6 × 175 + 0.4 × 50 = 25; a third option, Lease, pays 30.
        // Lowering Lease to Skip's 20 leaves Invest ahead: Skip (20) wins only by rising to 30.
        var model = DecisionTreeModel.FromJson(SmallTreeJson);
        var decision = (DecisionNodeDefinition)model.Nodes["D"];
        // AddOrUpdate with a with-copy replaces node D by its id, now with three options.
        model.AddOrUpdate(decision with { Options = decision.Options.Append(new DecisionOptionDefinition("Lease", "T4")).ToArray() });
        model.AddOrUpdate(new TerminalNodeDefinition("T4", "Rent", 30));
        model.AddOrUpdate(new TerminalNodeDefinition("T1", "High", 175));

        // The target is Skip, with a threshold of 20, its own EV.
        var result = ForceToOutcomeEngine.Compute(model, new ForceToOutcomeOptions { TargetStrategyName = "Skip", EvThreshold = 20 });

        Assert.NotEmpty(result.Recipes);
        foreach (var recipe in result.Recipes)
        {
            // Each recipe is applied to a clone, so the model stays as built for the next recipe.
            var changed = BoundarySearchSolver.CloneModel(model);
            foreach (var a in recipe.Adjustments)
                SensitivityAnalyzer.ApplyParameter(changed, a.NodeId, a.ParameterName, a.RequiredValue);
            // Ties within 0.001 count for the target.
            var evs = changed.Compile().Rollback().Children!.ToDictionary(c => c.Key, c => c.Value.ExpectedValue);
            Assert.True(evs["Skip"] >= evs.Values.Max() - 0.001, $"{recipe.Adjustments[0].DisplayName}: Skip {evs["Skip"]}, best {evs.Values.Max()}");
            // The recipe's reported EV must match Skip's EV after the changed model is rolled
            // back.
            Assert.Equal(evs["Skip"], recipe.ResultingEV, 9);
        }
    }

    [Fact]
    public void UnknownNodeTypeThrowsAndGarbageGivesReadableError()
    {
        // Logic is not a known node type, and the exception carries that type's name.
        var ex = Assert.Throws<UnsupportedNodeTypeException>(() => DecisionTreeModel.FromJson(
            """{ "RootId": "X", "Nodes": { "X": { "Type": "Logic", "Id": "X", "Name": "L" } } }"""));
        Assert.Equal("Logic", ex.NodeTypeName);

        // Text that is not JSON raises JsonException with a message about the decision tree rather
        // than only the parser's wording.
        var garbage = Assert.Throws<JsonException>(() => DecisionTreeModel.FromJson("not json"));
        Assert.Contains("not a valid decision tree", garbage.Message);
    }
}
