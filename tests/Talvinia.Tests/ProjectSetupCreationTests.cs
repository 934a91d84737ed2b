/*
 * Covers the view-and-sheet setup services: preview rows and naming tokens, duplicate marking,
 * view and sheet creation under each duplicate mode, viewport placement, schedule listing,
 * matchline labels and profile files. Model builds a document with one level, a floor-plan view
 * type and a title block symbol, and Item makes a preview row that points at those ids. Rows from
 * Item then go through the creation services against that document. Add, ScopeBox and Symbol come
 * from ProjectSetupServicesTests through the static import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Services;
using Talvinia.ProjectSetupTools.Utilities;
using Xunit;
using static Talvinia.Tests.ProjectSetupServicesTests;

namespace Talvinia.Tests;

/// <summary>003's preview, creation, matchline and profile jobs.</summary>
public class ProjectSetupCreationTests {
    /// <summary>
    /// Each test makes its own Model, so documents and created elements never carry over from one
    /// test to the next.
    /// </summary>
    private sealed class Model {
        public readonly Document Doc = new Document();
        public readonly Level Level;
        public readonly ViewFamilyType PlanType;
        public readonly FamilySymbol TitleBlock;

        public Model() {
            Level = Add(Doc, new Level(), BuiltInCategory.OST_Levels, "Level 1");
            PlanType = Add(Doc, new ViewFamilyType { ViewFamily = ViewFamily.FloorPlan }, BuiltInCategory.OST_Views, "Floor Plan");
            TitleBlock = Symbol(Doc, BuiltInCategory.OST_TitleBlocks, "A1 Sheet", "A1");
        }

        /// <summary>
        /// The row asks for both a view and a sheet, and its ids come from the Model's own
        /// elements, so the creation services can resolve them in Doc.
        /// </summary>
        public PreviewItem Item(string viewName, string sheetNumber = "A-101") => new PreviewItem {
            Rule = new ViewSheetRule { CreateView = true, CreateSheet = true, RevitViewType = new ViewFamilyTypeInfo { Id = PlanType.Id.Value, Name = "Floor Plan" } },
            Level = new LevelInfo { Id = Level.Id.Value, Name = "Level 1" },
            ViewName = viewName, SheetNumber = sheetNumber, SheetName = "Floor Plan Level 1",
            TitleBlock = new TitleBlockInfo { Id = TitleBlock.Id.Value }
        };

        /// <summary>
        /// When a scope box is given, the view's volume-of-interest crop parameter is set to that
        /// box's id.
        /// </summary>
        public ViewPlan Plan(string name, Element? scopeBox = null) {
            var plan = ViewPlan.Create(Doc, PlanType.Id, Level.Id);
            plan.Name = name;
            if (scopeBox != null) plan.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP)!.Set(scopeBox.Id);
            return plan;
        }
    }

    /// <summary>
    /// A global rule with UseLevelRules set makes the preview build rows per level from this
    /// architectural floor-plan rule.
    /// </summary>
    private static (ViewSheetRule Rule, NumberingRule Global) LevelRule() {
        var rule = new ViewSheetRule { Use = true, Discipline = "Architectural", SubDiscipline = "", RuleNumber = "1", ViewGroup = "Floor Plan" };
        return (rule, new NumberingRule { UseLevelRules = true });
    }

    /// <summary>
    /// Only the rule list, the levels and the global rule are passed; the other inputs are null.
    /// </summary>
    private static List<PreviewItem> Preview(ViewSheetRule rule, NumberingRule global, params LevelInfo[] levels) =>
        new NumberingRuleService().GeneratePreview(new List<ViewSheetRule> { rule }, null, null,
            levels.ToList(), null, null, null, null, null, null, global);

    [Fact]
    public void GeneratePreviewGivesOneNamedRowPerLevel() {
        var (rule, global) = LevelRule();

        var rows = Preview(rule, global, new LevelInfo { Id = 1, Name = "Level 1", LevelCode = "01" }, new LevelInfo { Id = 2, Name = "Level 2", LevelCode = "02" });

        // The sheet numbers step with the level: A-101 for Level 1 and A-102 for Level 2.
        Assert.Equal(new[] { "A-101", "A-102" }, rows.Select(r => r.SheetNumber));
        Assert.Equal(new[] { "Floor Plan Level 1", "Floor Plan Level 2" }, rows.Select(r => r.SheetName));
        // With no custom view name, each view name equals its sheet name.
        Assert.Equal(rows.Select(r => r.SheetName), rows.Select(r => r.ViewName));
        // With no scope box, a row reads "Independent View", uses scale 100 and is Ready.
        Assert.All(rows, r => Assert.Equal(("Independent View", 100, "Ready"), (r.ScopeBoxName, r.ViewScale, r.Status)));
    }

    [Fact]
    public void NamingTokensStripDisciplinePrefixesAndPreferTreeCodes() {
        var (rule, global) = LevelRule();
        rule.ViewGroup = "Structural Mechanical Floor Plan";
        var tokens = new NamingTokenService();
        var scopeBox = new ScopeBoxInfo { Id = 7, Name = "Zone A", ScopeBoxCode = "ZA" };

        // {D} gives "A" for Architectural, and {NAME} drops the discipline words from "Structural
        // Mechanical Floor Plan", leaving "Floor Plan".
        Assert.Equal("A|Floor Plan|ZA|Zone A", tokens.ResolveTokens("{D}|{NAME}|{SCOPEBOXCODE}|{SCOPEBOX}", rule, null, null, scopeBox, global, 1));
        // Scope box id -100 resolves to code IND and the name Independent View.
        Assert.Equal("IND Independent View", tokens.ResolveTokens("{SCOPEBOXCODE} {SCOPEBOXNAME}", rule, null, null, new ScopeBoxInfo { Id = -100 }, global, 1));
        // The key " architectural " still matches the discipline "Architectural", so tree values
        // are matched ignoring case and surrounding spaces, and the value is trimmed to "AR".
        tokens.SetTreeDValues(new Dictionary<string, string> { [" architectural "] = " AR " });
        Assert.Equal("AR-1", tokens.ResolveTokens("{D}-{#}", rule, null, global, 1));
        // Here the name is left whole, even though it starts with the discipline word.
        Assert.Equal("Structural Plan Type", ViewGroupNaming.StripRedundantDisciplinePrefix("Structural Plan Type", "Structural"));
    }

    [Fact]
    public void DuplicateDetectionMarksSheetNumbersInTheModelAndInThePreview() {
        var m = new Model();
        // This model sheet already holds A-101, so the first preview row clashes with the model.
        ViewSheet.Create(m.Doc, m.TitleBlock.Id).SheetNumber = "A-101";
        // The rows are a model clash, a first A-102, a second "a-102" that differs only in case,
        // and an empty number.
        var items = new List<PreviewItem> { m.Item("Plan A", "A-101"), m.Item("Plan B", "A-102"), m.Item("Plan C", "a-102"), m.Item("Plan D", "") };
        // A different sheet name on the case-only duplicate lets the test see it replaced by the
        // first row's name.
        items[2].SheetName = "Other";

        new DuplicateDetectionService().ValidatePreviewItems(items, m.Doc, new ProjectDataService());

        Assert.True(items[0].IsDuplicateSheetNumber);
        Assert.Contains("Sheet Number already exists", items[0].Status);
        // The first row that uses A-102 is not flagged; only the later row is.
        Assert.False(items[1].IsDuplicateSheetNumber);
        Assert.Contains("Duplicate: Using first Sheet Name", items[2].Status);
        Assert.Equal("Floor Plan Level 1", items[2].SheetName);
        Assert.Contains("Error: Empty Sheet Number", items[3].Status);
    }

    [Fact]
    public void CreateViewMakesAFloorPlanWithTemplateScopeBoxAndScale() {
        var m = new Model();
        var template = m.Plan("Arch Template");
        // A view marked as a template can be assigned as the final template of the new view.
        template.IsTemplate = true;
        var box = ScopeBox(m.Doc, "SB A", 0, 10);
        var item = m.Item("Plan A");
        item.FinalTemplateId = template.Id.Value;
        item.ScopeBox = new ScopeBoxInfo { Id = box.Id.Value };
        item.ViewScale = 200;

        // The empty set means no names have been created yet in this run.
        var view = (ViewPlan)new ViewCreationService().CreateView(m.Doc, item, DuplicateResolutionMode.CreateWithSuffix, new HashSet<string>());

        Assert.Equal(("Plan A", m.Level.Id, template.Id, 200), (view.Name, view.GenLevel!.Id, view.ViewTemplateId, view.Scale));
        Assert.Equal(box.Id, view.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP)!.AsElementId());
        Assert.Contains("Assigned Final Template", item.Status);
    }

    [Fact]
    public void CreateViewRenamesSkipsAndReportsMissingTypesAndLevels() {
        var m = new Model();
        // "Plan A" already exists, so both rows named Plan A below meet a duplicate.
        m.Plan("Plan A");
        var service = new ViewCreationService();
        var renamed = m.Item("Plan A");
        var skipped = m.Item("Plan A");
        var noType = m.Item("Plan X");
        noType.Rule.RevitViewType = null;
        var noLevel = m.Item("Plan Y");
        // Level id 999 matches no element in the document.
        noLevel.Level = new LevelInfo { Id = 999 };

        // With CreateWithSuffix the name becomes "Plan A_1"; with Skip the call returns null and
        // sets the row's status.
        Assert.Equal("Plan A_1", service.CreateView(m.Doc, renamed, DuplicateResolutionMode.CreateWithSuffix, new HashSet<string>()).Name);
        Assert.Null(service.CreateView(m.Doc, skipped, DuplicateResolutionMode.Skip, new HashSet<string>()));
        // A row with no view type and a row with a missing level both return null, and the reason
        // is written into Status.
        Assert.Null(service.CreateView(m.Doc, noType, DuplicateResolutionMode.Skip, new HashSet<string>()));
        Assert.Null(service.CreateView(m.Doc, noLevel, DuplicateResolutionMode.Skip, new HashSet<string>()));
        Assert.Equal(("Skipped (Duplicate Name)", "Error: Invalid or Missing View Type", "Error: Level required for FloorPlan"), (skipped.Status, noType.Status, noLevel.Status));
    }

    [Fact]
    public void CreateSheetMakesTheSheetWithItsTitleBlock() {
        var m = new Model();

        var sheet = new SheetCreationService().CreateSheet(m.Doc, m.Item("Plan A"), DuplicateResolutionMode.Skip, new HashSet<string>());

        Assert.Equal(("A-101", "Floor Plan Level 1"), (sheet.SheetNumber, sheet.Name));
        // The collector is limited to the sheet, so Single proves exactly one title block instance
        // was placed on it.
        var titleBlock = new FilteredElementCollector(m.Doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().Single();
        Assert.Equal(m.TitleBlock.Id, titleBlock.GetTypeId());
        // Creating the sheet leaves the title block symbol active.
        Assert.True(m.TitleBlock.IsActive);
    }

    [Fact]
    public void CreateSheetSkipsOrRenumbersDuplicatesAndNeedsATitleBlock() {
        var m = new Model();
        var service = new SheetCreationService();
        var createdInRun = new HashSet<string>();
        // The first sheet takes A-009, and its number is added to createdInRun for the later
        // calls.
        service.CreateSheet(m.Doc, m.Item("Plan A", "A-009"), DuplicateResolutionMode.Skip, createdInRun);
        var skipped = m.Item("Plan B", "A-009");
        var renumbered = m.Item("Plan C", "A-009");
        var noTitleBlock = m.Item("Plan D", "B-1");
        noTitleBlock.TitleBlock = null;

        Assert.Null(service.CreateSheet(m.Doc, skipped, DuplicateResolutionMode.Skip, createdInRun));
        // GetNextAvailableNumber moves past the taken A-009 to A-010.
        Assert.Equal("A-010", service.CreateSheet(m.Doc, renumbered, DuplicateResolutionMode.GetNextAvailableNumber, createdInRun).SheetNumber);
        Assert.Equal("Skipped (Duplicate Sheet Number)", skipped.Status);
        // A new empty document and a row with no title block give null and a status asking to load
        // one.
        Assert.Null(new SheetCreationService().CreateSheet(new Document(), noTitleBlock, DuplicateResolutionMode.Skip, createdInRun));
        Assert.Equal("Error: Please Load Title Block", noTitleBlock.Status);
    }

    [Fact]
    public void PlaceViewOnSheetAddsTheViewportOnceOnly() {
        var m = new Model();
        var view = m.Plan("Plan A");
        var sheet = ViewSheet.Create(m.Doc, m.TitleBlock.Id);
        var other = ViewSheet.Create(m.Doc, m.TitleBlock.Id);
        var service = new ViewPlacementService();

        var placed = service.PlaceViewOnSheet(m.Doc, view, sheet, m.Item("Plan A"));
        // Placing the same view on a second sheet adds no viewport and counts one warning.
        var again = service.PlaceViewOnSheet(m.Doc, view, other, m.Item("Plan A"));

        Assert.Equal((1, 0), (placed.ViewportsPlaced, placed.Warnings));
        Assert.Equal(view.Id, ((Viewport)m.Doc.GetElement(sheet.GetAllViewports().Single())!).ViewId);
        // After placement, the view's sheet-number parameter reads the sheet's number.
        Assert.Equal(sheet.SheetNumber, view.get_Parameter(BuiltInParameter.VIEWER_SHEET_NUMBER)!.AsString());
        Assert.Equal((0, 1), (again.ViewportsPlaced, again.Warnings));
        Assert.Empty(other.GetAllViewports());
    }

    [Fact]
    public void GetSchedulesLeavesOutTitleBlockRevisionSchedules() {
        var doc = new Document();
        doc.AddElement(new ViewSchedule { Name = "Door Schedule" });
        doc.AddElement(new ViewSchedule { Name = "Revision Schedule", IsTitleblockRevisionSchedule = true });

        // Title-block revision schedules are left out of the list; ordinary schedules are kept.
        Assert.Equal(new[] { "Door Schedule" }, new ProjectDataService().GetSchedules(doc).Select(s => s.Name));
    }

    /// <summary>
    /// The texts are sorted so that the comparison does not depend on the order in which notes were
    /// created.
    /// </summary>
    private static List<string> Notes(Document doc, View view) =>
        new FilteredElementCollector(doc, view.Id).OfType<TextNote>().Select(n => n.Text).OrderBy(t => t).ToList();

    [Fact]
    public void ProcessMatchlinesLabelsTwoViewsWhoseScopeBoxesTouch() {
        var m = new Model();
        var tag = Add(m.Doc, new TextNoteType(), BuiltInCategory.OST_TextNotes, "Matchline Tag");
        var parent = m.Plan("Parent");
        // A spans X 0..10 and B spans 10..20, so they touch at X = 10; C at 30..40 touches
        // neither.
        var a = m.Plan("Plan A", ScopeBox(m.Doc, "SB A", 0, 10));
        var b = m.Plan("Plan B", ScopeBox(m.Doc, "SB B", 10, 20));
        var c = m.Plan("Plan C", ScopeBox(m.Doc, "SB C", 30, 40));
        // The groups map the parent view's id to the views whose matchlines are labelled on it.
        var groups = new Dictionary<ElementId, List<View>> { [parent.Id] = new List<View> { a, b, c } };

        // With text note type id 0, no notes are placed; the next call passes the tag's id.
        new MatchlineService().ProcessMatchlines(m.Doc, groups, true, false, 0, 0);
        Assert.Empty(Notes(m.Doc, parent));
        new MatchlineService().ProcessMatchlines(m.Doc, groups, true, false, tag.Id.Value, 0);

        // Only the touching pair A and B is labelled, each with the text "---/" followed by its
        // view name; C gets no note.
        Assert.Equal(new[] { "---/Plan A", "---/Plan B" }, Notes(m.Doc, parent));
    }

    [Fact]
    public void ProfileSaveThenLoadKeepsARuleAndItsNaming() {
        // A unique temporary path keeps this file apart from any other file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var profile = new ProjectSetupProfile();
        profile.LevelRules.Add(new ViewSheetRuleProfile { RuleNumber = "7", ViewGroup = "Floor Plan", DraftingViewIds = { 42 } });
        profile.NumberingRules.LevelNaming.SheetNumberRule = "{D}-{#}{LEVELCODE}";
        profile.NumberingRules.LevelNaming.UseCustomViewName = true;
        var service = new ProfileService();

        service.SaveProfile(profile, path);
        var loaded = service.LoadProfile(path);
        // The file is deleted before the assertions, so the last load reads a path that no longer
        // exists.
        File.Delete(path);

        var rule = loaded.LevelRules.Single();
        Assert.Equal(("7", "Floor Plan", 42L), (rule.RuleNumber, rule.ViewGroup, rule.DraftingViewIds.Single()));
        Assert.Equal(("{D}-{#}{LEVELCODE}", true), (loaded.NumberingRules.LevelNaming.SheetNumberRule, loaded.NumberingRules.LevelNaming.UseCustomViewName));
        // Loading a missing file gives an empty profile instead of throwing.
        Assert.Empty(service.LoadProfile(path).LevelRules);
    }
}
