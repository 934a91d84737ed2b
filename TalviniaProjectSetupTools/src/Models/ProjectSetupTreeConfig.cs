using System.Collections.ObjectModel;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// The Project Setup tree: one rule per discipline and category, saved as JSON. The window
    /// builds its discipline and category nodes from Rules in list order.
    /// </summary>
    public class ProjectSetupTreeConfig
    {
        public ObservableCollection<TreeConfigRule> Rules { get; set; } = new ObservableCollection<TreeConfigRule>();

        /// <summary>
        /// Every discipline with a sheet series gets the window's twelve categories: plans per
        /// level, site plan and 3D per project, the rest as general sheets. TypeValue is the
        /// category's place in the list, so sheet numbers of one discipline stay apart.
        /// </summary>
        public static ProjectSetupTreeConfig CreateDefault()
        {
            var disciplines = new[]
            {
                ("Architectural", "A"), ("Structural", "S"), ("Mechanical", "M"), ("Electrical", "E"), ("Plumbing", "P")
            };
            var categories = new[]
            {
                ("Floor Plan", "Per Level", "NA"), ("Ceiling Plan", "Per Level", "NA"), ("Enlarged Plan", "Per Level", "NA"),
                ("Site Plan", "Per Project", "NA"), ("3D Views", "Per Project", "NA"),
                ("Sections", "General Sheet", "Building Section"), ("Elevations", "General Sheet", "Building Elevation"),
                ("Cover Sheet", "General Sheet", "NA"), ("LEGENDS and General Notes", "General Sheet", "NA"),
                ("Specifications", "General Sheet", "NA"), ("Details", "General Sheet", "NA"), ("Riser Diagrams", "General Sheet", "NA")
            };

            var config = new ProjectSetupTreeConfig();
            foreach (var (discipline, code) in disciplines)
            {
                for (int i = 0; i < categories.Length; i++)
                {
                    var (name, ruleType, viewType) = categories[i];
                    config.Rules.Add(new TreeConfigRule
                    {
                        Discipline = discipline,
                        Name = name,
                        RuleType = ruleType,
                        DValue = code,
                        TypeValue = (i + 1).ToString(),
                        HashValue = "1",
                        ViewType = viewType
                    });
                }
            }

            return config;
        }
    }
}
