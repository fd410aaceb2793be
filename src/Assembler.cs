namespace MiniRISC_as
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Provides the two-pass MiniRISC assembler.
    /// </summary>
    public class Assembler : IDisposable
    {
        #region Assembler variables

        /// <summary>
        /// ALU opcodes of the mnemonics from ADD to TST, in the order of the Keyword enum.
        /// </summary>
        private static readonly int[] AluOpcodes = { 0x0, 0x1, 0x2, 0x3, 0xA, 0x4, 0x5, 0x6, 0x8 };

        /// <summary>
        /// Shift codes of the mnemonics from SL0 to RRC, in the order of the Keyword enum.
        /// </summary>
        private static readonly int[] ShiftCodes = { 0x0, 0x4, 0x1, 0x5, 0x9, 0x2, 0x3, 0x6, 0x7 };

        private LexicalAnalyzer lexer = new LexicalAnalyzer();
        private string          filename = null;
        /// <summary>
        /// 1 while the names are collected, 2 while the instructions are encoded.
        /// </summary>
        private int             pass = 0;
        private int             numOfErrors = 0;
        /// <summary>
        /// Labels and DEF names with their values, in one table.
        /// </summary>
        private Dictionary<string, int> names = new Dictionary<string, int>();
        /// <summary>
        /// Lines that already have an error, so a line reported in pass 1 is not reported again.
        /// </summary>
        private HashSet<int>    errorLines = new HashSet<int>();
        /// <summary>
        /// Encoded words of the current pass. Its count is the address of the next instruction.
        /// </summary>
        private List<int>       words = new List<int>();

        #endregion

        #region Assembler events

        /// <summary>
        /// Represents the method that handles an assembler message.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="msg">Message text.</param>
        public delegate void AssemblerMsgEventHandler(object sender, string msg);

        /// <summary>
        /// Occurs when the assembler reports an error.
        /// </summary>
        public event AssemblerMsgEventHandler Message;

        #endregion

        #region Assembler public properties

        /// <summary>
        /// Gets the number of errors found by the last assembly.
        /// </summary>
        public int NumOfErrors
        {
            get
            {
                return this.numOfErrors;
            }
        }

        #endregion

        #region Assembler public methods

        /// <summary>
        /// Opens an assembly source file.
        /// </summary>
        /// <param name="filename">Source file name.</param>
        public void Open(string filename)
        {
            this.lexer.Open(filename);
            this.filename = filename;
        }

        /// <summary>
        /// Assembles the opened source file, and writes the machine code when there is no error.
        /// </summary>
        public void Assemble()
        {
            for (this.pass = 1; this.pass <= 2; this.pass++)
            {
                if (this.pass == 2)
                {
                    // pass 1 has read to the end of the file, so the reader starts over from line 1
                    this.lexer.ResetFilePointer();
                }

                this.words.Clear();
                do
                {
                    try
                    {
                        this.lexer.GetNextSymbol();
                        this.ParseStatement();
                    }
                    catch (LexicalAnalyzerException ex)
                    {
                        if (this.errorLines.Add(this.lexer.LineNumber))
                        {
                            this.numOfErrors++;
                            if (this.Message != null)
                            {
                                this.Message(this, ex.Message);
                            }
                        }

                        // skip the rest of the line
                        this.lexer.ReadNextLine();
                    }
                }
                while (this.lexer.SymbolType != SymbolType.EndOfFile);
            }

            if (this.numOfErrors == 0)
            {
                List<string> lines = this.words.ConvertAll(word => word.ToString("X4"));
                File.WriteAllLines(Path.ChangeExtension(this.filename, ".hex"), lines);
            }
        }

        /// <summary>
        /// Closes the assembly source file.
        /// </summary>
        public void Dispose()
        {
            this.lexer.Close();
        }

        #endregion

        #region Assembler private methods

        /// <summary>
        /// Generates an error message in the form of the lexical analyzer.
        /// </summary>
        /// <param name="msg">Error message.</param>
        private void ErrorMsg(string msg)
        {
            throw new LexicalAnalyzerException("Error at line " + this.lexer.LineNumber.ToString() + ": " + msg);
        }

        /// <summary>
        /// Gets an indicator value whether the current symbol ends the statement.
        /// </summary>
        /// <returns>True at the end of the line, at a comment or at the end of the file.</returns>
        private bool IsEndOfStatement()
        {
            SymbolType type = this.lexer.SymbolType;
            return type == SymbolType.EndOfLine || type == SymbolType.SemiColon || type == SymbolType.EndOfFile;
        }

        /// <summary>
        /// Reports the current symbol as one that does not belong where it stands.
        /// </summary>
        private void UnexpectedSymbol()
        {
            if (this.IsEndOfStatement())
            {
                this.ErrorMsg("unexpected end of line.");
            }

            this.ErrorMsg("unexpected symbol '" + this.lexer.SymbolString + "'.");
        }

        /// <summary>
        /// Checks a value whether it fits in 8 bits.
        /// </summary>
        /// <param name="value">Value of a constant or an address.</param>
        /// <returns>The value.</returns>
        private int CheckRange(long value)
        {
            if (value < 0 || value > 0xFF)
            {
                this.ErrorMsg("value " + value.ToString() + " is out of range 0..255.");
            }

            return (int)value;
        }

        /// <summary>
        /// Gives the value of a label or DEF name. In pass 1 the names are not known yet.
        /// </summary>
        /// <param name="name">Name of the label or DEF name.</param>
        /// <returns>Value of the name.</returns>
        private int LookUp(string name)
        {
            int value;
            if (this.pass == 1)
            {
                return 0;
            }

            if (!this.names.TryGetValue(name, out value))
            {
                this.ErrorMsg("undefined name '" + name + "'.");
            }

            return this.CheckRange(value);
        }

        /// <summary>
        /// Gives a label or DEF name its value in pass 1.
        /// </summary>
        /// <param name="name">Name of the label or DEF name.</param>
        /// <param name="value">Value of the name.</param>
        private void Define(string name, int value)
        {
            if (this.pass != 1)
            {
                return;
            }

            if (this.names.ContainsKey(name))
            {
                this.ErrorMsg("name '" + name + "' is defined twice.");
            }

            this.names.Add(name, value);
        }

        /// <summary>
        /// Parses one source line: a label, an instruction or a DEF directive, and a comment.
        /// </summary>
        private void ParseStatement()
        {
            bool labelled = this.lexer.SymbolType == SymbolType.Label;
            if (labelled)
            {
                // a label gives the address of the next instruction
                this.Define(this.lexer.SymbolString, this.words.Count);
                this.lexer.GetNextSymbol();
            }

            if (this.lexer.IsInstruction)
            {
                this.ParseInstruction();
            }
            else if (this.lexer.IsDirective && !labelled)
            {
                // DEF name value
                this.lexer.GetNextSymbol();
                if (this.lexer.SymbolType != SymbolType.Identifier)
                {
                    this.UnexpectedSymbol();
                }

                string name = this.lexer.SymbolString;
                this.lexer.GetNextSymbol();
                if (this.lexer.SymbolType != SymbolType.Number)
                {
                    this.UnexpectedSymbol();
                }

                this.Define(name, this.CheckRange(this.lexer.SymbolValue));
                this.lexer.GetNextSymbol();
            }

            if (!this.IsEndOfStatement())
            {
                this.UnexpectedSymbol();
            }
        }

        /// <summary>
        /// Parses a register name, r0 to r15 in any letter case.
        /// </summary>
        /// <param name="register">Register number, or -1 when the current symbol is no register name.</param>
        /// <returns>True, if the current symbol is a register name.</returns>
        private bool ParseRegister(out int register)
        {
            string name = this.lexer.SymbolString;
            register = -1;
            if (this.lexer.SymbolType != SymbolType.Identifier || name.Length < 2 || char.ToUpper(name[0]) != 'R')
            {
                return false;
            }

            for (int i = 1; i < name.Length; i++)
            {
                if (name[i] < '0' || name[i] > '9')
                {
                    return false;
                }
            }

            if (!int.TryParse(name.Substring(1), out register) || register > 15)
            {
                this.ErrorMsg("invalid register '" + name + "'.");
            }

            return true;
        }

        /// <summary>
        /// Parses the operand that starts at the current symbol, and leaves the analyzer on its last symbol.
        /// </summary>
        /// <param name="value">Register number, constant or address of the operand.</param>
        /// <returns>The operand form: 'r' register, '#' constant, 'a' address, '(' register indirect.</returns>
        private char ParseOperand(out int value)
        {
            switch (this.lexer.SymbolType)
            {
                case SymbolType.ImmediateNumber:
                    {
                        value = this.CheckRange(this.lexer.SymbolValue);
                        return '#';
                    }
                case SymbolType.Sharp:
                    {
                        this.lexer.GetNextSymbol();
                        if (this.lexer.SymbolType != SymbolType.Identifier)
                        {
                            this.UnexpectedSymbol();
                        }

                        value = this.LookUp(this.lexer.SymbolString);
                        return '#';
                    }
                case SymbolType.Number:
                    {
                        value = this.CheckRange(this.lexer.SymbolValue);
                        return 'a';
                    }
                case SymbolType.Identifier:
                    {
                        if (this.ParseRegister(out value))
                        {
                            return 'r';
                        }

                        value = this.LookUp(this.lexer.SymbolString);
                        return 'a';
                    }
                case SymbolType.LParenthesis:
                    {
                        this.lexer.GetNextSymbol();
                        if (!this.ParseRegister(out value))
                        {
                            this.UnexpectedSymbol();
                        }

                        this.lexer.GetNextSymbol();
                        if (this.lexer.SymbolType != SymbolType.RParenthesis)
                        {
                            this.UnexpectedSymbol();
                        }

                        return '(';
                    }
            }

            value = 0;
            this.UnexpectedSymbol();
            return ' ';
        }

        /// <summary>
        /// Parses an instruction with its operands and encodes it.
        /// </summary>
        private void ParseInstruction()
        {
            Keyword mnemonic = this.lexer.Keyword;
            string mnemonicString = this.lexer.SymbolString;
            string form = "";
            int[] values = new int[2];
            int word;

            // at most two operands, separated by a comma
            this.lexer.GetNextSymbol();
            while (!this.IsEndOfStatement() && form.Length < 2)
            {
                form += this.ParseOperand(out values[form.Length]);
                this.lexer.GetNextSymbol();
                if (this.lexer.SymbolType != SymbolType.Comma)
                {
                    break;
                }

                this.lexer.GetNextSymbol();
                if (this.IsEndOfStatement())
                {
                    this.UnexpectedSymbol();
                }
            }

            int x = values[0];
            int y = values[1];
            if (mnemonic <= Keyword.TST && form == "r#")
            {
                word = this.FormA(AluOpcodes[(int)mnemonic], x, y);
            }
            else if (mnemonic <= Keyword.TST && form == "rr")
            {
                word = this.FormB(x, AluOpcodes[(int)mnemonic], y);
            }
            else if (mnemonic == Keyword.MOV && form == "r#")
            {
                word = this.FormA(0xC, x, y);
            }
            else if (mnemonic == Keyword.MOV && form == "rr")
            {
                word = this.FormB(x, 0xC, y);
            }
            else if (mnemonic == Keyword.MOV && form == "ra")
            {
                word = this.FormA(0xD, x, y);
            }
            else if (mnemonic == Keyword.MOV && form == "r(")
            {
                word = this.FormB(x, 0xD, y);
            }
            else if (mnemonic == Keyword.MOV && form == "ar")
            {
                word = this.FormA(0x9, y, x);
            }
            else if (mnemonic == Keyword.MOV && form == "(r")
            {
                word = this.FormB(y, 0x9, x);
            }
            else if (mnemonic == Keyword.SWP && form == "r")
            {
                word = this.FormA(0x7, x, 0x00);
            }
            else if (mnemonic >= Keyword.SL0 && mnemonic <= Keyword.RRC && form == "r")
            {
                word = this.FormB(x, 0x7, ShiftCodes[mnemonic - Keyword.SL0]);
            }
            else if (mnemonic >= Keyword.JMP && mnemonic <= Keyword.JSR && form == "a")
            {
                word = this.FormA(0xB, mnemonic - Keyword.JMP, x);
            }
            else if (mnemonic >= Keyword.JMP && mnemonic <= Keyword.JSR && form == "(")
            {
                word = this.FormB(mnemonic - Keyword.JMP, 0xB, x);
            }
            else if (mnemonic >= Keyword.RTS && form == "")
            {
                // the control codes go on from JMP = 0 to CLTI = 0xF
                word = this.FormA(0xB, mnemonic - Keyword.JMP, 0x00);
            }
            else
            {
                this.ErrorMsg("invalid operands for '" + mnemonicString + "'.");
                return;
            }

            this.words.Add(word);
        }

        /// <summary>
        /// Encodes an instruction word of form A: opcode, rX or control code, 8-bit value.
        /// </summary>
        /// <param name="opcode">Opcode.</param>
        /// <param name="x">rX or control code.</param>
        /// <param name="value">Constant or address.</param>
        /// <returns>Instruction word.</returns>
        private int FormA(int opcode, int x, int value)
        {
            return (opcode << 12) | (x << 8) | value;
        }

        /// <summary>
        /// Encodes an instruction word of form B: 0xF, rX or control code, opcode, rY or shift code.
        /// </summary>
        /// <param name="x">rX or control code.</param>
        /// <param name="opcode">Opcode.</param>
        /// <param name="y">rY or shift code.</param>
        /// <returns>Instruction word.</returns>
        private int FormB(int x, int opcode, int y)
        {
            return 0xF000 | (x << 8) | (opcode << 4) | y;
        }

        #endregion
    }
}
