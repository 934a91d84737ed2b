/*
 * Settings choices for how the minimum length is set, which display units are used, and the
 * avoidance direction.
 */
namespace Talvinia.AvoidMepClash.Workflow.Models;

public enum MinimumLengthMode
{
    Auto,
    Manual
}

public enum UnitType
{
    Millimeters,
    Inches
}

public enum AvoidDirection
{
    Up,
    Down,
    Left,
    Right,
    Auto,
    Manual
}
