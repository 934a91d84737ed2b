// Stand-in for the host's API: what the ProjectSetupTools add-in reads from a document: project
// information, shared coordinates, parameter bindings and default types.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private ProjectLocation? _activeProjectLocation;
        private BindingMap? _parameterBindings;

        public ProjectInfo? ProjectInformation => Elements.OfType<ProjectInfo>().FirstOrDefault();

        public ProjectLocation ActiveProjectLocation => _activeProjectLocation ??= new ProjectLocation { Document = this };

        public BindingMap ParameterBindings => _parameterBindings ??= new BindingMap(this);

        /// <summary>The default viewport type is the document's first viewport type.</summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup group)
            => Elements.OfType<ElementType>().FirstOrDefault(t => t.Category?.BuiltInCategory == BuiltInCategory.OST_Viewports)?.Id ?? ElementId.InvalidElementId;

        /// <summary>Takes the linked model's shared coordinates: a host point gets the shared position its place in the link has.</summary>
        public void AcquireCoordinates(ElementId linkInstanceId)
        {
            if (GetElement(linkInstanceId) is not RevitLinkInstance link || link.GetLinkDocument() is not { } linked)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a loaded link instance.");
            var toLink = link.GetTotalTransform().Inverse;
            var origin = linked.ActiveProjectLocation.GetProjectPosition(toLink.Origin);
            double turn = Math.Atan2(toLink.BasisX.Y, toLink.BasisX.X);
            ActiveProjectLocation.SetProjectPosition(XYZ.Zero, new ProjectPosition(origin.EastWest, origin.NorthSouth, origin.Elevation, origin.Angle + turn));
        }
    }
}
