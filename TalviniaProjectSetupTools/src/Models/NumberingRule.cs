/*
 * Gathers the numbering setup: three NamingSettings presets for level, project and general sheets,
 * a flag to turn each preset on, two free-text custom values, and two tables keyed by discipline
 * name. Property initializers create the presets and the empty dictionaries before the constructor
 * body runs, and the constructor then fills the dictionaries. The flags and custom values raise
 * change notifications for binding.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    public class NumberingRule : INotifyPropertyChanged
    {
        /// <summary>
        /// The level preset adds {LEVELCODE} to the sheet number and {LEVELNAME} to the sheet name.
        /// The project and general presets share the same default patterns.
        /// </summary>
        public NamingSettings LevelNaming { get; set; } = new NamingSettings
        {
            ViewNameRule = "",
            SheetNumberRule = "{D}-{#}{TYPE}{LEVELCODE}",
            SheetNameRule = "{NAME} {LEVELNAME}"
        };

        public NamingSettings ProjectNaming { get; set; } = new NamingSettings
        {
            ViewNameRule = "",
            SheetNumberRule = "{D}-{TYPE}{#}",
            SheetNameRule = "{NAME}"
        };

        public NamingSettings GeneralNaming { get; set; } = new NamingSettings
        {
            ViewNameRule = "",
            SheetNumberRule = "{D}-{TYPE}{#}",
            SheetNameRule = "{NAME}"
        };

        /// <summary>
        /// All three flags start false, and nothing here makes them exclusive, so any combination
        /// can be on at once.
        /// </summary>
        private bool _useLevelRules;
        private bool _useProjectRules;
        private bool _useGeneralRules;

        public bool UseLevelRules
        {
            get => _useLevelRules;
            set { _useLevelRules = value; OnPropertyChanged("UseLevelRules"); }
        }

        public bool UseProjectRules
        {
            get => _useProjectRules;
            set { _useProjectRules = value; OnPropertyChanged("UseProjectRules"); }
        }

        public bool UseGeneralRules
        {
            get => _useGeneralRules;
            set { _useGeneralRules = value; OnPropertyChanged("UseGeneralRules"); }
        }

        // Custom
        private string _custom1 = string.Empty;
        private string _custom2 = string.Empty;

        public string Custom1
        {
            get => _custom1;
            set
            {
                // Custom1 and Custom2 notify only when the value really changes, unlike the flag
                // setters, which notify on every assignment.
                if (_custom1 != value)
                {
                    _custom1 = value;
                    OnPropertyChanged("Custom1");
                }
            }
        }

        public string Custom2
        {
            get => _custom2;
            set
            {
                if (_custom2 != value)
                {
                    _custom2 = value;
                    OnPropertyChanged("Custom2");
                }
            }
        }

        // Discipline Codes
        public Dictionary<string, string> DisciplineCodes { get; set; }
            = new Dictionary<string, string>();

        /// <summary>
        /// SheetSeries has entries for only six of the fifteen disciplines in DisciplineCodes. Its
        /// keys use the same exact, case-sensitive discipline names.
        /// </summary>
        public Dictionary<string, string> SheetSeries { get; set; }
            = new Dictionary<string, string>();

        public NumberingRule()
        {
            // The indexer assignments add or overwrite entries, so repeating a key would keep only
            // the last value.
            DisciplineCodes["Architectural"] = "A";
            DisciplineCodes["Structural"] = "S";
            DisciplineCodes["Mechanical"] = "M";
            DisciplineCodes["Plumbing"] = "P";
            DisciplineCodes["Fire Fighting"] = "FF";
            DisciplineCodes["Fire Protection"] = "FP";
            DisciplineCodes["Fire Alarm"] = "FA";
            DisciplineCodes["Electrical"] = "E";
            DisciplineCodes["ELV"] = "ELV";
            DisciplineCodes["BMS"] = "BMS";
            DisciplineCodes["Technology"] = "T";
            DisciplineCodes["Audiovisual"] = "AV";
            DisciplineCodes["Security"] = "Y";
            DisciplineCodes["General"] = "G";
            DisciplineCodes["Coordination"] = "C";

            SheetSeries["Architectural"] = "2";
            SheetSeries["Structural"] = "1";
            SheetSeries["Mechanical"] = "3";
            SheetSeries["Electrical"] = "4";
            SheetSeries["Plumbing"] = "5";
            SheetSeries["General"] = "0";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
