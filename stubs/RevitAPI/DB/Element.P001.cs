// Stand-in for the host's API: element members the AvoidMepClash add-in reads (workset, phases,
// group and assembly membership, design option, view ownership, geometry). Phase changes are
// journalled; the workset is the element's ELEM_PARTITION_PARAM parameter, as in the host.
namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        private ElementId _createdPhaseId = ElementId.InvalidElementId;
        private ElementId _demolishedPhaseId = ElementId.InvalidElementId;

        public WorksetId WorksetId => get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM) is { } workset
            ? new WorksetId(workset.AsInteger()) : WorksetId.InvalidWorksetId;

        public ElementId CreatedPhaseId { get => _createdPhaseId; set { var old = _createdPhaseId; _createdPhaseId = value; Journal(() => _createdPhaseId = old); } }
        public ElementId DemolishedPhaseId { get => _demolishedPhaseId; set { var old = _demolishedPhaseId; _demolishedPhaseId = value; Journal(() => _demolishedPhaseId = old); } }

        /// <summary>Stand-in rule: an element takes part in phasing once it has a created phase.</summary>
        public bool HasPhases() => _createdPhaseId != ElementId.InvalidElementId;
        public bool ArePhasesModifiable() => HasPhases();

        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public ElementId AssemblyInstanceId { get; set; } = ElementId.InvalidElementId;
        public DesignOption? DesignOption { get; set; }
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;

        /// <summary>Stand-in geometry: one box solid filling the element's model bounding box.</summary>
        public GeometryElement? get_Geometry(Options options)
        {
            var box = get_BoundingBox(null);
            if (box is null) return null;
            var solid = SolidUtils.CreateTransformed(new Solid(box.Min, box.Max), box.Transform);
            return new GeometryElement(solid.Volume > 0 ? new GeometryObject[] { solid } : new GeometryObject[0]);
        }

        /// <summary>Stand-in helper: what a newly created model element gets from the document (last phase, workset 0).</summary>
        internal void InitializeNewModelElement()
        {
            AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "");
            AddParameter(BuiltInParameter.ELEM_PARTITION_PARAM, StorageType.Integer, 0);
            CreatedPhaseId = Document.Elements.OfType<Phase>().LastOrDefault()?.Id ?? ElementId.InvalidElementId;
        }
    }
}
