/*
 * Returns the shared MySettings.Default instance through a static Settings property, so callers
 * reach application settings through one module-level accessor instead of creating their own
 * instance.
 */
namespace show_msg.My
{
    [global::Microsoft.VisualBasic.HideModuleName()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::Microsoft.VisualBasic.CompilerServices.StandardModule()]
    internal static class MySettingsProperty
    {
        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.Settings")]
        internal static global::show_msg.My.MySettings Settings
        {
            get
            {
                return global::show_msg.My.MySettings.Default;
            }
        }
    }
}
