/*
 * Runs a WPF dialog where the user picks a loaded Revit link in the open project and pulls items
 * and settings from it into the host document. The constructor shows the host coordinates and
 * fills the link combo box. Choosing a link stores it in _selectedLink, fills three grids from the
 * link's document and shows the link's coordinates. Each action button first passes the license
 * gate in EnsureCanRun, then needs a selected link, then passes the host document and link to a
 * service and shows what it returns in a message box. All coordinate text uses the host document's
 * units, so the two panels can be compared directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Services;
using Talvinia.ProjectSetupTools;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class CopyItemsWindow : Window
    {
        private UIDocument _uidoc;
        /// <summary>
        /// The host document: every copy and transfer writes into it, and it supplies the units for
        /// both coordinate panels.
        /// </summary>
        private Document _doc;
        /// <summary>
        /// Null until the user picks a link in CmbLinks; each action handler stops early while it
        /// is null, and nothing here sets it back to null once a link is chosen.
        /// </summary>
        private RevitLinkInstance _selectedLink;

        public CopyItemsWindow(UIDocument uidoc)
        {
            // Must run first so TxtHostCoordinates, TxtLicenseStatus and CmbLinks exist before the
            // lines below use them.
            InitializeComponent();
            _uidoc = uidoc;
            _doc = uidoc.Document;
            
            // The host panel is filled at once, with targetDoc and formatDoc both the host; the
            // link panel stays empty until a link is chosen.
            TxtHostCoordinates.Text = GetCoordinatesText(_doc, _doc);
            
            RefreshLicenseStatus();
            // If LoadLinks finds no links it only shows a message and the constructor still
            // completes, leaving an empty combo box, so no handler can get past its _selectedLink
            // check.
            LoadLinks();
        }

        private void RefreshLicenseStatus()
        {
            // The trial clock is ensured before the status text is read; this pair runs again
            // whenever the license dialog closes, so the label is re-read after any key entered
            // there.
            LicensingManager.EnsureTrialClock();
            TxtLicenseStatus.Text = LicensingManager.GetStatusText();
        }

        private void BtnLicense_Click(object sender, RoutedEventArgs e)
        {
            OpenLicenseWindow();
        }

        /// <summary>
        /// Shows the license dialog modally, owned by this window, then refreshes the label and
        /// returns IsUsable, so a caller can carry on in the same click if a key was accepted.
        /// </summary>
        private bool OpenLicenseWindow()
        {
            var licenseWindow = new LicenseWindow
            {
                Owner = this
            };
            licenseWindow.ShowDialog();
            RefreshLicenseStatus();
            return LicensingManager.IsUsable;
        }

        /// <summary>
        /// Gate for every action button: it returns true at once if EnsureLicense(false) passes.
        /// Otherwise it shows the trial-ended message and opens the license dialog, and the click
        /// goes ahead only if the tool is usable once that dialog closes.
        /// </summary>
        private bool EnsureCanRun()
        {
            if (LicensingManager.EnsureLicense(false))
            {
                return true;
            }

            MessageBox.Show(
                "The 15-day trial has ended for Project Setup and Create Views and Sheets. Click License and paste your key to continue.",
                "Project Setup Tools",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return OpenLicenseWindow();
        }

        /// <summary>
        /// On zero links or an exception a message is shown and ItemsSource is left unset, so the
        /// selection handler never fires.
        /// </summary>
        private void LoadLinks()
        {
            try
            {
                var links = RevitLinkService.GetLoadedLinks(_doc);
                if (links.Count == 0)
                {
                    MessageBox.Show("No loaded Revit links found.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                CmbLinks.ItemsSource = links;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading links: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only a RevitLinkInstance selection is acted on; a cleared selection leaves
        /// _selectedLink, the grids and the panels as they were.
        /// </summary>
        private void CmbLinks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbLinks.SelectedItem is RevitLinkInstance link)
            {
                _selectedLink = link;
                LoadItemsFromLink();
            }
        }

        /// <summary>
        /// Returns silently when no link is selected or GetLinkDocument returns null, so grids from
        /// an earlier link stay in place.
        /// </summary>
        private void LoadItemsFromLink()
        {
            if (_selectedLink == null) return;
            Document linkedDoc = _selectedLink.GetLinkDocument();
            if (linkedDoc == null) return;

            try
            {
                // The copy handlers later cast these sources to List<CopyItemRow> and read
                // IsSelected and ElementId from each row.
                DgScopeBoxes.ItemsSource = CopyItemsService.GetScopeBoxes(linkedDoc);
                DgTitleBlocks.ItemsSource = CopyItemsService.GetTitleBlocks(linkedDoc);
                DgViewTitles.ItemsSource = CopyItemsService.GetViewTitles(linkedDoc);
                
                // Runs only after all three grids load; if any load throws, the link panel keeps
                // its earlier text.
                UpdateCoordinatesDisplay(linkedDoc);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading items from link: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Also recomputes the host panel, so it reflects changes made by Acquire Coordinates; with
        /// a null linkedDoc only the host side is updated.
        /// </summary>
        private void UpdateCoordinatesDisplay(Document linkedDoc)
        {
            TxtHostCoordinates.Text = GetCoordinatesText(_doc, _doc);
            if (linkedDoc != null)
            {
                TxtLinkCoordinates.Text = GetCoordinatesText(linkedDoc, _doc);
            }
        }

        /// <summary>
        /// Reads targetDoc's points but formats every number with formatDoc's units, so a linked
        /// model's values appear in host units. A null targetDoc gives "No Document".
        /// </summary>
        private string GetCoordinatesText(Document targetDoc, Document formatDoc)
        {
            if (targetDoc == null) return "No Document";

            BasePoint projPoint = null;
            BasePoint survPoint = null;

            // The static BasePoint getters are tried first; if either throws, the catch looks both
            // points up again as the first element of their categories.
            try
            {
                projPoint = BasePoint.GetProjectBasePoint(targetDoc);
                survPoint = BasePoint.GetSurveyPoint(targetDoc);
            }
            catch
            {
                projPoint = new FilteredElementCollector(targetDoc)
                    .OfCategory(BuiltInCategory.OST_ProjectBasePoint)
                    .FirstOrDefault() as BasePoint;

                // If a category has no element, or its first element isn't a BasePoint, that point
                // stays null and its block reads N/A.
                survPoint = new FilteredElementCollector(targetDoc)
                    .OfCategory(BuiltInCategory.OST_SharedBasePoint)
                    .FirstOrDefault() as BasePoint;
            }

            string projText = "Project Base Point:\nN/A";
            if (projPoint != null)
            {
                // SharedPosition gives the point in shared coordinates, so E/W, N/S and Elev are
                // that system's X, Y and Z rather than internal coordinates.
                double e = projPoint.SharedPosition.X;
                double n = projPoint.SharedPosition.Y;
                double z = projPoint.SharedPosition.Z;
                
                double ang = 0.0;
                if (targetDoc.ActiveProjectLocation != null)
                {
                    // Read from the active location's project position at the internal origin;
                    // with no active location, ang stays 0 and the angle line shows zero.
                    ang = targetDoc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle;
                }
                
                projText = $"Project Base Point:\n" +
                           $"E/W: {FormatLength(formatDoc, e)}\n" +
                           $"N/S: {FormatLength(formatDoc, n)}\n" +
                           $"Elev: {FormatLength(formatDoc, z)}\n" +
                           $"Angle: {FormatAngle(formatDoc, ang)}";
            }

            string survText = "Survey Point:\nN/A";
            if (survPoint != null)
            {
                double e = survPoint.SharedPosition.X;
                double n = survPoint.SharedPosition.Y;
                double z = survPoint.SharedPosition.Z;
                // The survey block has no angle line; the rotation appears only once, under the
                // project base point.
                survText = $"Survey Point:\n" +
                           $"E/W: {FormatLength(formatDoc, e)}\n" +
                           $"N/S: {FormatLength(formatDoc, n)}\n" +
                           $"Elev: {FormatLength(formatDoc, z)}";
            }

            // A blank line separates the blocks, and a missing point still shows its heading with
            // N/A.
            return projText + "\n\n" + survText;
        }

        /// <summary>
        /// Formats an internal length with the document's unit settings; if that throws, it falls
        /// back to the raw internal number with three decimals and no unit conversion, so 12.5
        /// prints as 12.500.
        /// </summary>
        private string FormatLength(Document doc, double length)
        {
            try
            {
                return UnitFormatUtils.Format(doc.GetUnits(), SpecTypeId.Length, length, false);
            }
            catch
            {
                return length.ToString("F3");
            }
        }

        /// <summary>
        /// Same pattern for angles, but the fallback turns radians into degrees: Math.PI / 2 prints
        /// as 90.000°.
        /// </summary>
        private string FormatAngle(Document doc, double angle)
        {
            try
            {
                return UnitFormatUtils.Format(doc.GetUnits(), SpecTypeId.Angle, angle, false);
            }
            catch
            {
                return (angle * 180.0 / Math.PI).ToString("F3") + "°";
            }
        }

        private double GetParamValue(Element elem, BuiltInParameter bip, string paramName)
        {
            Parameter p = null;
            if (bip != BuiltInParameter.INVALID)
            {
                p = elem.get_Parameter(bip);
            }
            if (p == null || !p.HasValue)
            {
                p = elem.LookupParameter(paramName);
            }
            if (p == null || !p.HasValue)
            {
                return 0.0;
            }
            return p.AsDouble();
        }

        /// <summary>
        /// Copy flow shared by the three copy buttons: license gate, link check, then the ticked
        /// rows' element ids go with the host document and link to CopyItemsService, and the
        /// returned count is reported.
        /// </summary>
        private void BtnCopyScopeBoxes_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCanRun()) return;
            // Returns without a message when no link is chosen, unlike the transfer and coordinate
            // buttons below.
            if (_selectedLink == null) return;

            // If the grid was never loaded or holds another collection type, the click does
            // nothing.
            if (!(DgScopeBoxes.ItemsSource is List<CopyItemRow> items)) return;

            var selectedIds = items.Where(x => x.IsSelected).Select(x => x.ElementId).ToList();
            // An empty selection is stopped here, so the service is never called with no ids.
            if (selectedIds.Count == 0)
            {
                MessageBox.Show("Please select at least one scope box.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                int count = CopyItemsService.CopyScopeBoxes(_doc, _selectedLink, selectedIds);
                // Shows the count the service returns, not selectedIds.Count.
                MessageBox.Show($"Successfully copied {count} scope boxes.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error copying scope boxes: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same flow as the scope-box button, for the title-block grid.
        /// </summary>
        private void BtnCopyTitleBlocks_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCanRun()) return;
            if (_selectedLink == null) return;

            if (!(DgTitleBlocks.ItemsSource is List<CopyItemRow> items)) return;

            var selectedIds = items.Where(x => x.IsSelected).Select(x => x.ElementId).ToList();
            if (selectedIds.Count == 0)
            {
                MessageBox.Show("Please select at least one title block.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                int count = CopyItemsService.CopyTitleBlocks(_doc, _selectedLink, selectedIds);
                MessageBox.Show($"Successfully copied {count} title blocks.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error copying title blocks: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same flow as the scope-box button, for the view-title grid.
        /// </summary>
        private void BtnCopyViewTitles_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCanRun()) return;
            if (_selectedLink == null) return;

            if (!(DgViewTitles.ItemsSource is List<CopyItemRow> items)) return;

            var selectedIds = items.Where(x => x.IsSelected).Select(x => x.ElementId).ToList();
            if (selectedIds.Count == 0)
            {
                MessageBox.Show("Please select at least one view title.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                int count = CopyItemsService.CopyViewTitles(_doc, _selectedLink, selectedIds);
                MessageBox.Show($"Successfully copied {count} view titles.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error copying view titles: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Unlike the copy buttons, a missing link gets a prompt, and a confirmation is required
        /// before the host document is changed.
        /// </summary>
        private void BtnMatchPoints_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCanRun()) return;
            if (_selectedLink == null)
            {
                MessageBox.Show("Please select a link first.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(
                "This will copy the selected linked model's shared coordinates (Project Base Point, Survey Point, and True North) into the current project. The linked model will not be modified. Continue?",
                "Confirm Acquire Coordinates", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                string report;
                // The report is shown whether or not the call succeeds; only an exception replaces
                // it with the error text.
                bool success = CoordinateMatchService.AcquireCoordinatesFromLink(_doc, _selectedLink, out report);
                
                if (success)
                {
                    MessageBox.Show(report, "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    // GetLinkDocument is called again rather than cached; if it returns null, only
                    // the host panel is recomputed.
                    UpdateCoordinatesDisplay(_selectedLink.GetLinkDocument());
                }
                else
                {
                    MessageBox.Show(report, "Acquire Coordinates Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error acquiring coordinates: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Gate, link check and confirmation, then the TransferResult goes to the Project Info
        /// report, which has no Created line.
        /// </summary>
        private void BtnTransferProjectInfo_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCanRun()) return;
            if (_selectedLink == null)
            {
                MessageBox.Show("Please select a link first.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(
                "This will copy Project Information from the selected linked model into the current project and overwrite matching values. Continue?",
                "Confirm Transfer", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                var report = ProjectStandardsTransferService.TransferProjectInfo(_doc, _selectedLink);
                ShowProjectInfoResult("Transfer Project Info completed.", report);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error transferring Project Info: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same flow; the result goes to the parameters report, which chooses its title from the
        /// counts.
        /// </summary>
        private void BtnTransferProjectParameters_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCanRun()) return;
            if (_selectedLink == null)
            {
                MessageBox.Show("Please select a link first.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(
                "This will copy Project Parameters from the selected linked model into the current project. Existing matching project parameter definitions/bindings should be overwritten where Revit API allows. Continue?",
                "Confirm Transfer", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                var report = ProjectStandardsTransferService.TransferProjectParameters(_doc, _selectedLink);
                ShowProjectParametersResult("Transfer Project Parameters", report);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error transferring Project Parameters: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same flow; the result goes to the viewport-type report, which also shows source and
        /// destination counts.
        /// </summary>
        private void BtnTransferViewportTypes_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCanRun()) return;
            if (_selectedLink == null)
            {
                MessageBox.Show("Please select a link first.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(
                "This will copy Viewport Types from the selected linked model into the current project. Existing viewport types with the same name will be overwritten where possible. Continue?",
                "Confirm Transfer", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                var report = ProjectStandardsTransferService.TransferViewportTypes(_doc, _selectedLink);
                ShowViewportTypesResult("Transfer Viewport Types", report);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error transferring Viewport Types: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShowTransferResult(string title, TransferResult result)
        {
            string msg = $"{title}\n" +
                         $"Created: {result.Created}\n" +
                         $"Copied/Updated: {result.Updated}\n" +
                         $"Skipped: {result.Skipped}\n" +
                         $"Failed: {result.Failed}";
            
            if (result.Messages.Count > 0)
            {
                msg += "\n\nDetails:\n" + string.Join("\n", result.Messages.Take(10));
                if (result.Messages.Count > 10)
                {
                    msg += "\n...and more.";
                }
            }

            MessageBox.Show(msg, result.Success ? "Success" : "Completed with errors", 
                MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Adds a fixed note about the single Project Info element and lists up to 15 detail
        /// messages; the title and icon depend only on result.Success.
        /// </summary>
        private void ShowProjectInfoResult(string title, TransferResult result)
        {
            string msg = $"{title}\n" +
                         $"Updated: {result.Updated}\n" +
                         $"Skipped: {result.Skipped}\n" +
                         $"Failed: {result.Failed}";

            msg += "\n\nNote: Project Information is a single built-in Revit element, so no new Project Info element is created. It is normal for system or read-only parameters to be skipped.";
            
            if (result.Messages.Count > 0)
            {
                msg += "\n\nDetails:\n" + string.Join("\n", result.Messages.Take(15));
                if (result.Messages.Count > 15)
                {
                    msg += "\n...and more.";
                }
            }

            MessageBox.Show(msg, result.Success ? "Success" : "Completed with errors",
                MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// The first matching case sets the title. If nothing was created or updated but some were
        /// skipped, the whole message is replaced by a warning. Otherwise any failure gives
        /// "Completed with errors", and all-zero counts give "No changes". Example: Created 0,
        /// Updated 0, Skipped 3, Failed 2 matches the first case, so the Failed count does not
        /// appear in the text.
        /// </summary>
        private void ShowProjectParametersResult(string title, TransferResult result)
        {
            string msg = $"{title}\n" +
                         $"Created: {result.Created}\n" +
                         $"Copied/Updated: {result.Updated}\n" +
                         $"Skipped: {result.Skipped}\n" +
                         $"Failed: {result.Failed}";

            string completionTitle = "Success";
            MessageBoxImage icon = MessageBoxImage.Information;

            if (result.Created == 0 && result.Updated == 0 && result.Skipped > 0)
            {
                completionTitle = "Completed with warnings";
                icon = MessageBoxImage.Warning;
                msg = $"{title} completed with warnings.\n" +
                      "No project parameters were transferred because the source parameters are non-shared/internal and cannot be safely recreated by this custom API method.\n\n" +
                      $"Skipped: {result.Skipped}";
            }
            else if (result.Failed > 0)
            {
                completionTitle = "Completed with errors";
                icon = MessageBoxImage.Warning;
            }
            else if (result.Created == 0 && result.Updated == 0 && result.Skipped == 0)
            {
                completionTitle = "No changes";
            }

            // Details are added after any replacement, so the warning case still lists up to 15
            // messages, with a closing line when there are more.
            if (result.Messages.Count > 0)
            {
                msg += "\n\nDetails:\n" + string.Join("\n", result.Messages.Take(15));
                if (result.Messages.Count > 15)
                {
                    msg += "\n...and more.";
                }
            }

            MessageBox.Show(msg, completionTitle, MessageBoxButton.OK, icon);
        }

        /// <summary>
        /// Same order of cases with one more in front: a SourceCount of 0 gives "Warning" whatever
        /// the other counts are. Example: SourceCount 4 with every other count 0 reaches "No
        /// changes"; with Failed 1 it reads "Completed with errors".
        /// </summary>
        private void ShowViewportTypesResult(string title, TransferResult result)
        {
            // Updated is labelled Overwritten here, matching the wording of the viewport
            // confirmation prompt.
            string msg = $"{title}\n" +
                         $"Source Viewport Types Found: {result.SourceCount}\n" +
                         $"Destination Viewport Types Found: {result.DestinationCount}\n" +
                         $"Created: {result.Created}\n" +
                         $"Overwritten: {result.Updated}\n" +
                         $"Skipped: {result.Skipped}\n" +
                         $"Failed: {result.Failed}";

            string completionTitle = "Success";
            MessageBoxImage icon = MessageBoxImage.Information;

            if (result.SourceCount == 0)
            {
                completionTitle = "Warning";
                icon = MessageBoxImage.Warning;
            }
            else if (result.Created == 0 && result.Updated == 0 && result.Skipped > 0)
            {
                completionTitle = "Completed with warnings";
                icon = MessageBoxImage.Warning;
            }
            else if (result.Failed > 0)
            {
                completionTitle = "Completed with errors";
                icon = MessageBoxImage.Warning;
            }
            else if (result.Created == 0 && result.Updated == 0 && result.Skipped == 0)
            {
                completionTitle = "No changes";
            }

            if (result.Messages.Count > 0)
            {
                msg += "\n\nDetails:\n" + string.Join("\n", result.Messages.Take(15));
                if (result.Messages.Count > 15)
                {
                    msg += "\n...and more.";
                }
            }

            MessageBox.Show(msg, completionTitle, MessageBoxButton.OK, icon);
        }
    }
}
