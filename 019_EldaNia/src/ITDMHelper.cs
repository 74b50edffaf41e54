/*
 * Declares the one-method COM contract that ComTDMHelper implements.
 */
using System;

using System.Runtime.InteropServices;

namespace EldaNia
{
    [Guid("35CD0AC9-50CF-4523-B25C-8521BFA5FF67")]
    public interface ITDMHelper
    {
        bool TdmInitialized();
    }
}
