/*
 * Tallies the counts from one view and sheet creation run. Success is derived solely from Errors
 * being zero, whatever Warnings holds.
 */
using System.Collections.Generic;

namespace Talvinia.ProjectSetupTools.Models
{
    public class CreationResult
    {
        public int ViewsCreated { get; set; }
        public int IndependentViewsCreated { get; set; }
        public int DependentViewsCreated { get; set; }
        public int ParentViewsCreated { get; set; }
        public int SheetsCreated { get; set; }
        public int ViewsPlaced { get; set; }
        public int SchedulesPlaced { get; set; }
        public int Errors { get; set; }
        public int Warnings { get; set; }

        public bool Success => Errors == 0;
        /// <summary>
        /// Starts as an empty list, so callers can add messages without a null check.
        /// </summary>
        public List<string> ErrorMessages { get; set; } = new List<string>();
    }
}
