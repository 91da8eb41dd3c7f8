/*
 * Kinds of meaning an instruction's K operand can carry.
 */
namespace YScript.Code
{
    public enum InstrKOperandType
    {
        Unused,
        Flip,
        ExtraArg,
        RK,
        Value,
        Method
    }
}
