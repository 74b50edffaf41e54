namespace Helper
{
    /// <summary>
    /// The report a drive operation returns: the cause of its failure and what it was doing
    /// (the context), or NoError. A value type, so each EmptyReport is a fresh report.
    /// </summary>
    public struct ErrorHandler
    {
        public SEDErrorCause Cause;
        public string Context;

        public static ErrorHandler EmptyReport
        {
            get { return new ErrorHandler(); }
        }

        public void GenerateSEDError(SEDErrorCause cause)
        {
            GenerateSEDError(cause, null);
        }

        public void GenerateSEDError(SEDErrorCause cause, string context)
        {
            Cause = cause;
            Context = context;
        }

        public bool IsEmpty()
        {
            return Cause == SEDErrorCause.NoError;
        }

        public override string ToString()
        {
            return Context == null ? Cause.ToString() : Cause + " (" + Context + ")";
        }
    }
}
