/*
 * Lists the placeholder strings that naming rules may contain, and pairs a token with a
 * description for display.
 */
namespace Talvinia.ProjectSetupTools.Models
{
    public class NamingToken
    {
        public string Token { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Each constant is the literal braced text that appears in a rule. For example, "{D}-{#}"
        /// combines D and Number.
        /// </summary>
        public const string D = "{D}";
        public const string Type = "{TYPE}";
        public const string Number = "{#}";
        public const string Name = "{NAME}";

        public const string ScopeBox = "{SCOPEBOX}";
        public const string LevelCode = "{LEVELCODE}";
        public const string PhaseCode = "{PHASECODE}";
        public const string ScopeBoxCode = "{SCOPEBOXCODE}";
        public const string LevelName = "{LEVELNAME}";
        public const string PhaseName = "{PHASENAME}";
        public const string ScopeBoxName = "{SCOPEBOXNAME}";

        public const string Custom1 = "{CUSTOM1}";
        public const string Custom2 = "{CUSTOM2}";
        public const string Plan = "{PLAN}";
        public const string Floor = "{FLOOR}";
    }
}
