/*
 * Checks the default view-group tree and the lookup of a rule by category name and discipline
 * letter. Lookups are shown ignoring case, returning the rule's discipline, name and rule type. A
 * legacy name with a discipline prefix still finds its rule, while an unknown discipline letter or
 * category finds nothing.
 */
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Utilities;
using Xunit;

namespace Talvinia.Tests;

public class ProjectSetupTreeConfigTests {
    [Fact]
    public void DefaultTreeGivesTheRulesThatRowsFindByCategoryAndDiscipline() {
        var rules = ProjectSetupTreeConfig.CreateDefault().Rules;

        // "FLOOR PLAN" and "3d views" both match, so the category name is compared ignoring case.
        var floor = ViewGroupNaming.FindRuleConfig(rules, "FLOOR PLAN", "A");
        Assert.Equal(("Architectural", "Floor Plan", "Per Level"), (floor!.Discipline, floor.Name, floor.RuleType));
        Assert.Equal("3D Views", ViewGroupNaming.FindRuleConfig(rules, "3d views", "E")!.Name);
        Assert.Equal("Per Project", ViewGroupNaming.FindRuleConfig(rules, "Site Plan", "S")!.RuleType);
        Assert.Equal("General Sheet", ViewGroupNaming.FindRuleConfig(rules, "Sections", "M")!.RuleType);

        // A legacy row stored "Discipline Category"; the window renames it to the bare category.
        var legacy = ViewGroupNaming.FindRuleConfig(rules, "PLUMBING CEILING PLAN", "P");
        Assert.True(ViewGroupNaming.IsLegacyPrefixed("PLUMBING CEILING PLAN", legacy!.Discipline, legacy.Name));

        // An unknown discipline letter and a category that is not in the tree both give null.
        Assert.Null(ViewGroupNaming.FindRuleConfig(rules, "Floor Plan", "X"));
        Assert.Null(ViewGroupNaming.FindRuleConfig(rules, "Roof Plan", "A"));
    }
}
