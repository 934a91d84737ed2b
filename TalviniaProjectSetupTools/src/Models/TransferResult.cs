using System.Collections.Generic;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// Counts and messages of one transfer from a linked model.
    /// </summary>
    public class TransferResult
    {
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public int SourceCount { get; set; }
        public int DestinationCount { get; set; }
        public List<string> Messages { get; } = new List<string>();

        /// <summary>
        /// True when nothing failed.
        /// </summary>
        public bool Success => Failed == 0;
    }
}
