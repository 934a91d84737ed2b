/*
 * Extension helpers over Revit element ids and format options: they map ids to and from their long
 * value, with -1 for a null id, and return a format option's unit type id as its string.
 */
using Autodesk.Revit.DB;

namespace Talvinia.ProjectSetupTools.Utilities
{
    public static class Compatibility
    {
        public static long GetIdValue(this ElementId id)
        {
            if (id == null) return -1;
            return id.Value;
        }

        public static ElementId ToElementId(this long id)
        {
            return new ElementId(id);
        }

        /// <summary>
        /// A null id counts as invalid, the same as InvalidElementId.
        /// </summary>
        public static bool IsValidId(this ElementId id)
        {
            if (id == null) return false;
            return id != ElementId.InvalidElementId;
        }

        public static string GetUnitTypeIdString(this FormatOptions options)
        {
            ForgeTypeId forgeId = options.GetUnitTypeId();
            return forgeId.TypeId;
        }
    }
}
