/*
 * Builds a plain-text summary of a CreationResult, listing counts and up to sixteen detail
 * messages. It shows the summary in an error dialog if there are any errors, otherwise in an info
 * dialog titled for warnings or for success.
 */
using System.Text;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Utilities;

namespace Talvinia.ProjectSetupTools.Services
{
    public class ReportService
    {
        /// <summary>
        /// The lines for placed schedules and for warnings appear only when their counts are above
        /// zero. The line for errors is always shown, even at zero.
        /// </summary>
        public void ShowReport(CreationResult result)
        {
            StringBuilder report = new StringBuilder();
            
            report.AppendLine("Talvinia Tools Project Setup - Process Summary:");
            report.AppendLine("---------------------------------------");
            report.AppendLine($"• Sheets Created: {result.SheetsCreated}");
            report.AppendLine($"• Views Created: {result.ViewsCreated} (Ind: {result.IndependentViewsCreated}, Dep: {result.DependentViewsCreated}, Parent: {result.ParentViewsCreated})");
            report.AppendLine($"• Views Placed: {result.ViewsPlaced}");
            if (result.SchedulesPlaced > 0)
            {
                report.AppendLine($"• Schedules / Legends / Drafting / Detail Groups Placed: {result.SchedulesPlaced}");
            }
            report.AppendLine("---------------------------------------");
            report.AppendLine($"• Errors Encountered: {result.Errors}");
            if (result.Warnings > 0)
            {
                report.AppendLine($"• Warnings: {result.Warnings}");
            }
            
            if (result.ErrorMessages != null && result.ErrorMessages.Count > 0)
            {
                report.AppendLine();
                // The heading depends on the Errors count, not on what the messages say. With one
                // error, every message, warnings included, is listed under the critical heading.
                if (result.Errors > 0)
                {
                    report.AppendLine("Critical Error Details:");
                }
                else
                {
                    report.AppendLine("Warning Details:");
                }
                int count = 0;
                foreach (var err in result.ErrorMessages)
                {
                    report.AppendLine($"- {err}");
                    count++;
                    // The check comes after the append, so up to 16 messages are listed before
                    // "... and more." when more remain. For example, with 20 messages, 16 are shown.
                    if (count > 15 && count < result.ErrorMessages.Count)
                    {
                        report.AppendLine("... and more.");
                        break;
                    }
                }
            }
            
            // Errors take precedence: a result with both errors and warnings gets the error
            // dialog.
            if (result.Errors > 0)
            {
                WpfDialogUtils.ShowError(report.ToString(), "Creation Report (with Errors)");
            }
            else if (result.Warnings > 0)
            {
                WpfDialogUtils.ShowInfo(report.ToString(), "Creation Report (with Warnings)");
            }
            else
            {
                WpfDialogUtils.ShowInfo(report.ToString(), "Creation Report - Success");
            }
        }
    }
}
