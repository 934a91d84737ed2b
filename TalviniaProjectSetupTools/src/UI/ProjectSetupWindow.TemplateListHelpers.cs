/*
 * Keeps view template lists complete by inserting a given template at the front when it is
 * missing, and holds a fixed list of category names and a small name-and-code holder.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Talvinia.Client;
using Talvinia.Client.Models;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Category labels, kept in this order.
        /// </summary>
        private static readonly string[] DisciplineTreeCategories = new string[]
    {
        "Floor Plan",
        "Ceiling Plan",
        "Enlarged Plan",
        "Site Plan",
        "3D Views",
        "Sections",
        "Elevations",
        "Cover Sheet",
        "LEGENDS and General Notes",
        "Specifications",
        "Details",
        "Riser Diagrams"
    };

        private void EnsureViewTemplateInList(ViewTemplateInfo? template,
            IList<ViewTemplateInfo> list)
        {
            // An Id of zero or below counts as no template, and matching is by Id so a listed
            // template is never added twice; a missing one goes to index 0, ahead of the rest.
            if (template != null && template.Id > 0 && !list.Any(x => x.Id == template.Id))
                list.Insert(0, template);
        }

        private void EnsureViewTemplateInListById(long id,
            IList<ViewTemplateInfo> list)
        {
            // Non-positive ids and ids already listed return here without the lookup.
            if (id <= 0 || list.Any(x => x.Id == id))
                return;
            // An id absent from AvailableViewTemplates gives null, which the call below ignores.
            var t = AvailableViewTemplates.FirstOrDefault(x => x.Id == id);
            EnsureViewTemplateInList(t, list);
        }

        private static void EnsureViewTemplateInFiltered(ViewTemplateInfo? t,
            IList<ViewTemplateInfo> filtered)
        {
            // Same rule as EnsureViewTemplateInList, but static, so it reads no window state.
            if (t != null && t.Id > 0 && !filtered.Any(x => x.Id == t.Id))
                filtered.Insert(0, t);
        }

        private void OnScheduleGeneralSheetMultiplierApply()
        {
            ScheduleGeneralSheetMultiplierApply();
        }

        /// <summary>
        /// Name and Code default to empty strings rather than null.
        /// </summary>
        private class DisciplineInfoForTemplateLogic
        {
            public string Name { get; set; } = "";
            public string Code { get; set; } = "";
        }
    }
}
