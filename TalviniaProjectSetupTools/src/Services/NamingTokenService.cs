/*
 * Expands placeholder tokens such as {D}, {LEVELCODE} or {SCOPEBOX} in a naming pattern into
 * values taken from a view/sheet rule, a level, a phase, a scope box and the global numbering
 * rules. Discipline codes come first from an optional case-insensitive map set by SetTreeDValues,
 * then from the global rules, then from a fixed list. That map is kept on the instance and affects
 * every later ResolveTokens call until it is replaced. Replacement is plain substring replacement
 * in two passes, and unlisted tokens stay in the text.
 */
using System;
using System.Collections.Generic;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Utilities;

namespace Talvinia.ProjectSetupTools.Services
{
    public class NamingTokenService
    {
        /// <summary>
        /// Null means no map; otherwise keys are compared ignoring case, so "electrical" and
        /// "Electrical" hit the same entry.
        /// </summary>
        private Dictionary<string, string> _treeDValues;

        /// <summary>
        /// Replaces the whole map: null or empty input clears it, and entries with a blank key or
        /// value are dropped. Keys and values are trimmed, so keys that are equal after trimming
        /// and ignoring case keep the last value seen.
        /// </summary>
        public void SetTreeDValues(IDictionary<string, string> values)
        {
            if (values == null || values.Count == 0)
            {
                _treeDValues = null;
                return;
            }

            _treeDValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in values)
            {
                if (string.IsNullOrWhiteSpace(kvp.Key) || string.IsNullOrWhiteSpace(kvp.Value))
                    continue;
                _treeDValues[kvp.Key.Trim()] = kvp.Value.Trim();
            }
        }

        /// <summary>
        /// Convenience form that takes the phase and scope box from the rule itself.
        /// </summary>
        public string ResolveTokens(string pattern, ViewSheetRule rule, LevelInfo level, NumberingRule globalRules, int sequence)
        {
            return ResolveTokens(pattern, rule, level, rule?.Phase, rule?.ScopeBox, globalRules, sequence);
        }

        public string ResolveTokens(string pattern, ViewSheetRule rule, LevelInfo level, PhaseInfo phase, ScopeBoxInfo scopeBox, NumberingRule globalRules, int sequence)
        {
            if (string.IsNullOrEmpty(pattern))
                return string.Empty;

            string result = pattern;

            // --- Null-safe values for all tokens ---
            // {D} — Discipline Code
            string disciplineCode = GetDisciplineCode(rule, globalRules);

            // {TYPE} — SubDiscipline
            string subDiscipline = rule?.SubDiscipline ?? "";

            // {#} — Sequence / RuleNumber
            string sequenceNum = rule?.RuleNumber ?? sequence.ToString();

            // {NAME} — ViewGroup without redundant Discipline prefix
            IEnumerable<string> knownDisciplines = null;
            // Reading the global discipline keys is guarded, and any failure simply passes no
            // known prefixes to StripRedundantDisciplinePrefix.
            try { knownDisciplines = globalRules?.DisciplineCodes?.Keys; } catch { knownDisciplines = null; }
            string viewGroupClean = ViewGroupNaming.StripRedundantDisciplinePrefix(
                rule?.ViewGroup,
                rule?.Discipline,
                knownDisciplines);

            // {LEVELCODE}, {LEVELNAME}
            string levelCode = level?.LevelCode ?? "";
            // A blank custom level name falls back to the level's Name, then to an empty string.
            string levelName = string.IsNullOrWhiteSpace(level?.CustomName) ? (level?.Name ?? "") : level.CustomName;

            // {PHASECODE}, {PHASENAME}
            var phaseInfo = phase ?? rule?.Phase;
            // An explicit phase argument takes precedence over the rule's phase.
            string phaseCode = phaseInfo?.PhaseCode ?? "";
            // Only null falls through here, so an empty but non-null CustomName gives an empty
            // {PHASENAME}. Level and scope box names, by contrast, skip blank custom names.
            string phaseName = phaseInfo?.CustomName ?? phaseInfo?.Name ?? phaseInfo?.OriginalName ?? "";

            // {SCOPEBOXCODE}, {SCOPEBOXNAME} and {SCOPEBOX}
            string scopeBoxCode = "IND";
            string scopeBoxName = "Independent View";
            // Defaults are code "IND" and name "Independent View", and {SCOPEBOX} takes the rule's
            // ScopeBoxMode text. A scope box whose Id is 0, or a negative value other than -100
            // and -101, keeps these defaults.
            string scopeBoxToken = rule?.ScopeBoxMode ?? "";

            if (scopeBox != null)
            {
                // Ids -101 and -100 both mark an independent view and force all three values to
                // the independent text.
                if (scopeBox.Id == -101 || scopeBox.Id == -100)
                {
                    scopeBoxCode = "IND";
                    scopeBoxName = "Independent View";
                    scopeBoxToken = "Independent View";
                }
                else if (scopeBox.Id > 0)
                {
                    // A scope box with a positive Id supplies its own code, plus its custom name
                    // or its Name when the custom name is blank; {SCOPEBOX} then equals that name.
                    scopeBoxCode = scopeBox.ScopeBoxCode ?? "";
                    scopeBoxName = string.IsNullOrWhiteSpace(scopeBox.CustomName) ? (scopeBox.Name ?? "") : scopeBox.CustomName;
                    scopeBoxToken = scopeBoxName;
                }
            }
            else if (!string.IsNullOrWhiteSpace(rule?.ScopeBoxMode))
            {
                // If ScopeBox is missing, infer from mode
                if (rule.ScopeBoxMode.Equals("Dependent View", StringComparison.OrdinalIgnoreCase) ||
                    rule.ScopeBoxMode.Equals("Independent View", StringComparison.OrdinalIgnoreCase))
                {
                    // With no scope box, a mode of "Dependent View" or "Independent View" (in any
                    // case) forces {SCOPEBOX} to "Independent View"; any other mode keeps its own
                    // text.
                    scopeBoxCode = "IND";
                    scopeBoxName = "Independent View";
                    scopeBoxToken = "Independent View";
                }
            }

            // Token replacements
            result = result.Replace("{D}", disciplineCode);
            // Replace here is ordinal and case-sensitive, so tokens written as "{d}" or
            // "{LevelCode}" stay as written.
            result = result.Replace("{TYPE}", subDiscipline);
            result = result.Replace("{#}", sequenceNum);
            result = result.Replace("{NAME}", viewGroupClean);
            result = result.Replace("{LEVELCODE}", levelCode);
            result = result.Replace("{LEVELNAME}", levelName);
            result = result.Replace("{PHASECODE}", phaseCode);
            result = result.Replace("{PHASENAME}", phaseName);
            result = result.Replace("{SCOPEBOXCODE}", scopeBoxCode);
            result = result.Replace("{SCOPEBOXNAME}", scopeBoxName);
            result = result.Replace("{SCOPEBOX}", scopeBoxToken);
            result = result.Replace("{CUSTOM1}", globalRules?.Custom1 ?? "");
            result = result.Replace("{CUSTOM2}", globalRules?.Custom2 ?? "");
            // {PLAN} and {FLOOR} become the same words without braces; for example, "{D}-{PLAN}"
            // gives "A-PLAN".
            result = result.Replace("{PLAN}", "PLAN");
            result = result.Replace("{FLOOR}", "FLOOR");

            // Second pass
            result = result.Replace("{D}", disciplineCode);
            // This second pass expands tokens that arrived inside substituted values. For example,
            // with Custom1 = "{LEVELCODE}-X", the first pass inserts that text after {LEVELCODE}
            // was already handled, and this pass turns it into "L01-X". {CUSTOM1}, {CUSTOM2},
            // {PLAN} and {FLOOR} are not repeated, and tokens inside second-pass values are not
            // expanded again.
            result = result.Replace("{TYPE}", subDiscipline);
            result = result.Replace("{#}", sequenceNum);
            result = result.Replace("{NAME}", viewGroupClean);
            result = result.Replace("{LEVELCODE}", levelCode);
            result = result.Replace("{LEVELNAME}", levelName);
            result = result.Replace("{PHASECODE}", phaseCode);
            result = result.Replace("{PHASENAME}", phaseName);
            result = result.Replace("{SCOPEBOXCODE}", scopeBoxCode);
            result = result.Replace("{SCOPEBOXNAME}", scopeBoxName);
            result = result.Replace("{SCOPEBOX}", scopeBoxToken);

            return result;
        }

