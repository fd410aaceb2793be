namespace MiniRISC_as
{
    using System;

    /// <summary>
    /// Provides lexical analyzer exception class.
    /// </summary>
    public class LexicalAnalyzerException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the LexicalAnalyzerException class.
        /// </summary>
        public LexicalAnalyzerException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the LexicalAnalyzerException class.
        /// </summary>
        /// <param name="message">Error message.</param>
        public LexicalAnalyzerException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the LexicalAnalyzerException class.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="innerException">Reference to the inner exception.</param>
        public LexicalAnalyzerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
