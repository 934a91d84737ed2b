// Stand-in for the host's UI API. What a person does in the host (picking, clicking a button,
// idling) is played by the example host or a test through this stand-in.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public partial class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
        public View? View => Application.ActiveUIDocument?.ActiveView;
    }

    public partial class UIApplication
    {
        public UIApplication(Document? activeDocument = null)
        {
            if (activeDocument is not null) ActiveUIDocument = new UIDocument(activeDocument);
        }

        public UIDocument? ActiveUIDocument { get; set; }
        /// <summary>
        /// With no active document, this returns a new Application on each read, unlike Revit,
        /// where the property gives the running session's one application.
        /// </summary>
        public Autodesk.Revit.ApplicationServices.Application Application => ActiveUIDocument?.Document.Application ?? new Autodesk.Revit.ApplicationServices.Application();
        /// <summary>
        /// This is always zero here, as it is on UIControlledApplication, whereas Revit returns the
        /// handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Autodesk.Revit.UI.Selection.Selection(document); }
        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }
        public View? ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        /// <summary>
        /// The body is empty, so nothing is redrawn, whereas Revit refreshes the active view's
        /// display.
        /// </summary>
        public void RefreshActiveView() { }
    }

    /// <summary>Prints what the host would show in a dialog; the answer is the first button.</summary>
    public partial class TaskDialog
    {
        /// <summary>
        /// This prints and returns Ok without waiting, unlike Revit, which shows a modal dialog and
        /// returns the button the user closed it with.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine($"[TaskDialog] {title}: {mainInstruction}");
            return TaskDialogResult.Ok;
        }
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8 }

    public partial class RibbonItem
    {
        protected RibbonItem(string name) { Name = name; }
        public string Name { get; }
        public string ItemText { get; set; } = "";
        public string ToolTip { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public partial class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data.Name)
        {
            ItemText = data.Text;
            ToolTip = data.ToolTip;
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            Image = data.Image;
            LargeImage = data.LargeImage;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
        /// <summary>The host takes a WPF image here; the stand-in keeps whatever it is given.</summary>
        public object? Image { get; set; }
        public object? LargeImage { get; set; }
    }

    public partial class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }

        public string Name { get; }
        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string ToolTip { get; set; } = "";
        /// <summary>The host takes a WPF image here; the stand-in keeps whatever it is given.</summary>
        public object? Image { get; set; }
        public object? LargeImage { get; set; }
    }

    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }

        public string Name { get; set; }
        /// <summary>Stand-in helper: the tab the panel sits on.</summary>
        public string Tab { get; }
        /// <summary>
        /// Setting Title renames the panel's Name here, whereas in Revit Name is fixed and Title
        /// only changes the displayed text.
        /// </summary>
        public string Title { get => Name; set => Name = value; }

        public RibbonItem AddItem(PushButtonData data)
        {
            if (_items.Any(i => i.Name == data.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"A button named '{data.Name}' already exists on this panel.");
            var button = new PushButton(data);
            _items.Add(button);
            return button;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public partial class UIControlledApplication
    {
        private readonly List<string> _tabs = new List<string>();
        private readonly List<RibbonPanel> _panels = new List<RibbonPanel>();

        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; } = new Autodesk.Revit.ApplicationServices.ControlledApplication();
        public IntPtr MainWindowHandle => IntPtr.Zero;

        /// <summary>Stand-in helper: every panel the add-ins built, for the example host to print.</summary>
        public IReadOnlyList<RibbonPanel> Panels => _panels;

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException($"Tab '{tabName}' already exists.");
            _tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException($"Tab '{tabName}' does not exist.");
            if (_panels.Any(p => p.Tab == tabName && p.Name == panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException($"Panel '{panelName}' already exists.");
            var panel = new RibbonPanel(tabName, panelName);
            _panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => _panels.Where(p => p.Tab == tabName).ToList();
    }
}
