/*
 * Saves one tree configuration rule using strings only: discipline, name, a rule type defaulting
 * to "Per Level", several value fields, and the view type, templates, drafting view, schedule and
 * legend chosen for it. Unset choices default to the literal "NA", and HashValue defaults to "1".
 */
namespace Talvinia.ProjectSetupTools.Models
{
    public class TreeConfigRuleProfile
    {
        public string Discipline { get; set; } = "";
        public string Name { get; set; } = "";
        public string RuleType { get; set; } = "Per Level";
        public string DValue { get; set; } = "";
        public string TypeValue { get; set; } = "";
        public string HashValue { get; set; } = "1";
        public string ViewType { get; set; } = "NA";
        public string Template2 { get; set; } = "NA";
        public string Template3 { get; set; } = "NA";
        public string FinalTemplate { get; set; } = "NA";
        public string DraftingView { get; set; } = "NA";
        public string Schedule { get; set; } = "NA";
        public string Legend { get; set; } = "NA";
    }
}
