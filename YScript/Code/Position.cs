/*
 * Source position made of a character offset, a line and a column. Only the constructors assign
 * them, and NewLine and Advance return new values while leaving the receiver unchanged.
 */
namespace YScript.Code
{
    public struct Position
    {
        public Position(int offset)
        {
            this.Offset = offset;
            this.Line = 0;
            this.Column = 0;
        }

        public Position(int offset, int line, int col)
        {
            this.Offset = offset;
            this.Line = line;
            this.Column = col;
        }

        public int Offset { get; private set; }
        public int Line { get; private set; }
        public int Column { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}:{1},{2}", Offset, Line, Column);
        }

        /// <summary>
        /// Adds incOffset to Offset, adds one to Line and resets Column to 1. By contrast,
        /// Advance(3) on 10:2,5 gives 13:2,8.
        /// </summary>
        public Position NewLine(int incOffset)
        {
            return new Position(Offset + incOffset, Line + 1, 1);
        }

        public Position Advance(int col)
        {
            return new Position(Offset + col, Line, Column + col);
        }
    }
}
