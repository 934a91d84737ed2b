/*
 * The two plan kinds a ViewSheetRule can hold in PlanViewType.
 */
namespace Talvinia.ProjectSetupTools.Models;

public enum PlanViewType
{
    FloorPlan,
    CeilingPlan
}
