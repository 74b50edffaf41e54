using System;

using System.Runtime.InteropServices;

namespace EldaNia
{
    #region ComPasswords Interface

    /// <summary>
    /// Class to handle all password related Operations
    /// </summary>
    [Guid("AF478D0F-0528-4ca6-BFC6-87E73AD434D5")]
    public interface IPasswords
    {
        #region Public Methods

        /// <summary>
        /// Is the windows password set?
        /// </summary>
        /// <returns>True if password is set</returns>
        bool IsWindowsPasswordSet();
        #endregion
    }
    #endregion
}
