// Stand-in for the host's API: transactions over the document's journal. RollBack, and an
// uncommitted Dispose, undo what was created, deleted or changed inside them; a failures
// preprocessor is called on commit with the failures posted during the transaction.
namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public partial class Transaction : IDisposable
    {
        private readonly Document _document;
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { _document = document; Name = name; }

        public string Name { get; private set; }
        public string GetName() => Name;
        public bool IsValidObject => true;

        public TransactionStatus Start()
        {
            // Only this transaction's own status is checked; Revit's Start also throws when
            // another transaction is already open in the document.
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already started.");
            _document.BeginJournal();
            _document.PendingFailures.Clear();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Start(string name) { Name = name; return Start(); }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not started.");
            var failures = _document.PendingFailures.ToList();
            _document.PendingFailures.Clear();
            var preprocessor = _options.Preprocessor;
            var result = preprocessor?.PreprocessFailures(new FailuresAccessor(_document, failures)) ?? FailureProcessingResult.Continue;
            // With no preprocessor, errors roll the transaction back here, where Revit hands them
            // to its failure processing and the user; any other preprocessor result commits.
            if (result == FailureProcessingResult.ProceedWithRollBack || (preprocessor is null && failures.Any(f => f.GetSeverity() == FailureSeverity.Error)))
                return RollBack();
            _document.EndJournal();
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not started.");
            _document.RollBackJournal();
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public partial class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionGroup(Document document) : this(document, "") { }
        public TransactionGroup(Document document, string name) { _document = document; Name = name; }
        public string Name { get; private set; }
        public bool IsValidObject => true;
        /// <summary>
        /// The group checks no status, so Commit or RollBack without Start does not throw here as
        /// Revit's does.
        /// </summary>
        public TransactionStatus Start() { _document.BeginJournal(); return _status = TransactionStatus.Started; }
        public TransactionStatus Start(string name) { Name = name; return Start(); }
        public TransactionStatus Commit() { _document.EndJournal(); return _status = TransactionStatus.Committed; }
        /// <summary>
        /// Revit's Assimilate merges the inner transactions into one undo step; here it is a plain
        /// Commit.
        /// </summary>
        public TransactionStatus Assimilate() => Commit();
        public TransactionStatus RollBack() { _document.RollBackJournal(); return _status = TransactionStatus.RolledBack; }
        public TransactionStatus GetStatus() => _status;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor? Preprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        /// <summary>
        /// The flag is ignored; Revit's sets whether failures are cleared after a rollback.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool value) => this;
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public partial class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    /// <summary>A failure posted while a transaction is open (Document.PostFailure).</summary>
    public partial class FailureMessage
    {
        private ICollection<ElementId> _failing = new List<ElementId>();
        private ICollection<ElementId> _additional = new List<ElementId>();
        public FailureMessage(FailureDefinitionId id) { Id = id; }
        public FailureDefinitionId Id { get; }
        /// <summary>
        /// Severity and description are set on the message here; in Revit both come from the
        /// failure definition registered under the id.
        /// </summary>
        public FailureSeverity Severity { get; set; } = FailureSeverity.Error;
        public string Description { get; set; } = "";
        public FailureMessage SetFailingElements(ICollection<ElementId> ids) { _failing = ids; return this; }
        public FailureMessage SetAdditionalElements(ICollection<ElementId> ids) { _additional = ids; return this; }
        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => Description;
        public FailureDefinitionId GetFailureDefinitionId() => Id;
        public ICollection<ElementId> GetFailingElementIds() => _failing;
        public ICollection<ElementId> GetAdditionalElementIds() => _additional;
    }

    public partial class FailureMessageAccessor : FailureMessage
    {
        internal FailureMessageAccessor(FailureMessage message) : base(message.Id)
        {
            Severity = message.Severity;
            Description = message.Description;
            SetFailingElements(message.GetFailingElementIds());
            SetAdditionalElements(message.GetAdditionalElementIds());
        }
    }

    public partial class FailuresAccessor
    {
        private readonly Document _document;
        private readonly List<FailureMessageAccessor> _messages;
        internal FailuresAccessor(Document document, IEnumerable<FailureMessage> messages)
        {
            _document = document;
            _messages = messages.Select(m => new FailureMessageAccessor(m)).ToList();
        }
        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();
        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => _messages.Where(m => m.Severity == severity).ToList();
        public FailureSeverity GetSeverity() => _messages.Count == 0 ? FailureSeverity.None : _messages.Max(m => m.Severity);
    }

    public partial class Document
    {
        internal List<FailureMessage> PendingFailures { get; } = new List<FailureMessage>();

        /// <summary>Posts a failure to the open transaction; its failures preprocessor sees it on commit.</summary>
        public FailureMessageKey PostFailure(FailureMessage message) { PendingFailures.Add(message); return new FailureMessageKey(); }
    }

    public partial class FailureMessageKey { }
}
