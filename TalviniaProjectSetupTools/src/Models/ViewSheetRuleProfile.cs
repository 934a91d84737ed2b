/*
 * Stores one view/sheet rule as plain properties for saving and loading. It holds the flags for
 * what the rule creates, the text rules for sheet number, sheet name, view name and title, and
 * every model item as an id beside its name. Drafting views, schedules and legends are each stored
 * twice: once as a single id and name, and once as parallel id and name lists. A new instance
 * starts with empty strings and empty lists, so none of them is null.
 */
using System.Collections.Generic;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// Saved view/sheet rule; model items are kept by id and name so they can be found again.
    /// </summary>
    public class ViewSheetRuleProfile
    {
        public string RuleInstanceId { get; set; } = "";
        public bool Use { get; set; }
        public string Discipline { get; set; } = "";
        public string SubDiscipline { get; set; } = "";
        public string ViewGroup { get; set; } = "";
        public string RuleNumber { get; set; } = "";
        public string Name { get; set; } = "";
        public string SheetNumberRule { get; set; } = "";
        public string SheetNameRule { get; set; } = "";
        public string ViewNameRule { get; set; } = "";
        public string TitleOnSheetRule { get; set; } = "";
        public string PlanViewType { get; set; } = "";
        public bool CreateView { get; set; }
        public bool CreateSheet { get; set; }
        public bool PlaceViewOnSheet { get; set; }
        public bool IsGeneralSheet { get; set; }
        /// <summary>
        /// Every model reference is an id paired with a name. Ids default to zero on a new
        /// instance.
        /// </summary>
        public long RevitViewTypeId { get; set; }
        public string RevitViewTypeName { get; set; } = "";
        public long TitleBlockId { get; set; }
        public string TitleBlockName { get; set; } = "";
        public long Template2Id { get; set; }
        public string Template2Name { get; set; } = "";
        public long Template3Id { get; set; }
        public string Template3Name { get; set; } = "";
        public long ViewTemplateId { get; set; }
        public string ViewTemplateName { get; set; } = "";
        public long TargetLevelId { get; set; }
        public string TargetLevelName { get; set; } = "";
        public long PhaseId { get; set; }
        public string PhaseName { get; set; } = "";
        public long ScopeBoxId { get; set; }
        public string ScopeBoxName { get; set; } = "";
        public string ScopeBoxMode { get; set; } = "";
        public long DraftingViewId { get; set; }
        public string DraftingViewName { get; set; } = "";
        /// <summary>
        /// Pair DraftingViewIds with DraftingViewNames by position. The class does not keep the two
        /// lists the same length, so check both counts before pairing.
        /// </summary>
        public List<long> DraftingViewIds { get; set; } = new List<long>();
        public List<string> DraftingViewNames { get; set; } = new List<string>();
        public long ScheduleId { get; set; }
        public string ScheduleName { get; set; } = "";
        /// <summary>
        /// ScheduleIds and ScheduleNames follow the same by-position pairing and carry no length
        /// check.
        /// </summary>
        public List<long> ScheduleIds { get; set; } = new List<long>();
        public List<string> ScheduleNames { get; set; } = new List<string>();
        public long LegendId { get; set; }
        public string LegendName { get; set; } = "";
        /// <summary>
        /// LegendIds and LegendNames follow the same by-position pairing and carry no length check.
        /// </summary>
        public List<long> LegendIds { get; set; } = new List<long>();
        public List<string> LegendNames { get; set; } = new List<string>();
        public long PlaceView1Id { get; set; }
        public string PlaceView1Name { get; set; } = "";
        public string PlaceView1Type { get; set; } = "";
        public long PlaceView2Id { get; set; }
        public string PlaceView2Name { get; set; } = "";
        public string PlaceView2Type { get; set; } = "";
        /// <summary>
        /// On a new instance, Multiplier and MultiplierIndex are zero, IsMultiplierChild is false
        /// and MultiplierParentId is empty.
        /// </summary>
        public int Multiplier { get; set; }
        public bool IsMultiplierChild { get; set; }
        public string MultiplierParentId { get; set; } = "";
        public int MultiplierIndex { get; set; }
    }
}
