/*
 * Holds the saved edits of one preview row as plain settable properties. Each model item is stored
 * as an id with its name, and each placed view also stores a type. New instances start every
 * string empty rather than null.
 */
namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// Saved edits of one preview row, matched back by its key.
    /// </summary>
    public class PreviewOverrideProfile
    {
        public string Key { get; set; } = "";
        public string SheetNumber { get; set; } = "";
        public string SheetName { get; set; } = "";
        public string ViewName { get; set; } = "";
        /// <summary>
        /// Ids and names come in pairs, and an id left unset stays at zero. The name travels with
        /// the id when the profile is saved.
        /// </summary>
        public long TitleBlockId { get; set; }
        public string TitleBlockName { get; set; } = "";
        public long ScopeBoxId { get; set; }
        public string ScopeBoxName { get; set; } = "";
        public int Scale { get; set; }
        public long FirstTemplateId { get; set; }
        public string FirstTemplateName { get; set; } = "";
        public long Template2Id { get; set; }
        public string Template2Name { get; set; } = "";
        public long Template3Id { get; set; }
        public string Template3Name { get; set; } = "";
        public long SecondTemplateId { get; set; }
        public string SecondTemplateName { get; set; } = "";
        public long FinalTemplateId { get; set; }
        public string FinalTemplateName { get; set; } = "";
        /// <summary>
        /// Each place-view slot holds the same three values as PlacedElementInfo (id, name and
        /// type), so either slot can hold a legend, schedule, drafting view or detail group.
        /// </summary>
        public long PlaceView1Id { get; set; }
        public string PlaceView1Name { get; set; } = "";
        public string PlaceView1Type { get; set; } = "";
        public long PlaceView2Id { get; set; }
        public string PlaceView2Name { get; set; } = "";
        public string PlaceView2Type { get; set; } = "";
    }
}
