/*
 * Writes each assembly source to its own temporary folder and runs it in one of two ways. One way
 * invokes the program's entry point and captures the console; the other drives the Assembler class
 * directly and collects its Message events. The asserts check the exact .hex words, the text and
 * order of the error messages, and that no .hex file appears when any error was found.
 */
namespace MiniRISC_as.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Xunit;

    /// <summary>
    /// Tests the assembler through the program's entry point and through the Assembler class.
    /// The tests of one class run one after another, so the captured console is not shared.
    /// </summary>
    public class AssemblerTests
    {
        #region Helpers

        /// <summary>
        /// Writes a source file into a new temporary folder.
        /// </summary>
        /// <param name="source">Assembly source text.</param>
        /// <returns>Path of the source file.</returns>
        private static string WriteSource(string source)
        {
            // A new GUID folder per call keeps each test's .hex file, written next to test.s,
            // apart from any other run, so File.Exists checks see only this test's output.
            string folder = Path.Combine(Path.GetTempPath(), "minirisc-as-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "test.s");
            File.WriteAllText(path, source);
            return path;
        }

        /// <summary>
        /// Runs the program's entry point and captures what it prints.
        /// </summary>
        /// <param name="args">Command line parameters.</param>
        /// <returns>Printed lines.</returns>
        private static string[] Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The args array is wrapped in an object array so reflection passes the whole
                // string array as the single parameter instead of spreading its items.
                typeof(Assembler).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring in finally keeps later tests from writing into this StringWriter when
                // the entry point throws.
                Console.SetOut(console);
            }

            // Printed text ending in a newline leaves an empty last item, so callers look lines up
            // with Contains or by index.
            return output.ToString().Split(Environment.NewLine);
        }

        /// <summary>
        /// Assembles a source through the Assembler class as the program joins it.
        /// </summary>
        /// <param name="source">Assembly source text.</param>
        /// <param name="messages">Reported messages.</param>
        /// <returns>Lines of the .hex file, or null when none was written.</returns>
        private static string[] Assemble(string source, List<string> messages)
        {
            string path = WriteSource(source);
            using (Assembler asm = new Assembler())
            {
                asm.Message += (sender, msg) => messages.Add(msg);
                asm.Open(path);
                asm.Assemble();
                // Assemble counts an error in the same branch that raises Message, so with a
                // handler attached the two counts must match.
                Assert.Equal(messages.Count, asm.NumOfErrors);
            }

            string hex = Path.ChangeExtension(path, ".hex");
            // Assemble writes the .hex file only when no error was counted, so null here means the
            // source had errors.
            return File.Exists(hex) ? File.ReadAllLines(hex) : null;
        }

        #endregion

        #region Jobs

        [Fact]
        public void GoodSourceWritesHexFile()
        {
            // Traced: start is address 0; mov r1,#0x2A is FormA(0xC,1,0x2A)=C12A; jsr is
            // JSR-JMP=9, so FormB(9,0xB,6)=F9B6; clti is 15, giving BF00; jmp start gives B000.
            string path = WriteSource("start: mov r1, #0x2A\n  jsr (r6) ; call\n  clti\n  jmp start\n");

            string[] lines = Run(path);

            Assert.Equal("MiniRISC assembler v2.1", lines[0]);
            Assert.Contains("MiniRISC assembler completed with 0 error(s).", lines);
            Assert.Equal(new[] { "C12A", "F9B6", "BF00", "B000" }, File.ReadAllLines(Path.ChangeExtension(path, ".hex")));
        }

        [Fact]
        public void BadSourceReportsEachErrorAndWritesNothing()
        {
            string path = WriteSource("nop\nmov r1, #0b12\nnop\njmp nowhere\nadd r1, (r2)\nnop\n");

            string[] lines = Run(path);

            Assert.Equal(
                new[] { "Error at line 2: invalid binary number.", "Error at line 5: invalid operands for 'add'.", "Error at line 4: undefined name 'nowhere'." },
                Array.FindAll(lines, line => line.StartsWith("Error at line ")));
            Assert.Contains("MiniRISC assembler completed with 3 error(s).", lines);
            Assert.False(File.Exists(Path.ChangeExtension(path, ".hex")));
        }

        [Fact]
        public void WrongArgumentCountPrintsUsage()
        {
            // Run() with no parameters passes an empty array, which covers the zero-argument case.
            Assert.Contains("Usage: minirisc-as filename.s", Run());
            Assert.Contains("Usage: minirisc-as filename.s", Run("a.s", "b.s"));
        }

        [Fact]
        public void MissingSourcePrintsOpenError()
        {
            Assert.Contains("Error: Unable to open the assembly source file 'missing.s'.", Run("missing.s"));
        }

        #endregion

        #region Rules

        [Theory]
        [InlineData("cmp r1, #5", "A105")]
        [InlineData("tst r2, r3", "F283")]
        [InlineData("MOV R15, #255", "CFFF")]
        [InlineData("mov r1, r2", "F1C2")]
        [InlineData("mov r7, 0x40", "D740")]
        [InlineData("mov r7, (r8)", "F7D8")]
        [InlineData("mov 0x40, r7", "9740")]
        [InlineData("mov (r3), r4", "F493")]
        [InlineData("swp r9", "7900")]
        [InlineData("asr r5", "F579")]
        [InlineData("jnz 0x10", "B210")]
        [InlineData("jsr (r6)", "F9B6")]
        [InlineData("rts", "BA00")]
        public void EachOperandFormGivesItsWord(string line, string word)
        {
            List<string> messages = new List<string>();

            // Example: cmp is Keyword 4, AluOpcodes[4]=0xA, so FormA(0xA,1,5)=A105. mov 0x40,r7
            // has the form "ar", which swaps its operands into FormA(0x9,7,0x40)=9740. asr is
            // SL0+4, so ShiftCodes[4]=9 gives F579.
            Assert.Equal(new[] { word }, Assemble(line + "\n", messages));
        }

        [Fact]
        public void NamesAndNumberBasesGiveTheirValues()
        {
            string source =
                "        DEF N 0b101\n" +
                "        mov r1, #N\n" +
                "        mov r2, N\n" +
                "        jmp end\n" +
                "        mov r3, #end\n" +
                "end:\n" +
                "        add r4, #10\n" +
                "        add r4, #0x0a\n" +
                "        add r4, #0b1010\n";
            List<string> messages = new List<string>();

            // DEF adds no word, so the words take addresses 0 to 3 and end is 4; jmp end gives
            // B004 and #end gives C304. N=0b101=5 yields C105 as a constant and D205 as an
            // address, and 10, 0x0a and 0b1010 each encode as add r4 to 040A.
            Assert.Equal(new[] { "C105", "D205", "B004", "C304", "040A", "040A", "040A" }, Assemble(source, messages));
        }

        [Theory]
        [InlineData("foo\n", "Error at line 1: unexpected symbol 'foo'.")]
        [InlineData("x: def y 1\n", "Error at line 1: unexpected symbol 'def'.")]
        [InlineData("add r1,\n", "Error at line 1: unexpected end of line.")]
        [InlineData("mov #1, r1\n", "Error at line 1: invalid operands for 'mov'.")]
        [InlineData("mov r1, #x\n", "Error at line 1: undefined name 'x'.")]
        [InlineData("x: nop\nDEF x 1\n", "Error at line 2: name 'x' is defined twice.")]
        [InlineData("swp r16\n", "Error at line 1: invalid register 'r16'.")]
        [InlineData("jmp 256\n", "Error at line 1: value 256 is out of range 0..255.")]
        [InlineData("DEF x 300\n", "Error at line 1: value 300 is out of range 0..255.")]
        [InlineData("mov r1, #0b2\n", "Error at line 1: invalid binary number.")]
        [InlineData("mov r1, #0x1G\n", "Error at line 1: invalid hexadecimal number.")]
        [InlineData("mov r1, #1a\n", "Error at line 1: invalid decimal number.")]
        [InlineData("mov r1, $\n", "Error at line 1: invalid character.")]
        [InlineData("add: nop\n", "Error at line 1: invalid label name 'add'.")]
        [InlineData("jmp a23456789012345678901234567890123456789012345678901234567890123456\n", "Error at line 1: identifier is too long.")]
        public void EachErrorIsReportedOnce(string source, string error)
        {
            List<string> messages = new List<string>();

            // The appended nop shows that parsing goes on from the next line after an error. A
            // single message shows that the line reported in pass 1 is not reported again in pass
            // 2.
            Assert.Null(Assemble(source + "nop\n", messages));
            Assert.Equal(new[] { error }, messages);
        }

        [Fact]
        public void LabelPastAddress255IsOutOfRange()
        {
            string source = "jmp last\n" + string.Concat(System.Linq.Enumerable.Repeat("nop\n", 255)) + "last: nop\n";
            List<string> messages = new List<string>();

            Assert.Null(Assemble(source, messages));
            Assert.Equal(new[] { "Error at line 1: value 256 is out of range 0..255." }, messages);
        }

        [Fact]
        public void LexerRewindsToLineOneAndEndsAnEmptyLine()
        {
            // The leading U+FEFF is written as the file's first character, and the asserts require
            // the first line to read as an empty line ending in EndOfLine.
            string path = WriteSource("\uFEFF\nnop\n");
            using (LexicalAnalyzer lexer = new LexicalAnalyzer())
            {
                lexer.Open(path);
                lexer.GetNextSymbol(false);
                Assert.Equal(SymbolType.EndOfLine, lexer.SymbolType);

                lexer.ResetFilePointer();
                Assert.Equal(1, lexer.LineNumber);
                Assert.Equal("", lexer.CurrentLine);
            }
        }

        #endregion
    }
}
