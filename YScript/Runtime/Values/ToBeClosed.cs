using YScript.Runtime.Stack;

namespace YScript.Runtime.Values
{
    public class ToBeClosed
    {
        /// <summary>
        /// Index of the variable's slot in its function's frame, which lies above the varargs of a
        /// vararg function.
        /// </summary>
        public int Id { get; set; }
        public UpValue Value { get; set; }
    }
}