        /// <summary>
        /// Looks up the code in order: the tree map, the global DisciplineCodes, a fixed list of
        /// names, and finally the trimmed discipline text itself; a null rule gives an empty
        /// string.
        /// </summary>
        private string GetDisciplineCode(ViewSheetRule rule, NumberingRule globalRules)
        {
            if (rule == null) return "";
            
            string fullDiscipline = (rule.Discipline ?? "").Trim();

            // Preferred: tree-provided D mapping when available (no truncation).
            string d;
            // The tree map lookup ignores case, and a blank mapped value falls through to the next
            // source.
            if (_treeDValues != null && !string.IsNullOrWhiteSpace(fullDiscipline) && _treeDValues.TryGetValue(fullDiscipline, out d) && !string.IsNullOrWhiteSpace(d))
                return d.Trim();

            // Check global rules for explicit mapping
            try
            {
                // Any error from the global map is swallowed, and the lookup moves on to the fixed
                // list.
                if (globalRules != null &&
                    globalRules.DisciplineCodes != null &&
                    !string.IsNullOrWhiteSpace(fullDiscipline) &&
                    globalRules.DisciplineCodes.TryGetValue(fullDiscipline, out d) &&
                    !string.IsNullOrWhiteSpace(d))
                {
                    return d.Trim();
                }
            }
            catch { }

            // Fallback hardcoded codes
            if (fullDiscipline.Equals("Architectural", StringComparison.OrdinalIgnoreCase)) return "A";
            // For example, "electrical" with no map entry gives "E", while "Landscape" matches
            // nothing here and is returned whole.
            if (fullDiscipline.Equals("Structural", StringComparison.OrdinalIgnoreCase)) return "S";
            if (fullDiscipline.Equals("Mechanical", StringComparison.OrdinalIgnoreCase)) return "M";
            if (fullDiscipline.Equals("Electrical", StringComparison.OrdinalIgnoreCase)) return "E";
            if (fullDiscipline.Equals("Plumbing", StringComparison.OrdinalIgnoreCase)) return "P";
            // Both "Fire Fighting" and "Fire Protection" map to the same code, "F".
            if (fullDiscipline.Equals("Fire Fighting", StringComparison.OrdinalIgnoreCase) || fullDiscipline.Equals("Fire Protection", StringComparison.OrdinalIgnoreCase)) return "F";

            // Final fallback: return the full (trimmed) Discipline if it can't be mapped.
            return fullDiscipline.Trim();
        }
    }
}
