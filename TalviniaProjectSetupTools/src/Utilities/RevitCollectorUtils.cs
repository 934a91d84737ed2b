/*
 * Thin wrappers around FilteredElementCollector, each returning a new list: elements of a class,
 * instances or types of a built-in category, and all view family types.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Talvinia.ProjectSetupTools.Utilities
{
    public static class RevitCollectorUtils
    {
        /// <summary>
        /// Revit's OfClass filter rejects some Element subclasses, so not every T is accepted here.
        /// </summary>
        public static List<T> GetElementsOfType<T>(Document doc) where T : Element
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(T))
                .Cast<T>()
                .ToList();
        }

        /// <summary>
        /// Only instances are kept and types in the category are excluded;
        /// GetElementTypesOfCategory keeps the opposite set.
        /// </summary>
        public static List<Element> GetElementsOfCategory(Document doc, BuiltInCategory category)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(category)
                .WhereElementIsNotElementType()
                .ToList();
        }

        public static List<ElementType> GetElementTypesOfCategory(Document doc, BuiltInCategory category)
        {
            // The Cast relies on WhereElementIsElementType, which yields only elements deriving
            // from ElementType.
            return new FilteredElementCollector(doc)
                .OfCategory(category)
                .WhereElementIsElementType()
                .Cast<ElementType>()
                .ToList();
        }

        public static List<ViewFamilyType> GetViewFamilyTypes(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .ToList();
        }
    }
}
