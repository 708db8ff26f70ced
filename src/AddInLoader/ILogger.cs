namespace AddInLoader
{
    internal interface ILogger
    {
        /// <summary>
        /// Used to write a comment in journal
        /// </summary>
        /// <param name="message">Message to write</param>
        internal void WriteComment(string message);

        /// <summary>
        /// Used to report a warning
        /// </summary>
        /// <param name="warningMessage">Warning message</param>
        internal void ReportWarning(string warningMessage);


        /// <summary>
        /// Used to report an error
        /// </summary>
        /// <param name="errorMessage">Error message</param>
        internal void ReportError(string errorMessage);
    }
}
