// Stand-in for the host's API: a document keeps its elements by id in memory. Every change made
// through the stand-in is journalled while a transaction is open, so RollBack undoes it.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document : IDisposable
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private readonly List<Action> _journal = new List<Action>();
        private readonly Stack<int> _marks = new Stack<int>();
        private long _nextId = 100000;

        public Document(string title = "Project1")
        {
            Title = title;
            Create = new Autodesk.Revit.Creation.Document(this);
            Settings = new Settings(this);
        }

        public string Title { get; set; }
        public bool IsFamilyDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsLinked { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsValidObject { get; private set; } = true;
        public Application Application { get; set; } = new Application();
        public View? ActiveView { get; set; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public Settings Settings { get; }

        /// <summary>Stand-in helper: every element the document holds, in creation order.</summary>
        public IEnumerable<Element> Elements => _elements.Values.OrderBy(e => e.Id.Value).ToList();

        /// <summary>Stand-in helper: adds an element (journalled) and gives it the next id.</summary>
        public T AddElement<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(_nextId++);
            _elements[element.Id.Value] = element;
            Record(() => _elements.Remove(element.Id.Value));
            return element;
        }

        public bool Contains(Element element) => _elements.TryGetValue(element.Id.Value, out var e) && ReferenceEquals(e, element);

        public Element? GetElement(ElementId? id) => id is not null && _elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element? GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element? GetElement(Reference reference) => GetElement(reference.ElementId);

        public ICollection<ElementId> Delete(ElementId id) => Delete(new List<ElementId> { id });

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var deleted = new List<ElementId>();
            var queue = new Queue<ElementId>(ids);
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                if (!_elements.TryGetValue(id.Value, out var element)) continue;
                _elements.Remove(id.Value);
                Record(() => _elements[element.Id.Value] = element);
                deleted.Add(id);
                element.OnDeleted();
                // Elements hosted by the deleted one (e.g. insulation on a pipe) go with it.
                foreach (var dependent in _elements.Values.Where(e => e.IsDependentOn(element)).Select(e => e.Id).ToList())
                    queue.Enqueue(dependent);
            }
            return deleted;
        }

        public void Regenerate() { }
        public void Dispose() { }
        public bool Close(bool saveModified) { IsValidObject = false; return true; }

        /// <summary>Journals how to undo a change while a transaction is open; outside one the change stands.</summary>
        internal void Record(Action undo)
        {
            if (_marks.Count > 0) _journal.Add(undo);
        }

        internal void BeginJournal() => _marks.Push(_journal.Count);

        internal void EndJournal()
        {
            _marks.Pop();
            if (_marks.Count == 0) _journal.Clear();
        }

        internal void RollBackJournal()
        {
            var mark = _marks.Pop();
            for (int i = _journal.Count - 1; i >= mark; i--) _journal[i]();
            _journal.RemoveRange(mark, _journal.Count - mark);
        }
    }

    public partial class Element
    {
        /// <summary>Stand-in hook: an element deleted with its host (insulation on a pipe) says so here.</summary>
        protected internal virtual bool IsDependentOn(Element host) => false;

        /// <summary>Stand-in hook: what an element undoes on its neighbours when deleted (connections).</summary>
        protected internal virtual void OnDeleted() { }
    }
}

namespace Autodesk.Revit.Creation
{
    /// <summary>Stand-in for the host's creation API of a document.</summary>
    public partial class Document
    {
        public Document(Autodesk.Revit.DB.Document document) { Owner = document; }
        public Autodesk.Revit.DB.Document Owner { get; }
    }
}
