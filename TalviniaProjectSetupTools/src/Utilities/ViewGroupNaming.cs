/*
 * Matches the view-group text on sheet rules against tree category rules and removes discipline
 * words from the front of view-group names. CategoryName and LegacyPrefixed build two spellings of
 * a category: the bare uppercase name and the discipline-plus-category form. MatchesTreeCategory
 * accepts either spelling or the raw category, then checks the discipline, and FindRuleConfig
 * returns the first rule that passes. StripRedundantDisciplinePrefix removes leading discipline
 * words one pass at a time, using the fixed discipline and category lists at the end of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talvinia.ProjectSetupTools.Models;

namespace Talvinia.ProjectSetupTools.Utilities;

/// <summary>Client Content Tree / Types Order: category only (e.g. Floor Plan), not discipline-prefixed.</summary>
public static class ViewGroupNaming
{
    /// <summary>
    /// Trims and uppercases the category, so null gives an empty string and " floor plan " gives
    /// "FLOOR PLAN".
    /// </summary>
    public static string CategoryName(string? category) =>
        (category ?? "").Trim().ToUpperInvariant();

    /// <summary>Legacy UPPERCASE "Discipline Category" strings.</summary>
    public static string LegacyPrefixed(string? discipline, string? category) =>
        ((discipline ?? "").Trim() + " " + (category ?? "").Trim()).ToUpperInvariant();

    public static bool IsLegacyPrefixed(string? viewGroup, string? discipline, string? category)
    {
        if (string.IsNullOrWhiteSpace(viewGroup)) return false;
        // Example: view group "structural floor plan" with discipline "Structural" and category
        // "Floor Plan" matches "STRUCTURAL FLOOR PLAN". With an empty discipline the built string
        // keeps a leading space, so a trimmed view group never equals it.
        return viewGroup.Trim().Equals(LegacyPrefixed(discipline, category), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Discipline match without segment prefix. After legacy view-name strip, preview uses display label
    /// (e.g. TECHNOLOGY) while the type rule uses slug (technology).
    /// </summary>
    public static bool DisciplineEquals(string? ruleDiscipline, string? treeDiscipline, string? dValue)
    {
        // A blank rule discipline is a wildcard: any tree discipline passes.
        if (string.IsNullOrWhiteSpace(ruleDiscipline)) return true;
        if (!string.IsNullOrWhiteSpace(treeDiscipline)
            && ruleDiscipline.Equals(treeDiscipline, StringComparison.OrdinalIgnoreCase))
            return true;
        // The DValue is a second accepted spelling, so the rule may name the discipline either
        // way.
        if (!string.IsNullOrWhiteSpace(dValue)
            && ruleDiscipline.Equals(dValue, StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    public static bool MatchesTreeCategory(
        string? viewGroup,
        string? ruleDiscipline,
        string? discipline,
        string? category,
        string? dValue)
    {
        // A rule with no category name never matches, whatever its discipline.
        if (string.IsNullOrWhiteSpace(viewGroup) || string.IsNullOrWhiteSpace(category)) return false;

        string vg = viewGroup.Trim();
        string cat = category.Trim();
        // Three spellings are accepted, all ignoring case. Example: category "Floor Plan" with
        // discipline "Electrical" matches "Floor Plan", "FLOOR PLAN" or "ELECTRICAL FLOOR PLAN".
        bool catMatch =
            vg.Equals(cat, StringComparison.OrdinalIgnoreCase)
            || vg.Equals(CategoryName(cat), StringComparison.OrdinalIgnoreCase)
            || vg.Equals(LegacyPrefixed(discipline, cat), StringComparison.OrdinalIgnoreCase);
        if (!catMatch) return false;

        // The discipline is checked only after the category matches.
        return DisciplineEquals(ruleDiscipline, discipline, dValue);
    }

    /// <summary>
    /// Type Name on a sheet does not repeat discipline (e.g. "Structural Plan Type" → "Plan Type").
    /// Category-only matching handles "Plan Type" → Floor Plan / Ceiling Plan.
    /// </summary>
    public static string StripRedundantDisciplinePrefix(string? viewGroup, string? discipline, IEnumerable<string?>? extraDisciplineNames = null)
    {
        // Null returns "", and whitespace-only input is returned unchanged rather than trimmed.
        if (string.IsNullOrWhiteSpace(viewGroup)) return viewGroup ?? "";

        // The case-insensitive set drops duplicates. Caller-supplied names of one or two
        // characters after trimming are never added as prefixes.
        var prefixes = new HashSet<string>(DefaultDisciplines, StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(discipline) && discipline.Trim().Length > 2)
            prefixes.Add(discipline.Trim());
        if (extraDisciplineNames != null)
        {
            foreach (string? p in extraDisciplineNames)
            {
                if (!string.IsNullOrWhiteSpace(p) && p.Trim().Length > 2)
                    prefixes.Add(p.Trim());
            }
        }

        string result = viewGroup.Trim();
        bool stripped;
        // Repeats until a pass removes nothing. Example: "Architectural Structural Floor Plan"
        // loses "Architectural" (the rest starts with "Structural "), then "Structural" (the rest,
        // "Floor Plan", is a known category), and returns "Floor Plan".
        do
        {
            stripped = false;
            // Tries the longest prefixes first, so a longer discipline name wins over a shorter
            // one with the same start.
            foreach (string prefix in prefixes.OrderByDescending(p => p.Length))
            {
                if (!result.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase))
                    continue;
                string remainder = result[prefix.Length..].TrimStart();
                if (string.IsNullOrEmpty(remainder)) continue;
                // A prefix is removed only when the rest is a known category or begins with
                // another prefix. Otherwise, as with "Structural Plan Type", the text is kept.
                if (!IsKnownCategory(remainder) && !StartsWithAnyPrefix(remainder, prefixes))
                    continue;
                result = remainder;
                stripped = true;
                // After a strip, the ordered scan starts again on the shorter string.
                break;
            }
        } while (stripped);

        return result;
    }

    /// <summary>
    /// Returns null when rules is null or nothing matches. Null entries are skipped, and each
    /// rule's Name serves as its category.
    /// </summary>
    public static TreeConfigRule? FindRuleConfig(IEnumerable<TreeConfigRule>? rules, string? viewGroup, string? ruleDiscipline) =>
        rules?.FirstOrDefault(r => r != null && MatchesTreeCategory(viewGroup, ruleDiscipline, r.Discipline, r.Name, r.DValue));

    /// <summary>
    /// Needs a whole-string, case-insensitive match, so "Floor Plans" is not a known category.
    /// </summary>
    private static bool IsKnownCategory(string text)
    {
        foreach (string category in DefaultCategories)
        {
            if (text.Equals(category, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Requires a space after the prefix, so "Generalized" does not count as starting with
    /// "General".
    /// </summary>
    private static bool StartsWithAnyPrefix(string text, HashSet<string> prefixes)
    {
        foreach (string prefix in prefixes)
        {
            if (text.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static readonly string[] DefaultCategories =
    [
        "Floor Plan", "Ceiling Plan", "Enlarged Plan", "Site Plan", "3D Views", "3D View",
        "Sections", "Elevations", "Cover Sheet", "LEGENDS and General Notes", "Specifications",
        "Details", "Riser Diagrams"
    ];

    private static readonly string[] DefaultDisciplines =
    [
        "Architectural", "Structural", "Mechanical", "Electrical", "Plumbing", "Fire Fighting", "Fire Protection",
        "Fire Alarm", "ELV", "BMS", "Coordination", "General", "Technology", "Audiovisual", "Security"
    ];
}
