// The example host: plays the CAD host's part for the add-ins in the build. It reads their .addin
// manifests, creates each application class and calls OnStartup with the host stand-in, prints the
// ribbon, and with --run runs one command on a small model built in code, then prints what changed.
// Under Mono there is no WPF: a step that touches a WPF type stops there and its error is printed.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var hostDirectory = AppDomain.CurrentDomain.BaseDirectory;
var application = new UIControlledApplication();
var started = new List<IExternalApplication>();
var assemblies = new List<Assembly>();

foreach (var manifest in Directory.GetFiles(Path.Combine(hostDirectory, "AddIns"), "*.addin").OrderBy(f => f))
{
    foreach (var addIn in XDocument.Load(manifest).Descendants("AddIn").Where(a => (string?)a.Attribute("Type") == "Application"))
    {
        var assemblyPath = Path.Combine(hostDirectory, (string)addIn.Element("Assembly")!);
        var className = (string)addIn.Element("FullClassName")!;
        Console.WriteLine($"== {Path.GetFileName(manifest)}: {className}");
        try
        {
            var assembly = Assembly.LoadFrom(assemblyPath);
            assemblies.Add(assembly);
            var app = (IExternalApplication)Activator.CreateInstance(assembly.GetType(className, true)!)!;
            started.Add(app);
            Console.WriteLine($"   OnStartup: {app.OnStartup(application)}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"   stopped: {ex.GetType().Name}: {ex.Message}");
        }
    }
}

Console.WriteLine("== Ribbon");
foreach (var panel in application.Panels)
    foreach (var item in panel.GetItems().OfType<PushButton>())
        Console.WriteLine($"   {panel.Tab} / {panel.Name} / {item.Name} \"{item.ItemText.Replace("\n", " ")}\" -> {item.ClassName}");

var run = Array.IndexOf(args, "--run");
if (run >= 0 && run + 1 < args.Length)
    RunCommand(args[run + 1]);

foreach (var app in started)
{
    try { app.OnShutdown(application); }
    catch (Exception ex) { Console.WriteLine($"   OnShutdown stopped: {ex.GetType().Name}: {ex.Message}"); }
}

void RunCommand(string name)
{
    // A button name is looked up on the ribbon; otherwise the name is a command's class.
    var className = application.Panels.SelectMany(p => p.GetItems()).OfType<PushButton>().FirstOrDefault(b => b.Name == name)?.ClassName ?? name;
    var type = assemblies.Select(a => a.GetType(className, false)).FirstOrDefault(t => t is not null);
    if (type is null) { Console.WriteLine($"== No command named {name}"); return; }

    var (document, pick) = SmallModel.Build();
    var uiApplication = new UIApplication(document);
    uiApplication.ActiveUIDocument!.Selection.QueuedPicks.Enqueue(pick);
    var before = document.Elements.ToDictionary(e => e.Id);
    Console.WriteLine($"== Run {type.FullName}");
    try
    {
        var command = (IExternalCommand)Activator.CreateInstance(type)!;
        string message = "";
        var result = command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
        Console.WriteLine($"   Result: {result}{(message.Length > 0 ? ", message: " + message : "")}");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"   stopped: {ex.GetType().Name}: {ex.Message}");
    }

    var after = document.Elements.ToDictionary(e => e.Id);
    foreach (var removed in before.Values.Where(e => !after.ContainsKey(e.Id)))
        Console.WriteLine($"   removed {SmallModel.Describe(removed)}");
    foreach (var added in after.Values.Where(e => !before.ContainsKey(e.Id)))
        Console.WriteLine($"   added   {SmallModel.Describe(added)}");
}
