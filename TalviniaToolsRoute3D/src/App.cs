/*
 * Sets up the Revit add-in: at startup it starts the licensing work, initializes the routing
 * controller's events, and registers two graphics servers with Revit. It then adds the ribbon
 * buttons and hooks three application events. Idling and ViewActivated both forward to
 * ContinuousRoutingController.Validate, and document closing forwards to its DocumentClosing. Any
 * exception during startup is logged and shown, and startup returns Failed. OnShutdown reverses
 * the work: it unhooks the events, stops the controller, disposes its events and releases the
 * compass buffers.
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Talvinia.Tools.Route3D.Commands;
using Talvinia.Tools.Route3D.Core;
using Talvinia.Tools.Route3D.Graphics;
using Talvinia.Tools.Route3D.Infrastructure;

namespace Talvinia.Tools.Route3D
{
    public sealed class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // The trial clock is set synchronously, but license validation and the update
                // check run on a background task, and the returned task is already completed, so
                // startup never waits on the network.
                LicensingManager.InitializeAsync();
                Log.Write("Startup Revit=" + application.ControlledApplication.VersionNumber + ", assembly=" + Assembly.GetExecutingAssembly().Location);
                ContinuousRoutingController.Instance.Events.Initialize();
                RegisterHandler();
                RegisterWireCompass();
                BuildRibbon(application);
                // Events are hooked last, so if any registration or ribbon step throws, control
                // goes to the catch before any handler is attached.
                application.Idling += OnIdling;
                application.ViewActivated += OnViewActivated;
                application.ControlledApplication.DocumentClosing += OnDocumentClosing;
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, goes to the log, while the
                // dialog shows only the message.
                Log.Write(ex.ToString());
                TaskDialog.Show("3D Route startup", ex.Message);
                return Result.Failed;
            }
        }
        private static void OnIdling(object sender, IdlingEventArgs args)
        {
            // The sender is typed as object, so it is pattern-matched to UIApplication before
            // being handed to the controller.
            if (sender is UIApplication revit) ContinuousRoutingController.Instance.Validate(revit);
        }

        private static void OnViewActivated(object sender, ViewActivatedEventArgs args)
        {
            if (sender is UIApplication revit) ContinuousRoutingController.Instance.Validate(revit);
        }

        private static void OnDocumentClosing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs args)
        {
            ContinuousRoutingController.Instance.DocumentClosing(args.Document);
        }
        public Result OnShutdown(UIControlledApplication application)
        {
            // Unhooking comes before Stop, so no Idling or ViewActivated callback can call
            // Validate on a controller that is being stopped.
            application.Idling -= OnIdling;
            application.ViewActivated -= OnViewActivated;
            application.ControlledApplication.DocumentClosing -= OnDocumentClosing;
            ContinuousRoutingController.Instance.Stop("Finish or restart");
            ContinuousRoutingController.Instance.Events.Dispose();
            WireCompassServer.Instance.ReleaseBuffers();
            return Result.Succeeded;
        }

        private static void RegisterWireCompass()
        {
            var compass = WireCompassServer.Instance;
            // DirectContext3D must be a multi-server service; if the `as` cast gives null, startup
            // fails with this message.
            var service = Autodesk.Revit.DB.ExternalService.ExternalServiceRegistry.GetService(compass.GetServiceId())
                as Autodesk.Revit.DB.ExternalService.MultiServerService
                ?? throw new InvalidOperationException("Revit DirectContext3D service is unavailable.");
            // Each step first checks current state, so a repeated call neither adds the server
            // twice nor duplicates its id in the active list.
            if (!service.IsRegisteredServerId(compass.GetServerId())) service.AddServer(compass);
            var active = service.GetActiveServerIds();
            if (!active.Contains(compass.GetServerId()))
            {
                // The id is appended to the existing active list rather than replacing it, so
                // other active DirectContext3D servers stay on.
                active.Add(compass.GetServerId());
                service.SetActiveServers(active);
            }
            Log.Write("World-space wire compass registered");
        }


        private static void RegisterHandler()
        {
            var service = Autodesk.Revit.DB.ExternalService.ExternalServiceRegistry.GetService(
                Autodesk.Revit.DB.ExternalService.ExternalServices.BuiltInExternalServices.TemporaryGraphicsHandlerService)
                ?? throw new InvalidOperationException("Temporary graphics service is unavailable.");

            var handler = ContinuousRoutingGraphicsHandler.Instance;
            var serverId = handler.GetServerId();
            if (!service.IsRegisteredServerId(serverId))
                service.AddServer(handler);

            // The temporary graphics service may be multi-server or single-server, and each kind
            // has its own activation call.
            if (service is Autodesk.Revit.DB.ExternalService.MultiServerService multi)
            {
                var active = multi.GetActiveServerIds();
                if (!active.Contains(serverId))
                {
                    active.Add(serverId);
                    multi.SetActiveServers(active);
                }
            }
            else if (service is Autodesk.Revit.DB.ExternalService.SingleServerService single)
            {
                // A single-server service can have only one active server, so this replaces
                // whichever server was active before.
                single.SetActiveServer(serverId);
            }
            else
            {
                throw new InvalidOperationException("Unexpected graphics service: " + service.GetType().Name);
            }
            Log.Write("Graphics handler registered: " + service.GetType().Name);
        }

        private static void BuildRibbon(UIControlledApplication application)
        {
            // CreateRibbonTab throws ArgumentException when the tab already exists, so other tools
            // can share one "Talvinia Tools" tab.
            try { application.CreateRibbonTab("Talvinia Tools"); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }

            // The existing "MEP" panel on the shared tab is reused if present, otherwise a new one
            // is created.
            var panel = application.GetRibbonPanels("Talvinia Tools").FirstOrDefault(p => p.Name == "MEP")
                ?? application.CreateRibbonPanel("Talvinia Tools", "MEP");
            // Buttons are looked up by internal name and added only if missing, because adding an
            // item whose name already exists on the panel would fail.
            if (!panel.GetItems().Any(item => item.Name == "Talvinia_3DRoute"))
            {
                // Revit binds the button to this assembly's path and the full class name as a
                // string, so renaming or moving the command class means updating this string.
                const string bundledCommand = "Talvinia.Tools.Route3D.Commands.Continuous3DPipeCommand";
                panel.AddItem(new PushButtonData(
                    "Talvinia_3DRoute",
                    "3D Route",
                    Assembly.GetExecutingAssembly().Location,
                    bundledCommand)
                {
                    ToolTip = "Continue a pipe from an open connector in 3D. License is at the bottom of the palette.",
                    Image = SvgIconFactory.Create3DRouteImage(16),
                    LargeImage = SvgIconFactory.Create3DRouteImage(32)
                });
            }
            if (!panel.GetItems().Any(item => item.Name == "Talvinia_CustomElbow"))
            {
                const string bundledCommand = "Talvinia.Tools.Route3D.Commands.CustomElbowCommand";
                panel.AddItem(new PushButtonData(
                    "Talvinia_CustomElbow",
                    "Custom\nElbow",
                    Assembly.GetExecutingAssembly().Location,
                    bundledCommand)
                {
                    ToolTip = "Create an elbow at an open pipe end with live bend angle, axial rotation and pipe length controls. Uses the same 15-day trial and license as 3D Route.",
                    Image = SvgIconFactory.CreateCustomElbowImage(16),
                    LargeImage = SvgIconFactory.CreateCustomElbowImage(32)
                });
            }
        }
    }
}
