namespace MiniRISC_as
{
    /// <summary>
    /// Specifies the types of the lexical symbols.
    /// </summary>
    public enum SymbolType
    {
        Unknown,
        EndOfFile,
        EndOfLine,
        Colon,
        SemiColon,
        Comma,
        Sharp,
        LParenthesis,
        RParenthesis,
        Number,
        ImmediateNumber,
        Identifier,
        Keyword,
        Label
    }
}
