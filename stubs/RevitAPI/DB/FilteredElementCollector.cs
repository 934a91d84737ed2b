// Stand-in for the host's API: collectors filter a document's elements by class, category,
// type-or-instance and the filters the caller passes.
namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document _document;
        private readonly List<Func<Element, bool>> _conditions = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { _document = document; }

        /// <summary>
        /// Only owner views are checked here: model elements pass for any view. The host's view
        /// collector keeps just the elements visible in that view, so hidden or cropped-out
        /// elements drop out there but not here.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            // Elements owned by a view belong to it; model elements are visible in every view.
            _conditions.Add(e => e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId);
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) : this(document)
        {
            var ids = new HashSet<ElementId>(elementIds);
            _conditions.Add(e => ids.Contains(e.Id));
        }

        public FilteredElementCollector OfClass(Type type) => Where(e => type.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.Id.Value == (long)category);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesElement);

        private FilteredElementCollector Where(Func<Element, bool> condition) { _conditions.Add(condition); return this; }

        public IList<Element> ToElements() => this.ToList();
        public Element? FirstElement() => this.FirstOrDefault();

        /// <summary>
        /// With no conditions added, iteration here yields every element of the document, whereas
        /// the host throws when a collector with no filter applied is iterated or asked for its
        /// elements.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => _document.Elements.Where(e => _conditions.All(c => c(e))).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public partial class Element
    {
        /// <summary>The view that owns a view-specific element (text notes, viewports); invalid for model elements.</summary>
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
    }

    public abstract partial class ElementFilter : IDisposable
    {
        public abstract bool PassesElement(Element element);
        public void Dispose() { }
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> _categories;
        private readonly bool _inverted;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted = false) { _categories = new HashSet<long>(categories.Select(c => (long)c)); _inverted = inverted; }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted = false) { _categories = new HashSet<long>(categoryIds.Select(c => c.Value)); _inverted = inverted; }
        public override bool PassesElement(Element element) => (element.Category is { } c && _categories.Contains(c.Id.Value)) != _inverted;
    }

    /// <summary>Passes elements whose bounding box meets the outline (touching counts).</summary>
    public partial class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _outline;
        private readonly double _tolerance;
        private readonly bool _inverted;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0.0, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : this(outline, 0.0, inverted) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted) { _outline = outline; _tolerance = tolerance; _inverted = inverted; }
        public override bool PassesElement(Element element)
            => (element.get_BoundingBox(null) is { } box && _outline.Intersects(new Outline(box.Min, box.Max), _tolerance)) != _inverted;
    }
}
