/*
 * Counts the viewports, schedules and detail groups that were placed, gathers warning and error
 * messages, and carries any detail group placements that are still pending.
 */
using System.Collections.Generic;

namespace Talvinia.ProjectSetupTools.Models
{
    public class PlacementResult
    {
        public int ViewportsPlaced { get; set; } = 0;
        public int SchedulesPlaced { get; set; } = 0;
        public int DetailGroupsPlaced { get; set; } = 0;

        public List<string> Messages { get; set; } = new List<string>();
        public int Warnings { get; set; } = 0;
        public int Errors { get; set; } = 0;
        public List<PendingDetailGroupPlacement> PendingDetailGroups { get; set; }
            = new List<PendingDetailGroupPlacement>();

        /// <summary>
        /// Each call raises the matching counter by one and adds a prefixed message, so the
        /// counters always match the number of prefixed entries added.
        /// </summary>
        public void AddWarning(string msg)
        {
            Warnings++;
            Messages.Add("Warning: " + msg);
        }

        public void AddError(string msg)
        {
            Errors++;
            Messages.Add("Error: " + msg);
        }
    }
}
