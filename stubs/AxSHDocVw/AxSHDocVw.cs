// Stand-in for the ActiveX wrapper of the Internet Explorer web browser control (AxSHDocVw):
// 014 names the argument type of its DocumentComplete event in a handler that nothing wires up.
namespace AxSHDocVw
{
	public class DWebBrowserEvents2_DocumentCompleteEvent
	{
		public object pDisp;
		public object uRL;

		public DWebBrowserEvents2_DocumentCompleteEvent(object pDisp, object uRL)
		{
			this.pDisp = pDisp;
			this.uRL = uRL;
		}
	}
}
