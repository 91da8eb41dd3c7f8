/*
 * Registers the global math module for scripts: each function reads its arguments by 1-based stack
 * index, pushes its results and returns how many it pushed. Integer and float arguments are kept
 * apart where the result type matters, as in abs, fmod, modf and the integer forms of random,
 * while the other functions convert through ScriptAuxiliary.CheckNumber and push floats.
 * OpenModule adds the constant fields once, when the module is opened. A single static Random,
 * shared by every instance and replaced by randomseed, feeds random through NextInclusive.
 */
using System;
using YScript.Locales;
using YScript.Modules;

namespace YScript.Libraries
{
    // Math library

    [Module("math", IsGlobal = true)]
    public class MathLibrary : BaseScriptModule
    {
        /// <summary>
        /// Static, so all scripts using this module draw from and reseed the same generator;
        /// randomseed replaces the instance rather than reseeding it.
        /// </summary>
        static Random _rnd = new Random();

        public override void OpenModule(IScript script)
        {
            base.OpenModule(script);

            // Each SetField(-2, name) stores the value just pushed into the table directly beneath
            // it, so this relies on base.OpenModule leaving the module table on top of the stack;
            // huge is positive infinity and maxinteger/mininteger are the 64-bit bounds.
            script.PushFloat(Math.PI);
            script.SetField(-2, "pi");
            script.PushFloat(Double.PositiveInfinity);
            script.SetField(-2, "huge");
            script.PushInt(Int64.MaxValue);
            script.SetField(-2, "maxinteger");
            script.PushInt(Int64.MinValue);
            script.SetField(-2, "mininteger");
        }

        [Function("abs")]
        public int Abs(IScript script)
        {
            // Integers stay integers: abs(-5) pushes the integer 5, while abs(-2.5) goes through
            // the float path and pushes 2.5.
            if (script.IsInteger(1))
            {
                var n = script.ToInteger(1)!.Value;
                script.PushInt(n < 0 ? -n : n);
            }
            else
            {
                var n = ScriptAuxiliary.CheckNumber(script, 1);
                script.PushFloat(Math.Abs(n));
            }
            return 1;
        }

        [Function("acos")]
        public int Acos(IScript script)
        {
            var n = ScriptAuxiliary.CheckNumber(script, 1);
            script.PushFloat(Math.Acos(n));
            return 1;
        }

        [Function("asin")]
        public int Asin(IScript script)
        {
            var n = ScriptAuxiliary.CheckNumber(script, 1);
            script.PushFloat(Math.Asin(n));
            return 1;
        }

        [Function("atan")]
        public int Atan(IScript script)
        {
            var y = ScriptAuxiliary.CheckNumber(script, 1);
            // A missing second argument defaults to 1, so atan(y) equals Atan2(y, 1), the plain
            // arctangent; the two-argument form picks the quadrant, e.g. atan(1, -1) gives 3π/4.
            var x = script.ToNumber(2) ?? 1;
            script.PushFloat(Math.Atan2(y, x));
            return 1;
        }

        [Function("ceil")]
        public int Ceil(IScript script)
        {
            var n = ScriptAuxiliary.CheckNumber(script, 1);
            // The result is pushed as a float, so ceil(2.1) gives 3.0, not the integer 3.
            script.PushFloat(Math.Ceiling(n));
            return 1;
        }

        [Function("cos")]
        public int Cos(IScript script)
        {
            var n = ScriptAuxiliary.CheckNumber(script, 1);
            script.PushFloat(Math.Cos(n));
            return 1;
        }

        [Function("deg")]
        public int Deg(IScript script)
        {
            var n = ScriptAuxiliary.CheckNumber(script, 1);
            // Multiplies by 180/π, so deg(math.pi) gives 180.0.
            script.PushFloat(n * (180.0 / Math.PI));
            return 1;
        }

        [Function("exp")]
        public int Exp(IScript script)
        {
            var n = ScriptAuxiliary.CheckNumber(script, 1);
            script.PushFloat(Math.Exp(n));
            return 1;
        }

        [Function("floor")]
        public int Floor(IScript script)
        {
            var n = ScriptAuxiliary.CheckNumber(script, 1);
            // As with ceil, the result stays a float: floor(-2.1) gives -3.0.
            script.PushFloat(Math.Floor(n));
            return 1;
        }

