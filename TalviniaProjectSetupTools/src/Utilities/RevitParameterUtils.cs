/*
 * Reads and writes element parameters as strings, treating a null element or a missing parameter
 * as a quiet no-op on both paths, and a read-only parameter as one on writes.
 */
using Autodesk.Revit.DB;

namespace Talvinia.ProjectSetupTools.Utilities
{
    public static class RevitParameterUtils
    {
        public static string GetStringValue(Element element, BuiltInParameter bip)
        {
            if (element == null) return string.Empty;

            Parameter param = element.get_Parameter(bip);
            // AsString only yields text for string parameters; for other storage types the
            // formatted display value is used instead.
            if (param != null && param.HasValue)
                return param.AsString() ?? param.AsValueString() ?? string.Empty;

            return string.Empty;
        }

        public static void SetParameterValue(Element element, BuiltInParameter bip, string value)
        {
            if (element == null) return;

            Parameter param = element.get_Parameter(bip);
            if (param != null && !param.IsReadOnly)
            {
                // Null is written as an empty string, and any exception from Set is swallowed, so
                // the caller gets no sign of whether the write took effect.
                try { param.Set(value ?? string.Empty); } catch { }
            }
        }

        public static void SetParameterValue(Element element, string paramName, string value)
        {
            if (element == null || string.IsNullOrEmpty(paramName)) return;

            // LookupParameter returns the first parameter with this name, so when names are
            // duplicated only that one is written.
            Parameter param = element.LookupParameter(paramName);
            if (param != null && !param.IsReadOnly)
            {
                try { param.Set(value ?? string.Empty); } catch { }
            }
        }
    }
}
