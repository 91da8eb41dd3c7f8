using YScript.Locales;

namespace YScript
{
    /// <summary>
    ///     Operator extensions that are related to Arithmetic operators
    /// </summary>
    public static class OpeArithExtensions
    {
        /// <summary>
        ///     Gets if the operator is used with one operand.
        /// </summary>
        /// <param name="op">The op.</param>
        /// <returns></returns>
        public static bool IsUnary(this OpeArith op)
        {
            // Only BinNot and Neg take a single operand.
            return op == OpeArith.BinNot || op == OpeArith.Neg;
        }


        /// <summary>
        ///     Gets if the operator is used with two operands.
        /// </summary>
        /// <param name="op">The op.</param>
        /// <returns></returns>
        public static bool IsBinary(this OpeArith op)
        {
            // Everything that is not unary counts as binary, so a new unary operator must be added
            // to IsUnary.
            return !IsUnary(op);
        }
    }
}
