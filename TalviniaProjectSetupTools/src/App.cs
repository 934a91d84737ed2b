/*
 * Registers the add-in with Revit: at startup it starts the licensing work and builds one ribbon
 * tab holding a panel with two push buttons, each bound by class name to a command in this
 * assembly. Tab, panel and button creation each tolerate items that already exist, so a repeated
 * startup reuses what is there instead of failing. Button icons are drawn in code as 32×32 vector
 * images instead of being loaded from files. Shutdown only reports success.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using Autodesk.Revit.UI;

namespace Talvinia.ProjectSetupTools
{
    public class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // InitializeAsync sets up the trial clock synchronously, then queues the license
                // and update checks on a background task and returns an already completed task.
                // Leaving it un-awaited therefore does not delay startup, and only its synchronous
                // part can reach the catch below.
                LicensingManager.InitializeAsync();
                AddRibbonButtons(application);
            }
            catch
            {
                // Don't block Revit startup if ribbon creation or startup checks fail.
            }

            // Success is returned even when the try block failed, so Revit keeps the add-in
            // loaded, possibly without its buttons.
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        private static void AddRibbonButtons(UIControlledApplication application)
        {
            const string tabName = "Talvinia Tools";
            const string panelName = "Project Setup";

            // Create tab (ignore if already exists).
            try
            {
                // Revit throws ArgumentException when a tab with this name already exists, and
                // that case is caught here instead of checked up front.
                application.CreateRibbonTab(tabName);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // Tab already exists; continue.
            }

            // Get or create panel.
            RibbonPanel panel = null;
            // Panels are matched by exact, case-sensitive name, so a second load finds the
            // existing panel instead of adding another one with the same title.
            var panels = application.GetRibbonPanels(tabName);
            foreach (var p in panels)
            {
                if (p.Name == panelName)
                {
                    panel = p;
                    break;
                }
            }

            if (panel == null)
            {
                panel = application.CreateRibbonPanel(tabName, panelName);
            }

            // Both buttons point at this assembly file, and Revit loads the command class named in
            // each button from it.
            var assemblyPath = Assembly.GetExecutingAssembly().Location;

            // The class name strings must match the namespace-qualified names of the command types
            // exactly.
            AddRibbonButton(
                panel,
                "ProjectSetupButton",
                "Project\nSetup",
                assemblyPath,
                "Talvinia.ProjectSetupTools.Commands.CopyItemsCommand",
                "Copy scope boxes, title blocks, view titles, and project standards from a linked model. License is in this window.",
                setupIcon: true);

            AddRibbonButton(
                panel,
                "CreateViewsAndSheetsButton",
                "Create Views\nand Sheets",
                assemblyPath,
                "Talvinia.ProjectSetupTools.Commands.CreateViewsAndSheetsCommand",
                "Create project views and sheets. Uses the same 15-day trial and license as Project Setup.",
                setupIcon: false);
        }

        private static void AddRibbonButton(
            RibbonPanel panel,
            string name,
            string text,
            string assemblyPath,
            string className,
            string toolTip,
            bool setupIcon)
        {
            try
            {
                var icon = CreateRibbonIcon(setupIcon);
                // The one image fills both the large and the small image slot.
                var buttonData = new PushButtonData(name, text, assemblyPath, className)
                {
                    ToolTip = toolTip,
                    LargeImage = icon,
                    Image = icon
                };

                panel.AddItem(buttonData);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // Button already exists on panel; continue.
            }
        }

        /// <summary>
        /// Every icon is drawn on a 32×32 canvas, and a transparent rectangle covering 0..32 goes
        /// in first so the drawing's bounds stay fixed. Without it the shapes would be measured by
        /// their own extent and shift. When setup is true the icon is a page with three lines of
        /// width 12, 10 and 7 (x 10 to 22, 20 and 17). Otherwise it is a white frame with a filled
        /// header strip and two blocks.
        /// </summary>
        private static DrawingImage CreateRibbonIcon(bool setup)
        {
            var teal = new SolidColorBrush(Color.FromRgb(47, 191, 179)); // #2FBFB3
            var darkTeal = new SolidColorBrush(Color.FromRgb(26, 122, 116)); // #1A7A74
            var lightTeal = new SolidColorBrush(Color.FromRgb(139, 224, 216));
            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(
                Brushes.Transparent,
                null,
                new RectangleGeometry(new System.Windows.Rect(0, 0, 32, 32))));

            if (setup)
            {
                var pen = new Pen(teal, 2) { LineJoin = PenLineJoin.Round };
                drawing.Children.Add(new GeometryDrawing(
                    lightTeal,
                    pen,
                    new RectangleGeometry(new System.Windows.Rect(6, 5, 20, 22), 1.5, 1.5)));

                var linePen = new Pen(darkTeal, 1.8)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                };
                drawing.Children.Add(new GeometryDrawing(null, linePen, Geometry.Parse("M10 11 H22")));
                drawing.Children.Add(new GeometryDrawing(null, linePen, Geometry.Parse("M10 16 H20")));
                drawing.Children.Add(new GeometryDrawing(null, linePen, Geometry.Parse("M10 21 H17")));
            }
            else
            {
                var frame = new Pen(teal, 2) { LineJoin = PenLineJoin.Round };
                drawing.Children.Add(new GeometryDrawing(
                    Brushes.White,
                    frame,
                    new RectangleGeometry(new System.Windows.Rect(5, 6, 22, 20), 1.2, 1.2)));
                drawing.Children.Add(new GeometryDrawing(
                    teal,
                    null,
                    new RectangleGeometry(new System.Windows.Rect(5, 6, 22, 5), 1.2, 1.2)));
                drawing.Children.Add(new GeometryDrawing(
                    darkTeal,
                    null,
                    new RectangleGeometry(new System.Windows.Rect(8, 14, 10, 8), 0.6, 0.6)));
                drawing.Children.Add(new GeometryDrawing(
                    lightTeal,
                    null,
                    new RectangleGeometry(new System.Windows.Rect(20, 14, 4, 8), 0.5, 0.5)));
            }

            var image = new DrawingImage(drawing);
            // Freezing makes the image read-only and accessible from any thread.
            image.Freeze();
            return image;
        }
    }
}
