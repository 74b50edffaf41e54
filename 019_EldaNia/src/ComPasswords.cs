using System;

using System.Runtime.InteropServices;

namespace EldaNia
{
    #region ComPasswords Class

    /// <summary>
    /// Class to handle all password related Operations
    /// </summary>
    [
        Guid("57528372-6C8F-4751-BB1B-BC9E1848035B"),
        ClassInterface(ClassInterfaceType.None)
    ]
    public class ComPasswords : IPasswords
    {
        #region Public Methods

        /// <summary>
        /// Is the windows password set?
        /// </summary>
        public bool IsWindowsPasswordSet()
        {
            // This calls a static library method directly. No singleton is held, so the class
            // keeps no state.
            return ElviRio.WindowsController.IsWindowsPasswordSet();
        }

        #endregion
    }
    #endregion
}