        [Function("fmod")]
        public int Fmod(IScript script)
        {
            // The remainder is computed in 64-bit integer arithmetic only when both arguments are
            // integers; a single float argument sends both through CheckNumber.
            if (script.IsInteger(1) && script.IsInteger(2))
            {
                long a = script.ToInteger(1)!.Value;
                long b = script.ToInteger(2)!.Value;
                // A zero divisor raises an argument error on the second argument instead of
                // reaching the % operator.
                if (b == 0)
                {
                    ScriptAuxiliary.ArgError(script, 2, SRMathLib.Err_ArgDivideByZero);
                }
                // Any integer modulo -1 is 0, and pushing it directly avoids long.MinValue % -1,
                // which throws OverflowException in C#.
                if (b == -1)
                {
                    script.PushInt(0);
                }
                else
                {
                    // C# % keeps the sign of the dividend: fmod(-7, 3) gives -1 and fmod(7, -3)
                    // gives 1.
                    script.PushInt(a % b);
                }
            }
            else
            {
                double x = ScriptAuxiliary.CheckNumber(script, 1);
                double y = ScriptAuxiliary.CheckNumber(script, 2);
                // The remainder truncates the quotient like the integer path, so fmod(5.0, 3.0)
                // gives 2.0 and fmod(-7.5, 2) gives -1.5.
                script.PushFloat(x % y);
            }
            return 1;
        }

        [Function("log")]
        public int Log(IScript script)
        {
            double x = ScriptAuxiliary.CheckNumber(script, 1);
            // ToNumber yields null when no base is given, which selects the natural logarithm.
            var b = script.ToNumber(2);
            if (b == null)
            {
                script.PushFloat(Math.Log(x));
            }
            else
            {
                double logBase = b.Value;
                // Base 10 goes to Log10, which computes the decimal log directly; other bases use
                // Math.Log(x, base), e.g. log(8, 2) gives about 3.
                double res = logBase == 10.0 ? Math.Log10(x) : Math.Log(x, logBase);
                script.PushFloat(res);
            }
            return 1;
        }

        [Function("max")]
        public int Max(IScript script)
        {
            int n = script.Top(); // number of arguments
            // With no arguments, CheckNumber is applied to the absent first argument so that its
            // argument check handles the empty call.
            if (n < 1) ScriptAuxiliary.CheckNumber(script, 1);

            int imax = 1; // index of current maximum value
            for (int i = 2; i <= n; i++)
            {
                // Only a strictly greater value replaces the current maximum, so ties keep the
                // earliest argument: max(3, 7, 7) ends with index 2. Ordering goes through
                // script.Compare, so it follows the engine's own less-than rules.
                if (script.Compare(imax, i, OpeRel.Lt))
                    imax = i;
            }
            // The original argument is copied to the top, so an integer maximum stays an integer.
            script.PushStack(imax); // final maximum value
            return 1;
        }

        [Function("min")]
        public int Min(IScript script)
        {
            int n = script.Top(); // number of arguments
            if (n < 1) ScriptAuxiliary.CheckNumber(script, 1);

            int imin = 1; // index of current minimum value
            for (int i = 2; i <= n; i++)
            {
                // Mirror of max: a candidate replaces the minimum only when strictly less, so
                // min(4, 1, 1) keeps index 2.
                if (script.Compare(i, imin, OpeRel.Lt))
                    imin = i;
            }
            script.PushStack(imin); // final minimum value
            return 1;
        }

        [Function("modf")]
        public int Modf(IScript script)
        {
            if (script.IsInteger(1))
            {
                // Top(1) drops any extra arguments so the integer at index 1 becomes the first of
                // the two results.
                script.Top(1);  // number is its own integer part
                script.PushFloat(0);  // no fractional part
                return 2;
            }
            else
            {
                // For floats, -3.7 gives integer part -3.0 via Ceiling and fraction about -0.7,
                // while 3.7 gives 3.0 and about 0.7; both results are floats.
                double n = ScriptAuxiliary.CheckNumber(script, 1);
                // integer part (rounds toward zero)
                var ip = n < 0 ? Math.Ceiling(n) : Math.Floor(n);
                script.PushFloat(ip);
                // fractional part (inf/-inf are their own integer part, where n - ip would be NaN)
                script.PushFloat(n == ip ? 0.0 : (n - ip));
                return 2;
            }
        }

        [Function("rad")]
        public int Rad(IScript script)
        {
            double n = ScriptAuxiliary.CheckNumber(script, 1);
            // rad(180) gives math.pi, the inverse of deg.
            script.PushFloat(n * (Math.PI / 180.0));
            return 1;
        }

