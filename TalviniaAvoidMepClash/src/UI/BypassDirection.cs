/*
 * Lists the four directions a bypass offset can take.
 */
namespace Talvinia.AvoidMepClash.UI;

public enum BypassDirection
{
    Up,
    Down,
    Left,
    Right
}
