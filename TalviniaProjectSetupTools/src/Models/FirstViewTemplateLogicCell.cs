/*
 * Holds one template choice for a view to be created, keyed by level, phase, discipline and view
 * kind. The chosen template is kept both as an object and as an id. The two setters update each
 * other so a combo box bound to either stays consistent, and SelectedTemplateName follows the
 * object. Once a positive id is held, the id can only move to another positive id; it is never
 * cleared back to zero.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Talvinia.ProjectSetupTools.Models
{
    public class FirstViewTemplateLogicCell : INotifyPropertyChanged
    {
        private long _selectedTemplateId;
        private ViewTemplateInfo _selectedTemplate;

        public string Key { get; set; } = "";
        public string LevelName { get; set; } = "";
        public string PhaseName { get; set; } = "";
        public long LevelId { get; set; }
        public long PhaseId { get; set; }
        public string DisciplineName { get; set; } = "";
        public string DisciplineCode { get; set; } = "";
        public string ViewKind { get; set; } = "";
        public bool IsDemoPhase { get; set; }

        public ObservableCollection<ViewTemplateInfo> AvailableTemplates { get; set; } = new ObservableCollection<ViewTemplateInfo>();

        public long SelectedTemplateId
        {
            get { return _selectedTemplateId; }
            set
            {
                // Prevent setting to 0 if we have a valid template
                if (value <= 0 && _selectedTemplateId > 0)
                    return;

                // For example, with id 12 held, a binding that pushes 0 is ignored and 12 stays.
                if (_selectedTemplateId != value)
                {
                    _selectedTemplateId = value;
                    OnPropertyChanged();

                    // Update SelectedTemplate to match
                    if (value > 0 && (SelectedTemplate == null || SelectedTemplate.Id != value))
                    {
                        // The id is looked up in AvailableTemplates. If it has no match, the id
                        // still changes but SelectedTemplate keeps its previous object, so the two
                        // can differ until the list holds that id.
                        var template = AvailableTemplates?.FirstOrDefault(t => t.Id == value);
                        if (template != null)
                        {
                            // Writes the field directly rather than through SelectedTemplate, so
                            // the object setter does not run again and re-raise the id event.
                            _selectedTemplate = template;
                            OnPropertyChanged(nameof(SelectedTemplate));
                            OnPropertyChanged(nameof(SelectedTemplateName));
                        }
                    }
                }
            }
        }

        public ViewTemplateInfo SelectedTemplate
        {
            get { return _selectedTemplate; }
            set
            {
                if (!Equals(_selectedTemplate, value))
                {
                    // Assigning null, or a template whose Id is 0, replaces the object but leaves
                    // the old id in place. SelectedTemplateName then becomes empty while
                    // SelectedTemplateId still reports the earlier template.
                    _selectedTemplate = value;
                    // Only update ID if we have a valid template
                    if (value != null && value.Id > 0)
                    {
                        _selectedTemplateId = value.Id;
                    }
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SelectedTemplateId));
                    OnPropertyChanged(nameof(SelectedTemplateName));
                }
            }
        }

        /// <summary>
        /// Reads from the object, not the id, so it is empty whenever SelectedTemplate is null,
        /// even if an id is held.
        /// </summary>
        public string SelectedTemplateName => SelectedTemplate?.Name ?? "";

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
