namespace show_msg
{
    /// <summary>
    /// The program's folder in the user's local application data, where its log is kept.
    /// </summary>
    static class wave_definitions
    {
        public static string dataDirWaveUser = System.IO.Path.Combine(routines_system.userDataDir, "Northwind Security");
    }
}
