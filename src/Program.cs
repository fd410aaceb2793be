namespace MiniRISC_as
{
    using System;

    /// <summary>
    /// Provides the MiniRISC assembler program class.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Implements the assembler message event handler.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="msg">Event argument.</param>
        private static void MessageEventHandler(object sender, string msg)
        {
            Console.WriteLine(msg);
        }

        /// <summary>
        /// Performs the assembly procedure.
        /// </summary>
        /// <param name="args">Array of command line parameters.</param>
        private static void Main(string[] args)
        {
            Console.WriteLine("MiniRISC assembler v2.1");
            Console.WriteLine("Copyright (C) 2011 BELVAVIO, Welnomex Evtatia");
            Console.WriteLine();

            // Exactly one argument, the source file name, is accepted. Anything else prints the
            // usage text and exits.
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: minirisc-as filename.s");
                Console.WriteLine();
                return;
            }

            // The using block disposes the assembler even when assembling throws.
            using (Assembler asm = new Assembler())
            {
                try
                {
                    asm.Message += new Assembler.AssemblerMsgEventHandler(MessageEventHandler);
                    asm.Open(args[0]);
                    asm.Assemble();

                    Console.WriteLine("MiniRISC assembler completed with " + asm.NumOfErrors.ToString() + " error(s).");
                    Console.WriteLine();
                }
                catch (Exception ex)
                {
                    // Any exception, including a failure to open the file, is reported as a single
                    // line, and the error count is not printed.
                    Console.WriteLine("Error: " + ex.Message);
                    Console.WriteLine();
                }
            }
        }
    }
}
