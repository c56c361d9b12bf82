/*
 * Directions for rounding: to the nearest value, up, or down.
 */
namespace Oblatix.CyveTor.Shared.TimeSheet
{
    public enum RoundingOption
    {
        Nearest,
        Up,
        Down
    }
}
