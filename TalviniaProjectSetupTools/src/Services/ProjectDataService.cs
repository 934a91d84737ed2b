/*
 * Reads a Revit document and turns levels, phases, scope boxes, view templates, title blocks, text
 * note and view reference types, line styles, view family types, views, schedules, legends, sheets
 * and detail groups into plain info objects. Each public method takes the document, runs a
 * collector, mostly through RevitCollectorUtils, and maps every element to a model whose id is
 * read as a long through Compatibility.GetIdValue. The class holds no fields, so its methods share
 * no state and can be called in any order. GetViewReferenceTypes merges several lookups into one
 * id-keyed dictionary and falls back to text note types, while GetAllPlaceableElements joins four
 * of the view and group queries into one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Utilities;

namespace Talvinia.ProjectSetupTools.Services
{
    /// <summary>
    /// Queries Revit for project data needed by the project start assistant.
    /// </summary>
    public class ProjectDataService
    {
        /// <summary>
        /// Sorts levels by ascending Elevation, in Revit internal units. LevelCode starts out as a
        /// copy of the level name.
        /// </summary>
        public List<LevelInfo> GetLevels(Document doc)
        {
            return RevitCollectorUtils.GetElementsOfType<Level>(doc)
                .OrderBy(l => l.Elevation)
                .Select(l => new LevelInfo
                {
                    Id = Compatibility.GetIdValue(l.Id),
                    Name = l.Name,
                    Elevation = l.Elevation,
                    LevelCode = l.Name
                })
                .ToList();
        }

        /// <summary>
        /// Keeps collector order with no sort. Name and CustomName both get the display name, while
        /// OriginalName keeps the Revit name. PhaseCode starts empty and PhaseFilter starts as
        /// "Show All".
        /// </summary>
        public List<PhaseInfo> GetPhases(Document doc)
        {
            return RevitCollectorUtils.GetElementsOfType<Phase>(doc)
                .Select(p => new PhaseInfo
                {
                    Id = Compatibility.GetIdValue(p.Id),
                    Name = GetPhaseDisplayName(p.Name),
                    OriginalName = p.Name,
                    CustomName = GetPhaseDisplayName(p.Name),
                    PhaseCode = "",
                    PhaseFilter = "Show All"
                })
                .ToList();
        }

        /// <summary>
        /// Compares the whole name, ignoring case, so "new construction" becomes "New". Any other
        /// name, null included, comes back unchanged.
        /// </summary>
        private string GetPhaseDisplayName(string phaseName)
        {
            if (string.Equals(phaseName, "New Construction", StringComparison.OrdinalIgnoreCase))
                return "New";
            return phaseName;
        }

        /// <summary>
        /// Scope boxes are found by their built-in category, OST_VolumeOfInterest, rather than by
        /// class.
        /// </summary>
        public List<ScopeBoxInfo> GetScopeBoxes(Document doc)
        {
            return RevitCollectorUtils.GetElementsOfCategory(doc, BuiltInCategory.OST_VolumeOfInterest)
                .Select(sb => new ScopeBoxInfo
                {
                    Id = Compatibility.GetIdValue(sb.Id),
                    Name = sb.Name
                })
                .ToList();
        }

        /// <summary>
        /// Keeps only views flagged as templates. ViewType is stored as the enum's name, such as
        /// "FloorPlan".
        /// </summary>
        public List<ViewTemplateInfo> GetViewTemplates(Document doc)
        {
            return RevitCollectorUtils.GetElementsOfType<View>(doc)
                .Where(v => v.IsTemplate)
                .Select(v => new ViewTemplateInfo
                {
                    Id = Compatibility.GetIdValue(v.Id),
                    Name = v.Name,
                    ViewType = v.ViewType.ToString()
                })
                .ToList();
        }

        public List<TitleBlockInfo> GetTitleBlocks(Document doc)
        {
            // The cast assumes every element type in the title block category is a FamilySymbol,
            // and it throws if one is not.
            return RevitCollectorUtils.GetElementTypesOfCategory(doc, BuiltInCategory.OST_TitleBlocks)
                .Cast<FamilySymbol>()
                .Select(ts => new TitleBlockInfo
                {
                    Id = Compatibility.GetIdValue(ts.Id),
                    Name = ts.Name,
                    FamilyName = ts.FamilyName
                })
                .ToList();
        }

        public List<TextNoteTypeInfo> GetTextNoteTypes(Document doc)
        {
            // Uses its own collector by class and sorts by family name, then by type name.
            // GetViewReferenceTypes reuses it as its last fallback.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .Select(ts => new TextNoteTypeInfo
                {
                    Id = Compatibility.GetIdValue(ts.Id),
                    Name = ts.Name,
                    FamilyName = ts.FamilyName
                })
                .OrderBy(a => a.FamilyName)
                .ThenBy(a => a.Name)
                .ToList();
        }

        /// <summary>
        /// Runs three lookups in turn, each in its own try so a failing lookup still lets the later
        /// ones run. The result is sorted by display name.
        /// </summary>
        public List<ViewReferenceTypeInfo> GetViewReferenceTypes(Document doc)
        {
            // Keyed by element id, so a type found by more than one lookup is kept once.
            // AddViewReferenceType skips ids that are already present, so the earliest lookup's
            // entry wins.
            var byId = new Dictionary<long, ViewReferenceTypeInfo>();

            // Fast path – works with normal loaded View Reference family types.
            try
            {
                // Restricts the category query to element types, leaving placed view reference
                // instances out.
                var vrTypes = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ReferenceViewerSymbol)
                    .WhereElementIsElementType();

                foreach (var e in vrTypes)
                    AddViewReferenceType(e, null, byId);
            }
            catch { }

            // Fallback – some environments host these as annotation symbol types.
            try
            {
                // Matches on category name text rather than on a built-in category.
                foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(AnnotationSymbolType)))
                {
                    // A per-element try means one element that throws is skipped without ending
                    // the loop.
                    try
                    {
                        // A null category becomes "", so the IndexOf checks below cannot throw.
                        // The matches ignore case.
                        var catName = e.Category?.Name ?? "";
                        if (catName.IndexOf("View Reference", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            catName.IndexOf("Reference Viewer", StringComparison.OrdinalIgnoreCase) >= 0)
                            AddViewReferenceType(e, null, byId);
                    }
                    catch { }
                }
            }
            catch { }

            // Family symbols whose category or family name identifies a view reference.
            try
            {
                // Also accepts a symbol whose family name contains "View Reference", even when its
                // category name does not match.
                foreach (var ts in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
                {
                    try
                    {
                        var catName = ts.Category?.Name ?? "";
                        if (catName.IndexOf("View Reference", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            catName.IndexOf("Reference Viewer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (ts.FamilyName ?? "").IndexOf("View Reference", StringComparison.OrdinalIgnoreCase) >= 0)
                            AddViewReferenceType(ts, null, byId);
                    }
                    catch { }
                }
            }
            catch { }

            // Last fallback – offer text note types when nothing else was found.
            if (byId.Count == 0)
            {
                // Reached only when no earlier lookup added anything. For example, a text type
                // "2.5mm Arial" is listed as "2.5mm Arial (Text Note fallback)" under its own text
                // type id.
                foreach (var ts in GetTextNoteTypes(doc))
                {
                    byId[ts.Id] = new ViewReferenceTypeInfo
                    {
                        Id = ts.Id,
                        Name = ts.Name + " (Text Note fallback)",
                        FamilyName = ts.FamilyName
                    };
                }
            }

            // Sorts by the built display name, so types are grouped by family where a family
            // prefix was added.
            return byId.Values.OrderBy(a => a.Name).ToList();
        }

        /// <summary>
        /// Builds one entry and adds it under its id, swallowing any exception. Every call in this
        /// class passes null for displayOverride, so the display text is always derived from the
        /// family and type names.
        /// </summary>
        private static void AddViewReferenceType(Element e, string displayOverride, Dictionary<long, ViewReferenceTypeInfo> byId)
        {
            if (e == null) return;
            try
            {
                long id = Compatibility.GetIdValue(e.Id);
                // Skips non-positive ids, and skips ids already added so an earlier entry is never
                // overwritten.
                if (id <= 0 || byId.ContainsKey(id)) return;

                string family = "";
                string typeName = "";

                // FamilySymbol is tested first because it derives from ElementType. Swapping the
                // two branches would send symbols down the ElementType path.
                if (e is FamilySymbol fs)
                {
                    family = fs.FamilyName ?? "";
                    typeName = fs.Name ?? "";
                }
                else if (e is ElementType et)
                {
                    typeName = et.Name ?? "";
                    // Has its own try, so a failing FamilyName read leaves family empty but still
                    // keeps the type.
                    try { family = et.FamilyName ?? ""; } catch { }
                }
                else
                {
                    typeName = e.Name ?? "";
                }

                // A blank name gets a readable label from the id, for example id 12345 becomes
                // "Type 12345".
                if (string.IsNullOrWhiteSpace(typeName))
                    typeName = "Type " + id;

                string display = displayOverride;
                if (string.IsNullOrWhiteSpace(display))
                {
                    // For example, family "View Reference" with type "Standard" becomes "View
                    // Reference : Standard". An empty family, or a family equal to the type name,
                    // gives just the type name.
                    display = (string.IsNullOrWhiteSpace(family) || family == typeName)
                        ? typeName
                        : family + " : " + typeName;
                }

                byId[id] = new ViewReferenceTypeInfo
                {
                    Id = id,
                    Name = display,
                    FamilyName = family
                };
            }
            catch { }
        }                 

        /// <summary>
        /// Lists subcategories of the Lines category. The id stored is the projection graphics
        /// style's id, not the subcategory's id. Subcategories without a projection style are
        /// skipped, and a missing Lines category gives an empty list. Results are sorted by name.
        /// </summary>
        public List<LineStyleInfo> GetLineStyles(Document doc)
        {
            var results = new List<LineStyleInfo>();
            var cats = doc.Settings.Categories;
            var linesCat = cats.get_Item(BuiltInCategory.OST_Lines);
            if (linesCat != null)
            {
                foreach (Category subCat in linesCat.SubCategories)
                {
                    var gStyle = subCat.GetGraphicsStyle(GraphicsStyleType.Projection);
                    if (gStyle != null)
                    {
                        results.Add(new LineStyleInfo
                        {
                            GraphicsStyleId = Compatibility.GetIdValue(gStyle.Id),
                            Name = subCat.Name
                        });
                    }
                }
            }
            return results.OrderBy(x => x.Name).ToList();
        }

        public List<ViewFamilyTypeInfo> GetViewFamilyTypes(Document doc)
        {
            // ViewFamily is stored as the enum's name. The list keeps the order
            // RevitCollectorUtils returns.
            return RevitCollectorUtils.GetViewFamilyTypes(doc)
                .Select(vft => new ViewFamilyTypeInfo
                {
                    Id = Compatibility.GetIdValue(vft.Id),
                    Name = vft.Name,
                    ViewFamily = vft.ViewFamily.ToString()
                })
                .ToList();
        }

        /// <summary>
        /// Leaves templates and empty names out. The set ignores case, so "Level 1" and "LEVEL 1"
        /// count as one name.
        /// </summary>
        public HashSet<string> GetExistingViewNames(Document doc)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in RevitCollectorUtils.GetElementsOfType<View>(doc))
            {
                if (v != null && !v.IsTemplate && !string.IsNullOrEmpty(v.Name))
                    names.Add(v.Name);
            }
            return names;
        }

        /// <summary>
        /// Holds sheet numbers compared without regard to case. Sheets with an empty number are
        /// left out.
        /// </summary>
        public HashSet<string> GetExistingSheetNumbers(Document doc)
        {
            var numbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in RevitCollectorUtils.GetElementsOfType<ViewSheet>(doc))
            {
                if (s != null && !string.IsNullOrEmpty(s.SheetNumber))
                    numbers.Add(s.SheetNumber);
            }
            return numbers;
        }

        /// <summary>
        /// Works like the sheet number set but holds sheet names, so two sheets sharing a name
        /// count once.
        /// </summary>
        public HashSet<string> GetExistingSheetNames(Document doc)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in RevitCollectorUtils.GetElementsOfType<ViewSheet>(doc))
            {
                if (s != null && !string.IsNullOrEmpty(s.Name))
                    names.Add(s.Name);
            }
            return names;
        }

        /// <summary>
        /// Leaves drafting view templates out and sorts by name. ElementKind is a fixed label.
        /// </summary>
        public List<RevitViewInfo> GetDraftingViews(Document doc)
        {
            return RevitCollectorUtils.GetElementsOfType<ViewDrafting>(doc)
                .Where(v => !v.IsTemplate)
                .Select(v => new RevitViewInfo
                {
                    Id = Compatibility.GetIdValue(v.Id),
                    Name = v.Name,
                    ElementKind = "Drafting View"
                })
                .OrderBy(v => v.Name)
                .ToList();
        }

        /// <summary>
        /// Leaves out schedule templates and the revision schedules that live inside title blocks.
        /// </summary>
        public List<RevitViewInfo> GetSchedules(Document doc)
        {
            return RevitCollectorUtils.GetElementsOfType<ViewSchedule>(doc)
                .Where(v => !v.IsTemplate && !v.IsTitleblockRevisionSchedule)
                .Select(v => new RevitViewInfo
                {
                    Id = Compatibility.GetIdValue(v.Id),
                    Name = v.Name,
                    ElementKind = "Schedule"
                })
                .OrderBy(v => v.Name)
                .ToList();
        }

        /// <summary>
        /// Legends are picked by ViewType rather than by class, with templates excluded.
        /// </summary>
        public List<RevitViewInfo> GetLegends(Document doc)
        {
            return RevitCollectorUtils.GetElementsOfType<View>(doc)
                .Where(v => v.ViewType == ViewType.Legend && !v.IsTemplate)
                .Select(v => new RevitViewInfo
                {
                    Id = Compatibility.GetIdValue(v.Id),
                    Name = v.Name,
                    ElementKind = "Legend"
                })
                .OrderBy(v => v.Name)
                .ToList();
        }

        public List<PlacedElementInfo> GetDetailGroups(Document doc)
        {
            // Keeps a group type only when its category id equals the OST_IOSDetailGroups value.
            // Built-in category ids carry their enum value, so this comparison works and model
            // group types are excluded.
            return RevitCollectorUtils.GetElementsOfType<GroupType>(doc)
                .Where(g => g.Category != null && g.Category.Id != null && Compatibility.GetIdValue(g.Category.Id) == (long)BuiltInCategory.OST_IOSDetailGroups)
                .Select(g => new PlacedElementInfo
                {
                    Id = Compatibility.GetIdValue(g.Id),
                    Name = g.Name,
                    Type = "Detail Group"
                })
                .OrderBy(g => g.Name)
                .ToList();
        }

        public List<PlacedElementInfo> GetAllPlaceableElements(Document doc)
        {
            // The list always begins with an entry whose Id is -1, named "<None>" with Type
            // "None", ahead of the real elements.
            var elements = new List<PlacedElementInfo>
            {
                new PlacedElementInfo { Id = -1, Name = "<None>", Type = "None" }
            };

            // Appends legends, then schedules, then drafting views, then detail groups. Each part
            // arrives sorted by name, but the combined list is not sorted again.
            elements.AddRange(GetLegends(doc).Select(v => new PlacedElementInfo
            {
                Id = v.Id,
                Name = v.Name,
                Type = "Legend"
            }));

            elements.AddRange(GetSchedules(doc).Select(v => new PlacedElementInfo
            {
                Id = v.Id,
                Name = v.Name,
                Type = "Schedule"
            }));

            elements.AddRange(GetDraftingViews(doc).Select(v => new PlacedElementInfo
            {
                Id = v.Id,
                Name = v.Name,
                Type = "Drafting View"
            }));

            // GetDetailGroups already returns PlacedElementInfo with Type "Detail Group", so no
            // remapping is needed.
            elements.AddRange(GetDetailGroups(doc));

            return elements;
        }
    }
}