        [Function("random")]
        public int Random(IScript script)
        {
            // The argument count picks the form: none gives a float, one or two give integers,
            // more is an error.
            var top = script.Top();
            switch (top)
            {
                case 0:
                    // NextDouble draws from [0, 1), so 1.0 itself is never returned.
                    script.PushFloat(_rnd.NextDouble());
                    return 1;
                // random(m) draws from 1..m inclusive; random(0) from all 64 bits.
                case 1:
                    {
                        long up = ScriptAuxiliary.CheckInteger(script, 1);
                        // random(6) draws 1..6; a negative m, like a reversed pair such as
                        // random(5, 3), hands NextInclusive a low above up, and NextInt64 throws
                        // ArgumentOutOfRangeException when its minimum exceeds its maximum.
                        script.PushInt(up == 0 ? NextInclusive(long.MinValue, long.MaxValue) : NextInclusive(1, up));
                        return 1;
                    }
                case 2:
                    {
                        long low = ScriptAuxiliary.CheckInteger(script, 1);
                        long up = ScriptAuxiliary.CheckInteger(script, 2);
                        script.PushInt(NextInclusive(low, up));
                        return 1;
                    }
                default:
                    // Three or more arguments end in ArgError with a bad-argument-count message,
                    // whose result is returned as the count.
                    return ScriptAuxiliary.ArgError(script, 0, SRMathLib.Err_BadArgumentsNumber);
            }
        }

        /// <summary>
        /// Draws an integer from <paramref name="low"/> to <paramref name="up"/> inclusive. NextInt64
        /// takes an exclusive upper bound, so a bound of maxinteger shifts the draw down by one, and
        /// the whole range takes 64 random bits.
        /// </summary>
        static long NextInclusive(long low, long up)
        {
            // Usual case, widening the exclusive bound by one: (1, 6) calls NextInt64(1, 7); up +
            // 1 cannot overflow because up is below maxinteger.
            if (up < long.MaxValue) return _rnd.NextInt64(low, up + 1);
            // Here up is maxinteger, so drawing from low - 1 up to maxinteger - 1 and adding one
            // covers low..maxinteger: (1, maxinteger) calls NextInt64(0, maxinteger) and adds 1.
            if (low > long.MinValue) return _rnd.NextInt64(low - 1, up) + 1;
            // Only the full range mininteger..maxinteger is left; eight random bytes read as a
            // long make every 64-bit value equally likely.
            Span<byte> bits = stackalloc byte[8];
            _rnd.NextBytes(bits);
            return BitConverter.ToInt64(bits);
        }

        [Function("randomseed")]
        public int RandomSeed(IScript script)
        {
            // The seed is truncated to int; seeds that agree in their low 32 bits give the same
            // sequence. Without an argument a fresh seed is drawn.
            int n = (int)ScriptAuxiliary.OptionalInteger(script, 1, System.Random.Shared.Next());
            // Replacing the shared generator makes every later draw by any caller of this module
            // follow the seeded sequence; one value is drawn and discarded right after seeding.
            _rnd = new Random(n);
            _rnd.Next();
            return 0;
        }

        [Function("sin")]
        public int Sin(IScript script)
        {
            double n = ScriptAuxiliary.CheckNumber(script, 1);
            script.PushFloat(Math.Sin(n));
            return 1;
        }

        [Function("sqrt")]
        public int Sqrt(IScript script)
        {
            double n = ScriptAuxiliary.CheckNumber(script, 1);
            script.PushFloat(Math.Sqrt(n));
            return 1;
        }

        [Function("tan")]
        public int Tan(IScript script)
        {
            double n = ScriptAuxiliary.CheckNumber(script, 1);
            script.PushFloat(Math.Tan(n));
            return 1;
        }

        [Function("tointeger")]
        public int ToInteger(IScript script)
        {
            // Pushes nil whenever script.ToInteger gives no integer for the argument, and
            // otherwise the converted integer.
            var n1 = script.ToInteger(1);
            if (n1 == null)
            {
                script.PushNil();
                return 1;
            }
            script.PushInt(n1.Value);
            return 1;
        }

        [Function("type")]
        public int Type(IScript script)
        {
            // The integer check runs first; a float gives "float", and any value that is neither,
            // including a missing argument, gives nil.
            if (script.IsInteger(1))
            {
                script.PushString("integer");
                return 1;
            }
            else if (script.Type(1) == ScriptValueType.Float)
            {
                script.PushString("float");
                return 1;
            }
            script.PushNil();
            return 1;
        }

        [Function("ult")]
        public int Ult(IScript script)
        {
            long a = ScriptAuxiliary.CheckInteger(script, 1);
            long b = ScriptAuxiliary.CheckInteger(script, 2);
            // Casting to ulong reinterprets the two's-complement bits, so negatives compare above
            // every non-negative value: ult(1, -1) is true because -1 becomes 2^64 - 1.
            script.PushBool((ulong)a < (ulong)b);
            return 1;
        }
    }
}
