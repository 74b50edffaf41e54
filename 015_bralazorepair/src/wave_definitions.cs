namespace bralazo_repair
{
    /// <summary>
    /// Built from routines_system folders, whose static fields initialize on their first access.
    /// </summary>
    static class wave_definitions
    {
        public static string appDirWave = routines_system.progDir + @"\Northwind Security";
        public static string dataDirWave = routines_system.allUser + @"\Northwind Security";
    }
}
