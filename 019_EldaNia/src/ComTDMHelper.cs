/*
 * Lets COM clients ask, through ITDMHelper, whether TDM is initialized, by forwarding that single
 * call to the ElviRio.TDMHelper instance.
 */
using System;

using System.Runtime.InteropServices;

namespace EldaNia
{
    [
        Guid("2DA27B5F-C40A-4a54-8FD8-9189B5E7AAC0"),
        ClassInterface(ClassInterfaceType.None)
    ]
    public class ComTDMHelper : ITDMHelper
    {
        private ElviRio.TDMHelper m_Instance = ElviRio.TDMHelper.Instance;

        public bool TdmInitialized()
        {
            return m_Instance.TdmInitialized();
        }
    }
}
