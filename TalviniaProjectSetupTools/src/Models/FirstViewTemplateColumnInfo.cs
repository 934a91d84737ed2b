/*
 * Describes one column of a first-view template grid: the phase it belongs to, its header text,
 * its lookup key, and its discipline details.
 */
namespace Talvinia.ProjectSetupTools.Models
{
    public class FirstViewTemplateColumnInfo
    {
        public long PhaseId { get; set; }

        public string Header { get; set; } = "";
        public string Key { get; set; } = "";

        public string PhaseName { get; set; } = "";
        public string DisciplineName { get; set; } = "";
        public string DisciplineCode { get; set; } = "";

        public bool IsDemoPhase { get; set; }
    }
}
