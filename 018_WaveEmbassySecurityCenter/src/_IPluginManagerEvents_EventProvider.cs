/*
 * Links to a COM object's event source. The constructor stores the object as a connection point
 * container, and Init then finds the connection point for the event interface and starts an empty
 * list of sink helpers.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Wave.EmbassySecurityCenter
{
	internal sealed partial class _IPluginManagerEvents_EventProvider : _IPluginManagerEvents_Event, IDisposable
	{
		private IConnectionPointContainer		m_ConnectionPointContainer;

		private ArrayList						m_aEventSinkHelpers;

		private IConnectionPoint				m_ConnectionPoint;

		private void Init()
		{
			IConnectionPoint tmp = null;
			Guid IID__IPluginManagerEvents = new Guid(new byte[] { 186, 15, 11, 118, 172, 210, 240, 75, 129, 147, 213, 104, 250, 227, 149, 40 });
			m_ConnectionPointContainer.FindConnectionPoint(ref IID__IPluginManagerEvents, out tmp);
			m_ConnectionPoint = tmp;
			m_aEventSinkHelpers = new ArrayList();
		}

		public _IPluginManagerEvents_EventProvider(object container)
		{
			// The cast queries the object for IConnectionPointContainer and throws
			// InvalidCastException if the object does not support it.
			m_ConnectionPointContainer = (IConnectionPointContainer)container;
		}

		public void Dispose()
		{
			GC.SuppressFinalize(this);
		}
	}
}
