#pragma warning disable 1591

namespace BraneFen
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Collections;
    internal sealed partial class _IVTApiWrapperEvents_EventProvider : _IVTApiWrapperEvents_Event, IDisposable
    {
        /// <summary>
        /// Set by casting the object passed to the constructor; Init asks it for the connection
        /// point.
        /// </summary>
        private IConnectionPointContainer m_ConnectionPointContainer;
        private ArrayList m_aEventSinkHelpers;
        private IConnectionPoint m_ConnectionPoint;
        /// <summary>
        /// Looks up the connection point and creates an empty sink list. The constructor does not
        /// call it, so both fields stay null until Init runs.
        /// </summary>
        private void Init()
        {
            IConnectionPoint connectionPoint = null;
            // Identifier of the outgoing event interface, built from its 16-byte form.
            Guid _IVTApiWrapperEvents_Guid = new Guid(new Byte[16] { 0xF7, 0xD2, 0x5F, 0xC2, 0x08, 0x6D, 0xBF, 0x41, 0xA3, 0x7E, 0xF0, 0xB5, 0xA9, 0x1C, 0xFD, 0x95 });
            m_ConnectionPointContainer.FindConnectionPoint(ref _IVTApiWrapperEvents_Guid, out connectionPoint);
            m_ConnectionPoint = connectionPoint;
            m_aEventSinkHelpers = new ArrayList();
        }
        public _IVTApiWrapperEvents_EventProvider(Object RCWObj)
        {
            // Throws InvalidCastException if the object does not support connection points.
            m_ConnectionPointContainer = (IConnectionPointContainer)RCWObj;
        }
        public void Dispose()
        {
            Dispose(true);
            // Disposal has already run, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }
    }
}
#pragma warning restore 1591
