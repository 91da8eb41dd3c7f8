/*
 * Kinds of meaning an instruction operand can carry, such as register, constant, upvalue or jump.
 */
namespace YScript.Code
{
    public enum InstrOperandType
    {
        Unused,
        Register,
        Constant,
        Value,
        UpValue,
        Jump,
        RegisterConst,
        Function
    }
}
