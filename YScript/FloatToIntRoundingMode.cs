/*
 * The three float-to-integer conversion modes: Equal, Floor and Ceil.
 */
namespace YScript
{
    public enum FloatToIntRoundingMode
    {
        Equal,
        Floor,
        Ceil
    }
}
