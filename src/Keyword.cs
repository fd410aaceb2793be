namespace MiniRISC_as
{
    /// <summary>
    /// Specifies the instruction mnemonics and the assembler directives.
    /// </summary>
    /// <remarks>
    /// The values must run from 0 to 36 without gaps, and the mnemonics from ADD to CLTI must stay
    /// contiguous: the lexical analyzer relies on both.
    /// </remarks>
    public enum Keyword
    {
        // data processing instructions
        ADD, ADC, SUB, SBC, CMP, AND, OR, XOR, TST, MOV, SWP,

        // shift and rotate instructions
        SL0, SL1, SR0, SR1, ASR, ROL, ROR, RLC, RRC,

        // control instructions
        JMP, JZ, JNZ, JC, JNC, JN, JNN, JV, JNV, JSR, RTS, RTI, CLI, STI, NOP, CLTI,

        // assembler directives
        DEF
    }
}
