/*
 * Packs one bytecode instruction into a 32-bit word: opcode in bits 25–31, A in 17–24, the k flag
 * in bit 16, B in 8–15 and C in 0–7. The wide fields Bx (bits 0–16) and Ax or sJ (bits 0–24)
 * overlap the lower fields. Each Encode method masks its operands to their field width and ORs
 * them together. Signed fields are stored with a bias equal to their largest positive value, which
 * the S-prefixed getters subtract. The Is*Value checks let callers test whether a value fits
 * before encoding. Implicit conversions to and from uint let instructions be stored as raw words.
 */
namespace YScript.Code
{
    public readonly struct Instruction
    {
        public const int SizeOc = 7;
        public const int SizeA = 8;
        public const int SizeB = 8;
        public const int SizeC = 8;
        /// <summary>
        /// Bx spans B, C and the k bit, so it is 17 bits wide.
        /// </summary>
        public const int SizeBx = SizeB + SizeC + 1;
        public const int SizeAx = SizeA + SizeBx;
        public const int SizeJ = SizeA + SizeBx;

        public const int MaxC = 0xFF;
        /// <summary>
        /// The signed maxima are half of the unsigned ones, for example MaxsC = 127 and MaxsBx =
        /// 65535. They are used both as range limits and as encoding bias.
        /// </summary>
        public const int MaxsC = MaxC >> 1;
        public const int MaxBx = (1 << SizeBx) - 1;
        public const int MaxsBx = MaxBx >> 1;
        public const int MaxB = 0xFF;
        public const int MaxsB = 0x7F;
        public const int MaxJ = ((1 << SizeJ) - 1);
        public const int MaxsJ = MaxJ >> 1;

        public const int OffsetAx = 0;
        public const int OffsetJ = 0;
        public const int OffsetBx = 0;
        public const int OffsetC = 0;
        public const int OffsetsC = 0;
        public const int OffsetB = 0 + SizeC;
        public const int OffsetK = 0 + SizeC + SizeB;
        /// <summary>
        /// The opcode sits just above A, at bit 17 + 8 = 25, so the seven opcode bits end at bit
        /// 31.
        /// </summary>
        public const int OffsetA = 0 + SizeC + SizeB + 1;
        public const int OffsetOc = 0 + SizeBx + SizeA;

        public const uint MaskOc = (1u << SizeOc) - 1;
        public const uint MaskA = (1u << SizeA) - 1;
        public const uint MaskB = (1u << SizeB) - 1;
        public const uint MaskC = (1u << SizeC) - 1;
        public const uint MaskK = (1u << 1) - 1;
        public const uint MaskBx = (1u << SizeBx) - 1;
        public const uint MaskAx = (1u << SizeAx) - 1;
        public const uint MaskJ = (1u << SizeJ) - 1;


        public Instruction(uint code)
        {
            Code = code;
        }

        /// <summary>
        /// Operands are masked to 8 bits, so out-of-range values are silently truncated: an A of
        /// 256 encodes as 0.
        /// </summary>
        public static Instruction Encode(OpCode oc, int a, int b, int c, bool k = false)
        {
            return new Instruction(
                (((uint)oc & MaskOc) << OffsetOc) |
                (uint)((a & MaxB) << OffsetA) |
                (uint)((b & MaxB) << OffsetB) |
                (uint)(c & MaxC) |
                (k ? 1u : 0u) << OffsetK
                );
        }

        /// <summary>
        /// The signed C is stored as sc + 127. For example, -1 is stored as 126 and read back by SC
        /// as 126 - 127 = -1.
        /// </summary>
        public static Instruction EncodeABsC(OpCode oc, int a, int b, int sc, bool k = false)
        {
            return new Instruction(
                (((uint)oc & MaskOc) << OffsetOc) |
                (uint)((a & MaxB) << OffsetA) |
                (uint)((b & MaxB) << OffsetB) |
                (uint)((sc + MaxsC) & MaxC) |
                (k ? 1u : 0u) << OffsetK
                );
        }

        /// <summary>
        /// The signed B is stored with a bias of MaxsB in bits 8–15, and C and k are left zero.
        /// </summary>
        public static Instruction EncodeAsB(OpCode oc, int a, int sb)
        {
            return new Instruction(
                (((uint)oc & MaskOc) << OffsetOc) |
                (uint)((a & MaxB) << OffsetA) |
                (uint)((sb + MaxsB) & MaxB) << OffsetB);
        }
        public static Instruction EncodeAsBk(OpCode oc, int a, int sb, bool k)
        {
            return new Instruction(
                (((uint)oc & MaskOc) << OffsetOc) |
                (uint)((a & MaxB) << OffsetA) |
                (uint)((sb + MaxsB) & MaxB) << OffsetB |
                (k ? 1u : 0u) << OffsetK);
        }

        public static Instruction EncodeABx(OpCode oc, int a, int bx)
        {
            return new Instruction(
                (((uint)oc & MaskOc) << OffsetOc) |
                (uint)((a & MaxB) << OffsetA) |
                (uint)(bx & MaxBx));
        }
        public static Instruction EncodeAsBx(OpCode oc, int a, int sbx)
        {
            return new Instruction(
                (((uint)oc & MaskOc) << OffsetOc) |
                (uint)((a & MaxB) << OffsetA) |
                (uint)((sbx + MaxsBx) & MaxBx));
        }

        /// <summary>
        /// Ax is masked with MaxJ, which has the same 25-bit width as MaskAx.
        /// </summary>
        public static Instruction EncodeAx(OpCode oc, int ax)
        {
            return new Instruction(
                (((uint)oc & MaskOc) << OffsetOc) |
                (uint)(ax & MaxJ));
        }
        /// <summary>
        /// The jump offset is biased by MaxsJ, so an offset of 0 is stored as MaxsJ and read back
        /// as 0 by SJ.
        /// </summary>
        public static Instruction EncodesJ(OpCode oc, int sj)
        {
            return new Instruction(
                (((uint)oc & MaskOc) << OffsetOc) |
                (uint)((sj + MaxsJ) & MaxJ));
        }

        public static bool IsBxValue(long val)
        {
            return val >= 0 && val <= MaxBx;
        }

        public static bool IsSBxValue(long val)
        {
            // The range is symmetric, so -65535 to 65535 is accepted and the biased value always
            // fits the 17-bit field.
            return val >= -MaxsBx && val <= MaxsBx;
        }

        public static bool IsSBValue(long val)
        {
            return val >= -MaxsB && val <= MaxsB;
        }

        public static bool IsBValue(long val)
        {
            return val >= 0 && val <= MaxB;
        }

        public static bool IsSCValue(long val)
        {
            return val >= -MaxsC && val <= MaxsC;
        }

        public static bool IsSJValue(long val)
        {
            return val >= -MaxsJ && val <= MaxsJ;
        }


        public uint Code { get; }

        public OpCode OpCode => (OpCode)((Code >> OffsetOc) & MaskOc);
        public int A => (int)((Code >> OffsetA) & MaskA);
        public int B => (int)((Code >> OffsetB) & MaskB);
        /// <summary>
        /// This undoes the MaxsB bias applied by EncodeAsB and EncodeAsBk.
        /// </summary>
        public int SB => ((int)((Code >> OffsetB) & MaskB) - MaxsB);
        public int C => (int)(Code & MaskC);
        public bool K => ((Code >> OffsetK) & MaskK) != 0;
        public int Ax => (int)(Code & MaskAx);
        public int Bx => (int)(Code & MaskBx);
        public int SBx => (int)(Code & MaskBx) - MaxsBx;
        public int SC => (int)(Code & MaskC) - MaxsC;
        public int SJ => (int)(Code & MaskJ) - MaxsJ;

        /// <summary>
        /// These conversions let an Instruction be stored wherever a uint is expected and read back
        /// the same way.
        /// </summary>
        public static implicit operator uint(Instruction instr)
        {
            return instr.Code;
        }
        public static implicit operator Instruction(uint code)
        {
            return new Instruction(code);
        }

        public Instruction FlipK()
        {
            // Toggles the k bit and leaves every other field as it was.
            return Code ^ (1u << OffsetK);
        }

        public Instruction ChangeA(int a)
        {
            return (Code & ~(MaskA << OffsetA)) | (uint)((a & MaxB) << OffsetA);
        }

        /// <summary>
        /// This clears and rewrites the low 17 bits, which also replaces C, B and k, while A and
        /// the opcode are kept.
        /// </summary>
        public Instruction ChangeBx(int bx)
        {
            return (Code & ~(MaskBx << OffsetBx)) | (uint)(bx & MaxBx);
        }
        public Instruction ChangeC(int c)
        {
            return (Code & ~MaskC) | (uint)(c & MaxC);
        }
    }
}
