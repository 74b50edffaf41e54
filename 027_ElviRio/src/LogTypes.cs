namespace ElviRio
{
    /// <summary>The components that log through WLogger, each to its own file.</summary>
    public enum Component
    {
        AM,
        TDM,
        PBM,
        DSM
    }

    /// <summary>The levels a ComponentLogger line is written with.</summary>
    public enum LogLevel
    {
        Junk,
        Info,
        Warning,
        Error
    }
}
