/*
 * Builds the product's program and shared-data folder paths from routines_system's base folders.
 */
namespace bralazo_repair
{
    static class wave_definitions
    {
        public static string appDirWave = System.IO.Path.Combine(routines_system.progDir, "Northwind Security");
        public static string dataDirWave = System.IO.Path.Combine(routines_system.allUser, "Northwind Security");
    }
}
