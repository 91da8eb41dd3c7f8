using System;

namespace YScript
{
    /// <summary>
    ///     Represents a Meta Event.
    /// </summary>
    public static class MetaEvents
    {
        /// <summary>
        ///     Get operation
        /// </summary>
        public const string Index = "__index";

        /// <summary>
        ///     Set operation
        /// </summary>
        public const string NewIndex = "__newindex";

        /// <summary>
        ///     Call operation
        /// </summary>
        public const string Call = "__call";

        /// <summary>
        ///     Add operation
        /// </summary>
        public const string Add = "__add";

        /// <summary>
        ///     Subtract operation
        /// </summary>
        public const string Sub = "__sub";

        /// <summary>
        ///     Multiply operation
        /// </summary>
        public const string Mul = "__mul";

        /// <summary>
        ///     Divide operation
        /// </summary>
        public const string Div = "__div";

        /// <summary>
        ///     Integer Division operation
        /// </summary>
        public const string IDiv = "__idiv";

        /// <summary>
        ///     Modulo operation
        /// </summary>
        public const string Mod = "__mod";

        /// <summary>
        ///     Power operation
        /// </summary>
        public const string Pow = "__pow";

        /// <summary>
        ///     Bitwise And operation
        /// </summary>
        public const string BinAnd = "__band";

        /// <summary>
        ///     Bitwise Or operation
        /// </summary>
        public const string BinOr = "__bor";

        /// <summary>
        ///     Bitwise Exclusive Or operation
        /// </summary>
        public const string BinXor = "__bxor";

        /// <summary>
        ///     Right Bitshift operation
        /// </summary>
        public const string Shr = "__shr";

        /// <summary>
        ///     Left Bitshift operation
        /// </summary>
        public const string Shl = "__shl";

        /// <summary>
        ///     Unary Minus operation
        /// </summary>
        public const string Neg = "__unm";

        /// <summary>
        ///     Bitwise Not operation
        /// </summary>
        public const string BinNot = "__bnot";

        // Comparison operators:

        /// <summary>
        ///     Equality check operation
        /// </summary>
        public const string Eq = "__eq";

        /// <summary>
        ///     Less than or Equal to check operation
        /// </summary>
        public const string Le = "__le";

        /// <summary>
        ///     Less than check operation
        /// </summary>
        public const string Lt = "__lt";

        /// <summary>
        ///     Length operation
        /// </summary>
        public const string Len = "__len";

        /// <summary>
        ///     Concatenation operation
        /// </summary>
        public const string Concat = "__concat";

        /// <summary>
        ///     Closing a to-be-closed variable operation
        /// </summary>
        public const string Close = "__close";

        /// <summary>
        ///     The table weak mode.
        /// </summary>
        public const string TableWeakMode = "__mode";

        /// <summary>
        ///     Garbage collection operation
        /// </summary>
        /// <remarks>
        ///     Registering Meta Events for this operation is currently not allowed from scripts.
        /// </remarks>
        public const string GC = "__gc";

        /// <summary>
        ///     Gets the meta event from a binary operator.
        /// </summary>
        /// <param name="op">The operator to convert to meta event.</param>
        /// <returns></returns>
        public static string GetMetaEvent(OpeRel op)
        {
            // Only Eq, Lt and Le have meta events. Any other relation throws.
            switch (op)
            {
                case OpeRel.Eq:
                    return Eq;
                case OpeRel.Lt:
                    return Lt;
                case OpeRel.Le:
                    return Le;
                default:
                    throw new InvalidOperationException(
                        $"Operator '{op}' not supported.");
            }
        }

        /// <summary>
        ///     Gets the meta event from a binary operator.
        /// </summary>
        /// <param name="op">The operator to convert to meta event.</param>
        /// <returns></returns>
        public static string GetMetaEvent(OpeArith op)
        {
            // Each arithmetic and bitwise operator maps to one meta event name. An operator not
            // listed here throws.
            switch (op)
            {
                case OpeArith.Add:
                    return Add;
                case OpeArith.Sub:
                    return Sub;
                case OpeArith.Mul:
                    return Mul;
                case OpeArith.Div:
                    return Div;
                case OpeArith.IDiv:
                    return IDiv;
                case OpeArith.Mod:
                    return Mod;
                case OpeArith.Pow:
                    return Pow;
                case OpeArith.BinAnd:
                    return BinAnd;
                case OpeArith.BinOr:
                    return BinOr;
                case OpeArith.BinXor:
                    return BinXor;
                case OpeArith.Shl:
                    return Shl;
                case OpeArith.Shr:
                    return Shr;
                case OpeArith.Neg:
                    return Neg;
                case OpeArith.BinNot:
                    return BinNot;
                default:
                    throw new InvalidOperationException(
                        $"Operator '{op}' not supported.");
            }
        }
    }
}
