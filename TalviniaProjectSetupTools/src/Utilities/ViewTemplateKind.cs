/*
 * Sorts a sheet rule or preview item into one of five view kinds and checks whether a view
 * template suits a kind. Resolve pulls the view family, type name, view group and plan view type
 * from the model. It runs substring tests in a fixed order where the first hit wins, and returns
 * "" when nothing fits. Matches accepts a template whose ViewType equals the kind or contains that
 * kind's tokens. IsPlanKind and IsThreeDKind test a resolved kind.
 */
using System;
using Talvinia.ProjectSetupTools.Models;

namespace Talvinia.ProjectSetupTools.Utilities;

/// <summary>Classifies Revit view templates and sheet-rule views for pairing.</summary>
public static class ViewTemplateKind
{
    /// <summary>
    /// These five strings are the only non-empty values Resolve returns, and Matches compares kinds
    /// against them.
    /// </summary>
    public const string FloorPlan = "FloorPlan";
    public const string CeilingPlan = "CeilingPlan";
    public const string ThreeD = "ThreeD";
    public const string Section = "Section";
    public const string Elevation = "Elevation";

    public static string Resolve(ViewSheetRule rule)
    {
        // A null rule gives "", the same as an unclassified view.
        if (rule == null) return "";
        return Resolve(
            rule.RevitViewType?.ViewFamily,
            rule.RevitViewType?.Name,
            rule.ViewGroup,
            rule.PlanViewType.ToString());
    }

    public static string Resolve(PreviewItem item)
    {
        // When there is no rule or the rule has no view group, the preview's ViewName is used
        // instead. The plan view type is null when Rule is null.
        if (item == null) return "";
        return Resolve(
            item.Rule?.RevitViewType?.ViewFamily,
            item.Rule?.RevitViewType?.Name,
            item.Rule?.ViewGroup ?? item.ViewName,
            item.Rule?.PlanViewType.ToString());
    }

    public static string Resolve(string? viewFamily, string? typeName, string? viewGroup, string? planViewType)
    {
        string family = viewFamily ?? "";
        string type = typeName ?? "";
        string group = viewGroup ?? "";

        // Order decides ties. Example: family "FloorPlan" with type "RCP" passes IsCeiling before
        // IsFloorLike and becomes CeilingPlan, and a group "3D Plan" becomes ThreeD.
        if (IsThreeD(family, type, group)) return ThreeD;
        if (IsCeiling(family, type, group)) return CeilingPlan;
        if (IsSection(family, type, group)) return Section;
        if (IsElevation(family, type, group)) return Elevation;
        if (IsFloorLike(family, type, group)) return FloorPlan;
        if (IsPlanFamily(family))
        {
            string pt = planViewType ?? "";
            if (Contains(pt, "ceiling")) return CeilingPlan;
            if (Contains(pt, "floor")) return FloorPlan;
        }

        return "";
    }

    public static bool Matches(ViewTemplateInfo? template, string kind)
    {
        if (template == null) return false;
        // A blank kind accepts any non-null template.
        if (string.IsNullOrWhiteSpace(kind)) return true;

        string vt = template.ViewType ?? "";
        if (vt.Equals(kind, StringComparison.OrdinalIgnoreCase)) return true;

        // FloorPlan also accepts the engineering, area and structural plan types, and any ViewType
        // containing "floor".
        if (kind.Equals(FloorPlan, StringComparison.OrdinalIgnoreCase))
            return EqualsAny(vt, "EngineeringPlan", "AreaPlan", "StructuralPlan")
                   || Contains(vt, "floor");
        if (kind.Equals(CeilingPlan, StringComparison.OrdinalIgnoreCase))
            return Contains(vt, "ceiling");
        // ThreeD also accepts any ViewType containing "three".
        if (kind.Equals(ThreeD, StringComparison.OrdinalIgnoreCase))
            return EqualsAny(vt, ThreeD) || Contains(vt, "three");
        if (kind.Equals(Section, StringComparison.OrdinalIgnoreCase))
            return Contains(vt, "section");
        if (kind.Equals(Elevation, StringComparison.OrdinalIgnoreCase))
            return Contains(vt, "elevation");

        // Any other kind falls back to a case-insensitive substring test on ViewType.
        return Contains(vt, kind);
    }

    /// <summary>
    /// Null-safe; the comparison ignores case.
    /// </summary>
    public static bool IsPlanKind(string kind) =>
        kind != null
        && (kind.Equals(FloorPlan, StringComparison.OrdinalIgnoreCase)
            || kind.Equals(CeilingPlan, StringComparison.OrdinalIgnoreCase));

    public static bool IsThreeDKind(string kind) =>
        kind != null && kind.Equals(ThreeD, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The family is tested for "three", but the type and group are tested for "3d".
    /// </summary>
    private static bool IsThreeD(string family, string type, string group) =>
        Contains(family, "three") || Contains(type, "3d") || Contains(group, "3d")
        || Contains(group, "three dimensional");

    /// <summary>
    /// "rcp" in the type or group counts as a ceiling plan.
    /// </summary>
    private static bool IsCeiling(string family, string type, string group) =>
        Contains(family, "ceiling") || Contains(type, "ceiling") || Contains(type, "rcp")
        || Contains(group, "ceiling") || Contains(group, "rcp");

    private static bool IsSection(string family, string type, string group) =>
        Contains(family, "section") || Contains(type, "section") || Contains(group, "section");

    private static bool IsElevation(string family, string type, string group) =>
        Contains(family, "elevation") || Contains(type, "elevation") || Contains(group, "elevation");

    private static bool IsPlanFamily(string family) =>
        Contains(family, "floor") || Contains(family, "ceiling") || Contains(family, "structural")
        || Contains(family, "engineering") || Contains(family, "area");

    /// <summary>Typical floor plan type (Architectural/Structural Plan Type, Site, Enlarged).</summary>
    private static bool IsFloorLike(string family, string type, string group)
    {
        if (Contains(family, "floor") || Contains(family, "structural") || Contains(family, "engineering")
            || Contains(family, "area"))
            return true;
        if (Contains(type, "floor") || Contains(type, "site") || Contains(type, "enlarged")
            || Contains(type, "structural"))
            return true;
        if (Contains(group, "floor") || Contains(group, "site") || Contains(group, "enlarged")
            || Contains(group, "level"))
            return true;
        // Any remaining group with "plan" counts as a floor plan unless it mentions "ceiling" or
        // looks 3D. Example: "Key Plan" gives FloorPlan.
        if (Contains(group, "plan") && !Contains(group, "ceiling") && !IsThreeD(family, type, group))
            return true;
        return false;
    }

    /// <summary>
    /// Empty text never matches; the search ignores case.
    /// </summary>
    private static bool Contains(string text, string token) =>
        !string.IsNullOrEmpty(text) && text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;

    private static bool EqualsAny(string text, params string[] values)
    {
        foreach (string v in values)
        {
            if (text.Equals(v, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }
}
