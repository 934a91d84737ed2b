// Stand-in for the host's API: a shared parameter held by a document. As in the host, a document's
// binding map keys a shared parameter by this element's internal definition.
namespace Autodesk.Revit.DB
{
    public partial class SharedParameterElement : Element
    {
        public Guid GuidValue { get; private set; }
        internal StorageType StorageType { get; private set; }
        internal InternalDefinition Definition { get; private set; } = null!;

        internal static SharedParameterElement? Find(Document document, Guid guid)
            => document.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);

        /// <summary>The document's element for a shared definition, added the first time it is bound.</summary>
        internal static SharedParameterElement For(Document document, ExternalDefinition shared)
        {
            if (Find(document, shared.GUID) is { } found) return found;
            var element = document.AddElement(new SharedParameterElement { Name = shared.Name, GuidValue = shared.GUID, StorageType = shared.StorageType });
            element.Definition = new InternalDefinition(shared.Name, BuiltInParameter.INVALID) { Id = element.Id };
            return element;
        }
    }

    /// <summary>Stand-in: a shared parameter file, as one group holding its definitions.</summary>
    public partial class DefinitionFile
    {
        internal DefinitionFile(IEnumerable<ExternalDefinition> definitions) { Groups = new[] { new DefinitionGroup(definitions) }; }
        public IEnumerable<DefinitionGroup> Groups { get; }
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(IEnumerable<ExternalDefinition> definitions) { Definitions = definitions.ToList(); }
        public IEnumerable<Definition> Definitions { get; }
    }
}
