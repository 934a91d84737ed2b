// Stand-in for the host's selection API: picks answer from references queued beforehand by the
// example host or a test (what a person would click); an empty queue is a cancelled pick.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public partial class Selection
    {
        private readonly Document _document;

        internal Selection(Document document) { _document = document; }

        /// <summary>Stand-in helper: the references a person will pick next, in order.</summary>
        public Queue<Reference> QueuedPicks { get; } = new Queue<Reference>();

        /// <summary>Stand-in helper: the points a person will pick next, in order.</summary>
        public Queue<XYZ> QueuedPoints { get; } = new Queue<XYZ>();


        public Reference PickObject(ObjectType objectType) => PickObject(objectType, null, "");
        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);
        public Reference PickObject(ObjectType objectType, ISelectionFilter filter) => PickObject(objectType, filter, "");

        /// <summary>Takes the next queued pick that the filter allows, as the host ignores clicks on refused elements.</summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter? filter, string statusPrompt)
        {
            while (QueuedPicks.Count > 0)
            {
                var reference = QueuedPicks.Dequeue();
                if (Allows(objectType, filter, reference)) return reference;
            }
            throw new Autodesk.Revit.Exceptions.OperationCanceledException();
        }

        public IList<Reference> PickObjects(ObjectType objectType) => PickObjects(objectType, null, "");
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => PickObjects(objectType, null, statusPrompt);
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter filter) => PickObjects(objectType, filter, "");

        /// <summary>Takes every queued pick the filter allows (a person clicking Finish after them).</summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter? filter, string statusPrompt)
        {
            var picked = new List<Reference>();
            while (QueuedPicks.Count > 0)
            {
                var reference = QueuedPicks.Dequeue();
                if (Allows(objectType, filter, reference)) picked.Add(reference);
            }
            return picked;
        }

        public XYZ PickPoint() => PickPoint("");
        public XYZ PickPoint(string statusPrompt) => QueuedPoints.Count > 0 ? QueuedPoints.Dequeue() : throw new Autodesk.Revit.Exceptions.OperationCanceledException();

        /// <summary>Like the host, a whole-element pick asks only AllowElement; other pick kinds also ask AllowReference.</summary>
        private bool Allows(ObjectType objectType, ISelectionFilter? filter, Reference reference)
        {
            if (filter is null) return true;
            var element = _document.GetElement(reference.ElementId);
            return element is not null && filter.AllowElement(element)
                && (objectType == ObjectType.Element || filter.AllowReference(reference, reference.GlobalPoint ?? XYZ.Zero));
        }
    }
}
