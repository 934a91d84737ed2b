/*
 * Returns the document's link instances that have a link document, leaving out unloaded links so
 * callers can read each link's document.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Talvinia.ProjectSetupTools.Services
{
    public class RevitLinkService
    {
        public static List<RevitLinkInstance> GetLoadedLinks(Document doc)
        {
            return (from RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance))
                    where link.GetLinkDocument() != null
                    select link).ToList();
        }
    }
}
