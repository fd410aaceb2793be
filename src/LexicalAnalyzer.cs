namespace MiniRISC_as
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Provides methods for performing lexical analisys.
    /// </summary>
    public class LexicalAnalyzer : IDisposable
    {
        #region LexicalAnalyzer variables

        /// <summary>
        /// Bit flags, so one character can be several kinds at once. For example, a space is Valid,
        /// Filler and Terminator.
        /// </summary>
        [Flags]
        private enum CharType : byte
        {
            /// <summary>
            /// Zero means no flag is set, so every "is ..." check returns false for such
            /// characters.
            /// </summary>
            Invalid = 0x00,
            Valid = 0x01,
            Filler = 0x02,
            Token = 0x04,
            Terminator = 0x08
        };

        // input source file handling variables
        private StreamReader sourceFile = null;
        /// <summary>
        /// Null once the end of the file has been reached. GetNextSymbol reports EndOfFile from
        /// this.
        /// </summary>
        private string       currentLine = null;
        /// <summary>
        /// Counts only lines actually read. At end of file it keeps the number of the last line.
        /// </summary>
        private int          lineNumber = 0;
        /// <summary>
        /// Index into currentLine of the next character to scan.
        /// </summary>
        private int          currentPos = 0;

        // symbol related variables
        private SymbolType symbolType;
        /// <summary>
        /// Set only for Number and ImmediateNumber symbols. It is reset to 0 for every other
        /// symbol.
        /// </summary>
        private long       symbolValue;
        private string     symbolString;
        /// <summary>
        /// Meaningful only while symbolType is Keyword.
        /// </summary>
        private Keyword    keyword;

        // miscellaneous variables
        private CharType[]           charTypeArray = new CharType[256];
        /// <summary>
        /// Maps upper-case enum names to Keyword values. Lookups upper-case the word first, so
        /// keywords match regardless of case.
        /// </summary>
        private Dictionary<string, Keyword> keywords = new Dictionary<string, Keyword>();
        /// <summary>
        /// Buffer for ReadNextWord. Its 64 slots are the maximum identifier length.
        /// </summary>
        private char[]               charArray = new char[64];

        #endregion

        #region LexicalAnalyzer constructor

        /// <summary>
        /// Initializes a new instance of the LexicalAnalyzer class.
        /// </summary>
        public LexicalAnalyzer()
        {
            // initalize character type array
            for (int i = 0; i < this.charTypeArray.Length; i++)
            {
                if ((i >= 'a' && i <= 'z') || (i >= 'A' && i <= 'Z'))
                {
                    this.charTypeArray[i] = CharType.Valid;
                }
                else if (i >= '0' && i <= '9')
                {
                    this.charTypeArray[i] = CharType.Valid;
                }
                else if (i == '_')
                {
                    this.charTypeArray[i] = CharType.Valid;
                }
                else if (i == ' ' || i == '\t')
                {
                    // Blanks end a word and are skipped as filler, but they never form a symbol of
                    // their own.
                    this.charTypeArray[i] = CharType.Valid | CharType.Filler | CharType.Terminator;
                }
                else if (i == ':' || i == ';' || i == ',' || i == '#' || i == '(' || i == ')')
                {
                    // Punctuation ends a word and is also returned as a symbol of its own.
                    this.charTypeArray[i] = CharType.Valid | CharType.Token | CharType.Terminator;
                }
                else
                {
                    // Every other character, including any code above 127, makes ReadNextWord
                    // report an invalid character.
                    this.charTypeArray[i] = CharType.Invalid;
                }
            }

            // initialize keywords dictionary
            for (int i = 0; i < 37; i++)
            {
                // Registers the first 37 Keyword values under their enum names. This relies on
                // those values being numbered 0 to 36 without gaps.
                Keyword k = (Keyword)i;
                this.keywords.Add(k.ToString(), k);
            }
        }
        #endregion

        #region LexicalAnalyzer public properties

        /// <summary>
        /// Gets an indicator value whether an assembly source file is opened for lexical analysis.
        /// </summary>
        public bool IsOpened
        {
            get
            {
                return this.sourceFile != null;
            }
        }

        /// <summary>
        /// Gets the current assembly source line.
        /// </summary>
        public string CurrentLine
        {
            get
            {
                return this.currentLine;
            }
        }

        /// <summary>
        /// Gets the current line number in the assembly source file.
        /// </summary>
        public int LineNumber
        {
            get
            {
                return this.lineNumber;
            }
        }

        /// <summary>
        /// Gets the character pointer position in the current assembly source line.
        /// </summary>
        public int CurrentPos
        {
            get
            {
                return this.currentPos;
            }
        }

        /// <summary>
        /// Gets the identifier type of the current identifier.
        /// </summary>
        public SymbolType SymbolType
        {
            get
            {
                return this.symbolType;
            }
        }

        /// <summary>
        /// Gets the value of the current identifier as a number.
        /// </summary>
        public long SymbolValue
        {
            get
            {
                return this.symbolValue;
            }
        }

        /// <summary>
        /// Gets the value of the current identifier as a string.
        /// </summary>
        public string SymbolString
        {
            get
            {
                return this.symbolString;
            }
        }

        /// <summary>
        /// Gets the keyword value of the current identifier.
        /// </summary>
        public Keyword Keyword
        {
            get
            {
                return this.keyword;
            }
        }

        /// <summary>
        /// Gets an indicator value whether the current identifier is an instruction mnemonic.
        /// </summary>
        public bool IsInstruction
        {
            get
            {
                // Relies on the mnemonics being declared contiguously in the enum, from ADD to
                // CLTI.
                return this.symbolType == SymbolType.Keyword && this.keyword >= Keyword.ADD && this.keyword <= Keyword.CLTI;
            }
        }

        /// <summary>
        /// Gets an indicator value whether the current identifier is an assembler directive.
        /// </summary>
        public bool IsDirective
        {
            get
            {
                return this.symbolType == SymbolType.Keyword && this.keyword == Keyword.DEF;
            }
        }

        #endregion

        #region LexicalAnalyzer public methods

        /// <summary>
        /// Opens an assembly source file for lexical analysis.
        /// </summary>
        /// <param name="filename">Source file name.</param>
        public void Open(string filename)
        {
            // Reopening closes the previous reader first, so only one file is held at a time.
            if (this.sourceFile != null)
            {
                this.sourceFile.Close();
                this.sourceFile = null;
            }

            try
            {
                this.sourceFile = new StreamReader(filename, Encoding.ASCII);
            }
            catch
            {
                // Any failure to open, such as a missing file or a bad path, becomes one general
                // message that names the file.
                throw new Exception("Unable to open the assembly source file '" + filename + "'.");
            }

            // These values are reset and the first line is read, so GetNextSymbol starts at line
            // 1, position 0.
            this.lineNumber = 0;
            this.symbolType = SymbolType.Unknown;
            this.ReadNextLine();
        }

        /// <summary>
        /// Closes an opened assembly source file.
        /// </summary>
        public void Close()
        {
            if (this.sourceFile != null)
            {
                // The field is set to null afterwards, so calling Close again does nothing.
                this.sourceFile.Close();
                this.sourceFile = null;
            }
        }

        /// <summary>
        /// Closes an opened assembly source file.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.Close();
        }

        #endregion

        #region LexicalAnalyzer private methods

        /// <summary>
        /// Generates an error message.
        /// </summary>
        /// <param name="msg">Error message.</param>
        private void ErrorMsg(string msg)
        {
            // create lexical analysis exception
            throw new LexicalAnalyzerException("Error at line " + this.lineNumber.ToString() + ": " + msg);

            // WARNING: this method should be called only within a try..catch block !
        }

        /// <summary>
        /// Checks an character value whether it is a valid character.
        /// </summary>
        /// <param name="ch">Character value.</param>
        /// <returns>True, if the character is a valid character.</returns>
        private bool IsValidCharacter(int ch)
        {
            // Only the low byte of the character indexes the 256-entry table.
            return (this.charTypeArray[ch & 0xff] & CharType.Valid) == CharType.Valid;
        }

        /// <summary>
        /// Checks an character value whether it is a filler character.
        /// </summary>
        /// <param name="ch">Character value.</param>
        /// <returns>True, if the character is a filler character.</returns>
        private bool IsFillerCharacter(int ch)
        {
            return (this.charTypeArray[ch & 0xff] & CharType.Filler) == CharType.Filler;
        }

        /// <summary>
        /// Checks an character value whether it is a token character.
        /// </summary>
        /// <param name="ch">Character value.</param>
        /// <returns>True, if the character is a token character.</returns>
        private bool IsTokenCharacter(int ch)
        {
            return (this.charTypeArray[ch & 0xff] & CharType.Token) == CharType.Token;
        }

        /// <summary>
        /// Checks an character value whether it is an identifier terminator character.
        /// </summary>
        /// <param name="ch">Character value.</param>
        /// <returns>True, if the character is a terminator character.</returns>
        private bool IsTerminatorCharacter(int ch)
        {
            return (this.charTypeArray[ch & 0xff] & CharType.Terminator) == CharType.Terminator;
        }

        /// <summary>
        /// Parses the value of a binary digit substring.
        /// </summary>
        /// <param name="bin">Binary digit string.</param>
        /// <param name="offset">Offset of the substring.</param>
        /// <param name="length">Length of the substring.</param>
        /// <returns>Numeric value of the binary digit substring.</returns>
        private long ParseBinaryNumber(string bin, int offset, int length)
        {
            // Digits are read from the last to the first, so factor holds the current digit's
            // place value. For example, "101" gives 1*1 + 0*2 + 1*4 = 5.
            long value = 0L;
            long factor = 1L;

            if (bin == null)
            {
                throw new ArgumentNullException("bin");
            }

            if (offset < 0 || offset >= bin.Length)
            {
                throw new ArgumentException("Invalid offset value.", "offset");
            }

            if (length < 0 || offset + length > bin.Length)
            {
                throw new ArgumentException("Invalid length value.", "length");
            }

            for (int index = offset + length - 1; index >= offset; index--)
            {
                if (bin[index] != '0' && bin[index] != '1')
                {
                    // ErrorMsg always throws, so an invalid digit is never added to the value.
                    this.ErrorMsg("invalid binary number.");
                }

                value += (bin[index] - '0') * factor;
                factor <<= 1;
            }

            return value;
        }

        /// <summary>
        /// Parses the value of a decimal digit substring.
        /// </summary>
        /// <param name="dec">Decimal digit string.</param>
        /// <param name="offset">Offset of the substring.</param>
        /// <param name="length">Length of the substring.</param>
        /// <returns>Numeric value of the decimal digit substring.</returns>
        private long ParseDecimalNumber(string dec, int offset, int length)
        {
            // Digits are read from right to left. For example, "42" gives 2*1 + 4*10 = 42.
            long value = 0L;
            long factor = 1L;

            if (dec == null)
            {
                throw new ArgumentNullException("dec");
            }

            if (offset < 0 || offset >= dec.Length)
            {
                throw new ArgumentException("Invalid offset value.", "offset");
            }

            if (length < 0 || offset + length > dec.Length)
            {
                throw new ArgumentException("Invalid length value.", "length");
            }

            for (int index = offset + length - 1; index >= offset; index--)
            {
                if (dec[index] < '0' || dec[index] > '9')
                {
                    this.ErrorMsg("invalid decimal number.");
                }

                value += (dec[index] - '0') * factor;
                factor *= 10;
            }

            return value;
        }

        /// <summary>
        /// Parses the value of a hexadecimal digit substring.
        /// </summary>
        /// <param name="hex">Hexadecimal digit string.</param>
        /// <param name="offset">Offset of the substring.</param>
        /// <param name="length">Length of the substring.</param>
        /// <returns>Numeric value of the hexadecimal digit substring.</returns>
        private long ParseHexadecimalNumber(string hex, int offset, int length)
        {
            // Digits are read from right to left, and both letter cases are accepted. For example,
            // "1F" gives 15*1 + 1*16 = 31.
            long value = 0L;
            long factor = 1L;

            if (hex == null)
            {
                throw new ArgumentNullException("hex");
            }

            if (offset < 0 || offset >= hex.Length)
            {
                throw new ArgumentException("Invalid offset value.", "offset");
            }

            if (length < 0 || offset + length > hex.Length)
            {
                throw new ArgumentException("Invalid length value.", "length");
            }

            for (int index = offset + length - 1; index >= offset; index--)
            {
                if (hex[index] >= '0' && hex[index] <= '9')
                {
                    value += (hex[index] - '0') * factor;
                }
                else if (hex[index] >= 'a' && hex[index] <= 'f')
                {
                    value += (hex[index] - 'a' + 10) * factor;
                }
                else if (hex[index] >= 'A' && hex[index] <= 'F')
                {
                    value += (hex[index] - 'A' + 10) * factor;
                }
                else
                {
                    this.ErrorMsg("invalid hexadecimal number.");
                }

                // Each hex digit is worth 4 bits, so the place value is multiplied by 16.
                factor <<= 4;
            }

            return value;
        }

        /// <summary>
        /// Parses the value of a numeric constant.
        /// </summary>
        /// <param name="number">String containing a numeric constant.</param>
        /// <param name="offset">Offset of the numeric constant substring.</param>
        /// <param name="length">Length of the numeric constant substring.</param>
        /// <returns>Numeric value of the numeric constant substring.</returns>
        private long ParseNumber(string number, int offset, int length)
        {
            // A "0b" or "0x" prefix is stripped before the digits are parsed. If the word is only
            // the prefix, the remaining length is 0, so the loop adds nothing and the value is 0.
            if (number.Length > (offset + 2) && number[offset] == '0' && number[offset + 1] == 'b')
            {
                return this.ParseBinaryNumber(number, offset + 2, length - 2);
            }
            else if (number.Length > (offset + 2) && number[offset] == '0' && number[offset + 1] == 'x')
            {
                return this.ParseHexadecimalNumber(number, offset + 2, length - 2);
            }
            else
            {
                // Words without a prefix are treated as decimal. The "0b" and "0x" prefixes are
                // case-sensitive.
                return this.ParseDecimalNumber(number, offset, length);
            }
        }

        #endregion

        #region LexicalAnalyzer source file handling methods

        /// <summary>
        /// Resets the file pointer to the beginning of the assembly source file.
        /// </summary>
        public void ResetFilePointer()
        {
            if (this.sourceFile == null)
            {
                throw new InvalidOperationException("No assembly source file is opened.");
            }

            // reset source file and handling variables
            this.sourceFile.BaseStream.Seek(0L, SeekOrigin.Begin);
            // A new reader drops the old one's buffered text and skips a byte order mark again.
            this.sourceFile = new StreamReader(this.sourceFile.BaseStream, Encoding.ASCII);
            // This resets the position the same way Open does and reloads line 1.
            this.lineNumber = 0;
            this.symbolType = SymbolType.Unknown;
            this.ReadNextLine();
        }

        /// <summary>
        /// Reads the next line of the assembly source file.
        /// </summary>
        public void ReadNextLine()
        {
            if (this.sourceFile == null)
            {
                throw new InvalidOperationException("No assembly source file is opened.");
            }

            // ReadLine returns null at end of file. The line number and position are then left
            // unchanged.
            this.currentLine = this.sourceFile.ReadLine();
            // Clearing the symbol type stops GetNextSymbol from reading another line straight
            // away.
            this.symbolType = SymbolType.Unknown;
            if (this.currentLine != null)
            {
                this.lineNumber++;
                this.currentPos = 0;
            }
        }

        #endregion

        #region LexicalAnalyzer lexical analyzer methods

        /// <summary>
        /// Calculates the length of the next word in the current assembly source line started from the current pointer position.
        /// </summary>
        /// <returns>Word length.</returns>
        private int CalculateNextWordLength()
        {
            // Counts characters up to the next terminator without moving currentPos or checking
            // validity. ParseNumber validates the digits instead.
            int length = 0;  // length of the word
            int index = this.currentPos;
            while (index < this.currentLine.Length)
            {
                // check the current character
                if (this.IsTerminatorCharacter(this.currentLine[index]))
                {
                    // terminator character has been found
                    break;
                }

                // advance to the next character
                index++;
                length++;
            }

            // return with the word length
            return length;
        }

        /// <summary>
        /// Reads the next word in the current assembly source line started from the current pointer position.
        /// </summary>
        /// <returns>Next word in the current assembly source line started from the current pointer position.</returns>
        private string ReadNextWord()
        {
            int length = 0;  // length of the word
            while (this.currentPos < this.currentLine.Length)
            {
                // check the current character
                if (this.IsTerminatorCharacter(this.currentLine[this.currentPos]))
                {
                    // terminator character has been found
                    break;
                }

                // Invalid characters are rejected here. CalculateNextWordLength does no such
                // check.
                if (!this.IsValidCharacter(this.currentLine[this.currentPos]))
                {
                    this.ErrorMsg("invalid character.");
                    break;
                }

                if (length >= this.charArray.Length)
                {
                    // ErrorMsg throws, so the break statements after it are never reached.
                    this.ErrorMsg("identifier is too long.");
                    break;
                }

                // store character in the array
                this.charArray[length] = this.currentLine[this.currentPos];

                // advance to the next character
                this.currentPos++;
                length++;
            }

            // return with the word
            return new string(this.charArray, 0, length);
        }

        /// <summary>
        /// Reads the next lexical symbol in the current assembly source line started from the current pointer position.
        /// </summary>
        /// <param name="skipFillerChars">Indicator value whether filler characters need to be skipped or not.</param>
        public void GetNextSymbol(bool skipFillerChars)
        {
            int length;
            int offset;

            // check source file handling environment
            if (this.sourceFile == null)
            {
                throw new InvalidOperationException("No assembly source file is opened.");
            }

            // check current lexical symbol
            if (this.symbolType == SymbolType.SemiColon || this.symbolType == SymbolType.EndOfLine)
            {
                // read next assembly source line
                this.ReadNextLine();
            }

            // reset lexical symbol related variables
            this.symbolType = SymbolType.Unknown;
            // Every call starts from a blank symbol. Any path that returns early without setting a
            // type leaves it Unknown.
            this.symbolString = "";
            this.symbolValue = 0L;

            // check whether the end of the assambly source file has been reached or not
            if (this.currentLine == null)
            {
                this.symbolType = SymbolType.EndOfFile;
                return;
            }

            if (skipFillerChars)
            {
                // skip filler characters
                while (this.currentPos < this.currentLine.Length)
                {
                    // check the current character
                    if (!this.IsFillerCharacter(this.currentLine[this.currentPos]))
                    {
                        break;
                    }

                    // advance to the next character
                    this.currentPos++;
                }
            }
            else
            {
                // check only for filler characters
                if (this.currentPos < this.currentLine.Length && this.IsFillerCharacter(this.currentLine[this.currentPos]))
                {
                    // advance to the next character
                    this.currentPos++;
                    return;
                }
            }

            // check for end of line
            if (this.currentPos >= this.currentLine.Length)
            {
                this.symbolType = SymbolType.EndOfLine;
                return;
            }

            // parse the assembly source line pointed by the current pointer position
            switch (this.currentLine[this.currentPos])
            {
                case ':':
                    {
                        this.symbolType = SymbolType.Colon;
                        this.symbolString = ":";
                        this.currentPos++;
                        return;
                    }
                case ';':
                    {
                        this.symbolType = SymbolType.SemiColon;
                        // The comment text runs to the end of the line and is kept in the symbol.
                        // currentPos is not advanced, so the next call reads a new line and drops the rest.
                        this.symbolString = this.currentLine.Substring(this.currentPos);
                        return;
                    }
                case ',':
                    {
                        this.symbolType = SymbolType.Comma;
                        this.symbolString = ",";
                        this.currentPos++;
                        return;
                    }
                case '#':
                    {
                        this.symbolType = SymbolType.Sharp;
                        this.symbolString = "#";
                        this.currentPos++;
                        // A '#' at the end of the line is returned as a Sharp symbol on its own.
                        if (this.currentPos >= this.currentLine.Length)
                        {
                            return;
                        }

                        // Scanning falls through with symbolType set to Sharp, so a following
                        // number becomes an immediate value.
                        break;
                    }
                case '(':
                    {
                        this.symbolType = SymbolType.LParenthesis;
                        this.symbolString = "(";
                        this.currentPos++;
                        return;
                    }
                case ')':
                    {
                        this.symbolType = SymbolType.RParenthesis;
                        this.symbolString = ")";
                        this.currentPos++;
                        return;
                    }
            }

            if (this.currentLine[this.currentPos] >= '0' && this.currentLine[this.currentPos] <= '9')
            {
                length = this.CalculateNextWordLength();  // length of the word
                // currentPos is already past the '#', so offset 1 pulls the '#' back into the
                // text. For example, "#0x1F" gives the string "#0x1F" and the value 31.
                offset = this.symbolType == SymbolType.Sharp ? 1 : 0;
                this.symbolType = this.symbolType == SymbolType.Sharp ? SymbolType.ImmediateNumber : SymbolType.Number;
                this.symbolValue = this.ParseNumber(this.currentLine, this.currentPos, length);
                this.symbolString = this.currentLine.Substring(this.currentPos - offset, length + offset);
                this.currentPos += length;
            }
            else
            {
                // check for immediate constant
                if (this.symbolType == SymbolType.Sharp)
                {
                    // If '#' is followed by a non-digit, the Sharp symbol is returned and
                    // currentPos is left on that character.
                    return;
                }

                // read identifier string
                this.symbolString = this.ReadNextWord();
                // An empty word yields an Unknown symbol rather than an error.
                if (this.symbolString.Length == 0)
                {
                    this.symbolType = SymbolType.Unknown;
                    return;
                }

                // check whether the identifer is a keyword or not
                if (this.keywords.TryGetValue(this.symbolString.ToUpper(), out this.keyword))
                {
                    this.symbolType = SymbolType.Keyword;

                    // check for (invalid) label name that is the same as
                    // an instruction mnemonic or assembler directive
                    if (this.currentPos < this.currentLine.Length && this.currentLine[this.currentPos] == ':')
                    {
                        this.currentPos++;
                        this.ErrorMsg("invalid label name '" + this.symbolString + "'.");
                    }
                }
                else
                {
                    this.symbolType = SymbolType.Identifier;

                    // check for label
                    if (this.currentPos < this.currentLine.Length && this.currentLine[this.currentPos] == ':')
                    {
                        // The colon is consumed as part of the label, so no separate Colon symbol
                        // follows it.
                        this.currentPos++;
                        this.symbolType = SymbolType.Label;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the next lexical symbol in the current assembly source line started from the current pointer position
        /// and skips filler characters.
        /// </summary>
        public void GetNextSymbol()
        {
            // This is the normal entry point: blanks before the next symbol are skipped.
            this.GetNextSymbol(true);
        }

        #endregion
    }
}
