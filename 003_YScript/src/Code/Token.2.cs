namespace YScript.Code
{
    /// <summary>
    /// One lexed token; only the value field that matches Id is meaningful.
    /// </summary>
    public struct Token
    {
        public TokenId Id { get; set; }
        public Position StartPos { get; set; }
        public long IntValue { get; set; }
        public double NumberValue { get; set; }
        public string StringValue { get; set; }
    }
}
