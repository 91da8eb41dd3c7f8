using YScript.Runtime.Stack;

namespace YScript.Runtime.Values
{
    public class ToBeClosed
    {
        /// <summary>
        /// Paired with a captured variable; nothing in this class gives Id any meaning.
        /// </summary>
        public int Id { get; set; }
        public UpValue Value { get; set; }
    }
}
