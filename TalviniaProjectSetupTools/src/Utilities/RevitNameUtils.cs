/*
 * Name helpers: one swaps a fixed set of characters for hyphens, and the other checks whether any
 * view already uses a name.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace Talvinia.ProjectSetupTools.Utilities
{
    public static class RevitNameUtils
    {
        /// <summary>
        /// For example, "L1: {Plan}" becomes "L1- -Plan-".
        /// </summary>
        private static readonly Regex InvalidCharsRegex = new Regex(@"[\\:\{\}\[\]\|;<>?`~]");

        public static string SanitizeName(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            return InvalidCharsRegex.Replace(input, "-").Trim();
        }

        public static bool ViewNameExists(Document doc, string name)
        {
            // Case is ignored, so "Level 1" matches "LEVEL 1", and view templates count because
            // they are View elements too.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Any(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
