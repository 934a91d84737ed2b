/*
 * Checks the services that bring content from a linked document into a host: copying scope boxes,
 * title blocks and view titles, matching coordinates, and transferring project information,
 * parameter bindings and viewport types. The internal static helpers at the top build these small
 * models and are also imported by ProjectSetupCreationTests. Each test creates its own host and
 * linked documents and joins them with Link.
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

namespace Talvinia.Tests;

/// <summary>003's services on small models built in the host stand-in.</summary>
public class ProjectSetupServicesTests {
    /// <summary>
    /// The element is added to the document before its category is looked up and assigned; the same
    /// instance is returned with its own type.
    /// </summary>
    internal static T Add<T>(Document doc, T element, BuiltInCategory category, string name = "") where T : Element {
        doc.AddElement(element);
        element.Category = doc.GetCategory(category);
        element.Name = name;
        return element;
    }

    /// <summary>
    /// The box spans X from x0 to x1 and 0..10 in Y and Z, in the volume-of-interest category.
    /// </summary>
    internal static Element ScopeBox(Document doc, string name, double x0, double x1) =>
        Add(doc, new Element { BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x0, 0, 0), Max = new XYZ(x1, 10, 10) } }, BuiltInCategory.OST_VolumeOfInterest, name);

    internal static FamilySymbol Symbol(Document doc, BuiltInCategory category, string family, string name) {
        var s = Add(doc, new FamilySymbol(), category, name);
        s.FamilyName = family;
        return s;
    }

    /// <summary>
    /// Passing null for the linked document gives a link instance whose document is not loaded.
    /// </summary>
    internal static RevitLinkInstance Link(Document host, Document? linked, XYZ offset) =>
        host.AddElement(new RevitLinkInstance(linked, Transform.CreateTranslation(offset)));

    private static List<ElementId> Ids(IEnumerable<CopyItemRow> rows) => rows.Select(r => r.ElementId).ToList();

    [Fact]
    public void CopyItemsBringsScopeBoxesTitleBlocksAndViewTitlesFromTheLink() {
        Document host = new Document(), linked = new Document("Link");
        ScopeBox(linked, "SB A", 0, 10);
        Symbol(linked, BuiltInCategory.OST_TitleBlocks, "A1 Sheet", "A1");
        Symbol(linked, BuiltInCategory.OST_ViewportLabel, "View Title", "Title w Line");
        // The link is moved 100 units along X, and the copied scope box is expected to pick up
        // that offset.
        var link = Link(host, linked, new XYZ(100, 0, 0));

        // Each copy takes the ids listed from the linked document and returns how many elements it
        // copied.
        Assert.Equal(1, CopyItemsService.CopyScopeBoxes(host, link, Ids(CopyItemsService.GetScopeBoxes(linked))));
        Assert.Equal(1, CopyItemsService.CopyTitleBlocks(host, link, Ids(CopyItemsService.GetTitleBlocks(linked))));
        Assert.Equal(1, CopyItemsService.CopyViewTitles(host, link, Ids(CopyItemsService.GetViewTitles(linked))));

        var box = new FilteredElementCollector(host).OfCategory(BuiltInCategory.OST_VolumeOfInterest).Single();
        Assert.Equal("SB A", box.Name);
        // The copied box's Min moves from the origin to (100, 0, 0); the points are compared as
        // strings.
        Assert.Equal(new XYZ(100, 0, 0).ToString(), box.get_BoundingBox(null)!.Min.ToString());
        // Copied types are listed as "Family - Type".
        Assert.Equal(new[] { "A1 Sheet - A1" }, CopyItemsService.GetTitleBlocks(host).Select(r => r.DisplayName));
        Assert.Equal(new[] { "View Title - Title w Line" }, CopyItemsService.GetViewTitles(host).Select(r => r.DisplayName));
    }

    [Fact]
    public void CopyItemsKeepsHostTypesAndRefusesAnUnloadedLink() {
        Document host = new Document(), linked = new Document("Link");
        // The host already holds a title block with the same family and type as this linked one.
        var ids = new List<ElementId> { Symbol(linked, BuiltInCategory.OST_TitleBlocks, "A1 Sheet", "A1").Id };
        Symbol(host, BuiltInCategory.OST_TitleBlocks, "A1 Sheet", "A1");
        var link = Link(host, linked, XYZ.Zero);

        // Nothing is copied and the host still has a single title block, so the existing host type
        // is kept.
        Assert.Equal(0, CopyItemsService.CopyTitleBlocks(host, link, ids));
        Assert.Single(CopyItemsService.GetTitleBlocks(host));
        // An unloaded link with an empty id list returns 0, whereas the same link with ids throws
        // below.
        Assert.Equal(0, CopyItemsService.CopyScopeBoxes(host, Link(host, null, XYZ.Zero), new List<ElementId>()));
        var ex = Assert.Throws<InvalidOperationException>(() => CopyItemsService.CopyViewTitles(host, Link(host, null, XYZ.Zero), ids));
        Assert.Contains("not loaded", ex.Message);
    }

    /// <summary>
    /// The false/true flag picks the project base point or the survey point, and the document's
    /// project position is set at the origin.
    /// </summary>
    private static Document Surveyed(string title, XYZ baseAt, XYZ surveyAt, ProjectPosition origin) {
        var doc = new Document(title);
        BasePoint.Add(doc, false, baseAt);
        BasePoint.Add(doc, true, surveyAt);
        doc.ActiveProjectLocation.SetProjectPosition(XYZ.Zero, origin);
        return doc;
    }

    [Fact]
    public void AcquireCoordinatesPutsTheHostPointsWhereTheLinksAre() {
        // The link has offset base and survey points and a 0.3 rotation, while the host is all
        // zero; the link instance is moved 50 along X.
        var linked = Surveyed("Link", new XYZ(10, 5, 0), new XYZ(-3, 4, 1), new ProjectPosition(100, 200, 3, 0.3));
        var host = Surveyed("Host", XYZ.Zero, XYZ.Zero, new ProjectPosition(0, 0, 0, 0));

        Assert.True(CoordinateMatchService.AcquireCoordinatesFromLink(host, Link(host, linked, new XYZ(50, 0, 0)), out string message));

        Assert.Contains("now match", message);
        // Both points must match in shared and internal position to within 1e-6.
        foreach (var get in new Func<Document, BasePoint>[] { BasePoint.GetProjectBasePoint, BasePoint.GetSurveyPoint }) {
            Assert.True(get(host).SharedPosition.IsAlmostEqualTo(get(linked).SharedPosition, 1e-6));
            Assert.True(get(host).Position.IsAlmostEqualTo(get(linked).Position, 1e-6));
        }
    }

    [Fact]
    public void AcquireCoordinatesRefusesMissingLinksAndPoints() {
        var host = Surveyed("Host", XYZ.Zero, XYZ.Zero, new ProjectPosition(0, 0, 0, 0));

        Assert.False(CoordinateMatchService.AcquireCoordinatesFromLink(host, null!, out string noLink));
        Assert.False(CoordinateMatchService.AcquireCoordinatesFromLink(host, Link(host, null, XYZ.Zero), out string unloaded));
        // A loaded link whose document has no base points fails when the project base point is
        // read.
        Assert.False(CoordinateMatchService.AcquireCoordinatesFromLink(host, Link(host, new Document("Bare"), XYZ.Zero), out string bare));

        Assert.Equal("Invalid document or link instance.", noLink);
        Assert.Contains("not loaded", unloaded);
        Assert.Contains("Could not read Project Base Point", bare);
    }

    /// <summary>
    /// The ProjectInfo element gets a project-name parameter with the given value.
    /// </summary>
    private static ProjectInfo Info(Document doc, string projectName) {
        var info = Add(doc, new ProjectInfo(), BuiltInCategory.OST_ProjectInformation, "Project Information");
        info.AddParameter(BuiltInParameter.PROJECT_NAME, StorageType.String, projectName);
        return info;
    }

    [Fact]
    public void StandardsTransferBringsProjectInformationASharedParameterAndAViewportType() {
        Document host = new Document(), linked = new Document("Link");
        var hostInfo = Info(host, "");
        var linkInfo = Info(linked, "Tower A");
        // Client sits in the host's shared parameter file but is bound only in the link, with the
        // value "Acme".
        var client = new ExternalDefinition("Client", Guid.NewGuid(), StorageType.String);
        host.Application.SharedParameterFile = new List<ExternalDefinition> { client };
        var categories = new CategorySet();
        categories.Insert(linked.GetCategory(BuiltInCategory.OST_ProjectInformation));
        linked.ParameterBindings.Insert(client, new InstanceBinding(categories), new ForgeTypeId(""));
        linkInfo.get_Parameter(client.GUID)!.Set("Acme");
        // Zone is bound in both documents; the host binds it to an empty category set.
        linked.ParameterBindings.Insert(new InternalDefinition("Zone", BuiltInParameter.INVALID), new InstanceBinding(categories));
        host.ParameterBindings.Insert(new InternalDefinition("Zone", BuiltInParameter.INVALID), new InstanceBinding(new CategorySet()));
        Add(linked, new ElementType { FamilyName = "Viewport" }, BuiltInCategory.OST_Viewports, "Title w Line");
        var link = Link(host, linked, XYZ.Zero);

        var parameters = ProjectStandardsTransferService.TransferProjectParameters(host, link);
        var info = ProjectStandardsTransferService.TransferProjectInfo(host, link);
        var viewports = ProjectStandardsTransferService.TransferViewportTypes(host, link);

        // The link carries two bindings, Client (absent from the host) and Zone (present in the
        // host); the expected counts are one created and one updated.
        Assert.Equal((1, 1, true), (parameters.Created, parameters.Updated, parameters.Success));
        // The two updated values are the project name and Client.
        Assert.Equal((2, 0), (info.Updated, info.Failed));
        Assert.Equal("Tower A", hostInfo.get_Parameter(BuiltInParameter.PROJECT_NAME)!.AsString());
        Assert.Equal("Acme", hostInfo.get_Parameter(client.GUID)!.AsString());
        // The link has one viewport type and the host none, so one is created.
        Assert.Equal((1, 0, 1), (viewports.SourceCount, viewports.DestinationCount, viewports.Created));
        Assert.Contains(new FilteredElementCollector(host).OfCategory(BuiltInCategory.OST_Viewports), e => e.Name == "Title w Line");
    }

    [Fact]
    public void StandardsTransferSkipsWhatTheHostLacksAndReportsAnEmptySource() {
        Document host = new Document(), linked = new Document("Link");
        // The host's ProjectInfo has no parameters, so the project name has nothing to write into.
        Add(host, new ProjectInfo(), BuiltInCategory.OST_ProjectInformation);
        var linkInfo = Info(linked, "Tower A");
        // A Notes parameter with a null value gives the "source value empty" skip.
        linkInfo.AddParameter("Notes", StorageType.String, null);
        var link = Link(host, linked, XYZ.Zero);

        var info = ProjectStandardsTransferService.TransferProjectInfo(host, link);
        var viewports = ProjectStandardsTransferService.TransferViewportTypes(host, link);

        // Both values are skipped and none are updated.
        Assert.Equal((0, 2), (info.Updated, info.Skipped));
        Assert.Contains(info.Messages, m => m.Contains("not found in host"));
        Assert.Contains(info.Messages, m => m.Contains("source value empty"));
        Assert.Equal(0, viewports.Created);
        // A link with no viewport types creates nothing and reports a single message.
        Assert.Contains("No viewport types", viewports.Messages.Single());
    }
}
