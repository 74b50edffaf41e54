/*
 * Declares the managed side of a COM component for a setup wizard: dual interfaces for a step
 * manager, step information, initialization status and system state, plus creatable classes whose
 * bodiless methods the runtime forwards to the COM object. A caller creates
 * SetupWizardManagerClass, InitStatusClass or SystemStateClass with new, then calls through the
 * class or a cast interface. The runtime marshals arguments and results, and turns a failing
 * HRESULT into an exception. For events, the provider wraps the COM object's
 * IConnectionPointContainer, looks up one connection point and creates an empty sink-helper list;
 * each sink helper carries an int cookie field. Warning 1591 (missing XML doc comment) is switched
 * off here and restored at the end.
 */
#pragma warning disable 1591

namespace Wave.EmbassySecuritySetup
{
    using System;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// FHidden keeps this type out of type-library browsing views. ClassInterfaceType.None means
    /// COM clients see only the _ISetupWizardManagerEvents interface it implements, not a generated
    /// class interface. The class is sealed and its constructor is internal, so only code in this
    /// assembly can create one.
    /// </summary>
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class _ISetupWizardManagerEvents_SinkHelper : _ISetupWizardManagerEvents {
        
        /// <summary>
        /// Public and writable so other code can record a connection cookie here. Its int type
        /// matches the cookie IConnectionPoint.Advise hands out and Unadvise takes back. The only
        /// assignment in this class is the 0 set by the constructor.
        /// </summary>
        public int m_dwCookie;
        
        /// <summary>
        /// Sets the cookie to zero so a new helper starts with no recorded cookie value.
        /// </summary>
        internal _ISetupWizardManagerEvents_SinkHelper() {
            // Zero is also the default for an int field, so a fresh helper reads 0 until some
            // caller stores another value.
            this.m_dwCookie = 0;
        }
    }
    
    internal sealed partial class _ISetupWizardManagerEvents_EventProvider : _ISetupWizardManagerEvents_Event, System.IDisposable {
        
        /// <summary>
        /// Set once by the constructor and read by Init. Holding it keeps the wrapped COM object
        /// referenced for as long as the provider lives.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;

        /// <summary>
        /// Null until Init runs, and replaced by a new empty ArrayList on each Init call. Any code
        /// that reads it must run after Init.
        /// </summary>
        private System.Collections.ArrayList m_aEventSinkHelpers;

        /// <summary>
        /// Null until Init stores the result of FindConnectionPoint. It stays null if the
        /// constructor ran but Init did not.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

        /// <summary>
        /// Looks up one outgoing connection point on the wrapped object and prepares an empty sink
        /// list. It must follow the constructor because it dereferences m_ConnectionPointContainer.
        /// If the constructor received null, the failure surfaces here as a NullReferenceException.
        /// </summary>
        private void Init() {
            // The null start value is overwritten through the out parameter of the next call.
            System.Runtime.InteropServices.ComTypes.IConnectionPoint pCP = null;
            // Guid(byte[]) needs exactly 16 bytes. It reads the first four as a little-endian int
            // and the next two pairs as little-endian shorts, and copies the last eight in order.
            // So the array is not the byte-for-byte text form of the interface ID. The Guid is
            // rebuilt on every Init call.
            System.Guid tmpGuid = new System.Guid(new byte[] { 228, 178, 157, 75, 12, 8, 177, 66, 173, 28, 87, 244, 129, 159, 22, 27 });
            // The IID goes by ref to match the COM signature. This managed declaration returns
            // void, so a failing HRESULT (for example, no connection point for that IID) is thrown
            // as an exception. In that case the two assignments below never run and both fields
            // keep their earlier values.
            this.m_ConnectionPointContainer.FindConnectionPoint(ref tmpGuid, out pCP);
            this.m_ConnectionPoint = pCP;
            // Each Init call makes a new list, so calling Init twice discards whatever the
            // previous list held.
            this.m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        /// <summary>
        /// Only stores the container; it does not call Init, so no connection point is looked up
        /// yet. Casting an RCW performs a QueryInterface for IConnectionPointContainer and throws
        /// InvalidCastException if the COM object lacks it. A null argument casts to null without
        /// error and fails later, in Init.
        /// </summary>
        public _ISetupWizardManagerEvents_EventProvider(System.Object RCWObj) {
            this.m_ConnectionPointContainer = ((System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)(RCWObj));
        }

        /// <summary>
        /// Runs the Finalize cleanup at once, then SuppressFinalize stops the garbage collector
        /// from running the finalizer again later, so cleanup happens once when Dispose is called.
        /// If Finalize throws, SuppressFinalize is skipped and the finalizer can still run later.
        /// </summary>
        public void Dispose() {
            this.Finalize();
            System.GC.SuppressFinalize(this);
        }
    }
    
    /// <summary>
    /// ComImport with this GUID lets the runtime QueryInterface the COM object for the interface.
    /// FDual|FDispatchable describes a dual interface. Calls bind through the vtable in declaration
    /// order after IDispatch's slots, while late-bound callers use the DispIds. Reordering, adding
    /// or removing members shifts the slots and breaks calls.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("FD3A5BB7-63C1-4810-BCF5-926BC2E8E7B2")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDual | System.Runtime.InteropServices.TypeLibTypeFlags.FNonExtensible | System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    public interface IInitializationStatus {
        
        /// <summary>
        /// A bool return on a COM interface method marshals as VARIANT_BOOL by default. Because
        /// PreserveSig is not set, the value comes from the method's retval, and a failing HRESULT
        /// is thrown rather than returned.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        bool IsInitialized();

        /// <summary>
        /// DispId 2 must stay equal to the id the COM type uses for this method, or late-bound
        /// calls reach the wrong member. Its vtable slot is fixed by being the second declared
        /// method.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        bool IsReinitializationPossible();
    }
    
    /// <summary>
    /// Declares twenty-five methods with DispIds 1 to 25 in declaration order. Each vtable slot is
    /// the method's position, so inserting, deleting or moving a member breaks every call that
    /// follows it. SetupWizardManagerClass repeats the same list in the same order.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("92309A0D-38ED-4057-9406-1444D3DE6AAC")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDual | System.Runtime.InteropServices.TypeLibTypeFlags.FNonExtensible | System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    public interface ISetupWizardManager {
        
        /// <summary>
        /// A ref object with UnmanagedType.Struct travels as a VARIANT passed by reference. With In
        /// and Out, the caller's object is converted in, and whatever the COM side writes back
        /// replaces the caller's variable. After the call the variable may hold a different object
        /// or type.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int RegisterStep([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object pStepInfo);

        /// <summary>
        /// Same VARIANT-by-reference pattern as RegisterStep. The object is converted according to
        /// its runtime type (a managed array becomes a SAFEARRAY, for instance), and the value
        /// written back is converted again on return.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int SortSteps([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object pStepArray);
        
        /// <summary>
        /// The int comes from the retval. A failing HRESULT throws instead of producing a count.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int GetStepCount();

        /// <summary>
        /// The returned BSTR is copied into a managed string and then freed by the marshaler. A
        /// null BSTR arrives as a null string, so callers should expect null as well as text.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string GetStepTitle([System.Runtime.InteropServices.In()] int nIndex);

        /// <summary>
        /// In on a by-value int is already the default direction, so the attribute changes nothing
        /// for nIndex.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(5)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string GetStepOperation([System.Runtime.InteropServices.In()] int nIndex);
        
        /// <summary>
        /// Shares its name with IStepInfo.GetStepStatus() but takes an index. In
        /// SetupWizardManagerClass the two are overloads told apart only by this parameter.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(6)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int GetStepStatus([System.Runtime.InteropServices.In()] int nIndex);
        
        /// <summary>
        /// Takes no arguments and returns an int retval. Like the others, a failing HRESULT becomes
        /// an exception.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(7)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int TestRegisterSteps();
        
        /// <summary>
        /// The string goes to COM as a BSTR by reference. Because the parameter is marked In only,
        /// the marshaler is not told to copy a changed value back into the caller's variable.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(8)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int GetNumber([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] ref string pbstrId);
        
        /// <summary>
        /// Takes a string id instead of an index. The managed string is copied into a fresh BSTR
        /// for the call and freed afterwards, so the COM side gets only a temporary copy.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(9)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string GetOperation([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrId);

        /// <summary>
        /// Returns a BSTR copied into a managed string. A null result arrives as null.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(10)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string GetStepId([System.Runtime.InteropServices.In()] int nIndex);
        
        /// <summary>
        /// Index-based, with an int result taken from the retval.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(11)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int GetStepNumber([System.Runtime.InteropServices.In()] int nIndex);
        
        /// <summary>
        /// Returns int rather than bool, so callers must decide for themselves which values mean
        /// yes.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(12)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int NeedWizardToRun();
        
        /// <summary>
        /// Index-based counterpart of GetDescription1, which takes a string id instead.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(13)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string GetStepDescription1([System.Runtime.InteropServices.In()] int nIndex);

        /// <summary>
        /// The id is marshaled in as a temporary BSTR, as in GetOperation.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(14)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string GetDescription1([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrId);
        
        /// <summary>
        /// Index-based counterpart of GetDescription2.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(15)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string GetStepDescription2([System.Runtime.InteropServices.In()] int nIndex);
        
        /// <summary>
        /// String-keyed lookup, marshaled the same way as GetDescription1.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(16)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string GetDescription2([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrId);
        
        /// <summary>
        /// Returns a BSTR as a managed string. The same name without a parameter exists on
        /// IStepInfo.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(17)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string GetStepStatusXmlString([System.Runtime.InteropServices.In()] int nIndex);
        
        /// <summary>
        /// Returns void, so there is no retval. A failing HRESULT is still thrown as an exception.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(18)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void RegisterWizardMode([System.Runtime.InteropServices.In()] int nMode);
        
        /// <summary>
        /// Takes the same int nMode shape as RegisterWizardMode.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(19)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void FlagWizardComplete([System.Runtime.InteropServices.In()] int nMode);
        
        /// <summary>
        /// Mirrors FlagWizardComplete with the same parameter.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(20)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void FlagWizardIncomplete([System.Runtime.InteropServices.In()] int nMode);
        
        /// <summary>
        /// Returns the bool directly. ISystemState.IsTpmEnabled instead writes its answer into a
        /// ref bool, so the two are not interchangeable in code.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(21)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        bool IsTpmEnabled();
        
        /// <summary>
        /// Same In/Out VARIANT-by-reference marshaling as RegisterStep, so the caller's variable
        /// may be replaced on return.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(22)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int IsStepToBeExcluded([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object pStepInfo);
        
        /// <summary>
        /// Takes no arguments and returns nothing; its only result is an exception on failure.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(23)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void FlagTpmDisabledWarned();
        
        /// <summary>
        /// Paired with FlagTpmDisabledWarned, with the same empty signature.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(24)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void FlagTpmDisabledNotWarned();
        
        /// <summary>
        /// Returns VARIANT_BOOL as a managed bool.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(25)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        bool IsUserWarnedTpmDisabled();
    }
    
    /// <summary>
    /// Three members with DispIds 1 to 3. As with the other dual interfaces, declaration order
    /// fixes the vtable slots.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("8458DC61-72A0-42F3-9C94-AD4812692887")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDual | System.Runtime.InteropServices.TypeLibTypeFlags.FNonExtensible | System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    public interface IStepInfo {
        
        /// <summary>
        /// Parameterless form; the step-manager version takes an index.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int GetStepStatus();
        
        /// <summary>
        /// The BSTR result is copied to a managed string and freed. Null stays null.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string GetStepStatusXmlString();
        
        /// <summary>
        /// VARIANT by reference, marked In only, so the marshaler is not told to copy a changed
        /// value back to the caller.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int IsStepToBeHidden([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object pSystemState);
    }
    
    /// <summary>
    /// ComImport class whose GUID is the CLSID. new creates the COM object and returns a
    /// runtime-callable wrapper. ComSourceInterfaces takes a list of event interface names
    /// separated by \0 and ended by a double \0. ClassInterfaceType.None means no extra class
    /// interface is generated.
    /// </summary>
    [System.Runtime.InteropServices.Guid("C14D7ABB-AC1F-4AF5-86A8-3B121B40F40C")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FCanCreate)]
    [System.Runtime.InteropServices.ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces("Wave.EmbassySecuritySetup._ISetupWizardManagerEvents\0\0")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    public class SetupWizardManagerClass : ISetupWizardManager, SetupWizardManager, _ISetupWizardManagerEvents_Event, IStepInfo {
        
        /// <summary>
        /// Class members are virtual extern with no body. The runtime sends each call to the COM
        /// object through the interface that declares the matching method, so signatures here must
        /// match the interface declarations exactly.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern int RegisterStep([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object pStepInfo);

        /// <summary>
        /// Same In/Out VARIANT marshaling as ISetupWizardManager.SortSteps.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern int SortSteps([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object pStepArray);
        
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern int GetStepCount();
        
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public virtual extern string GetStepTitle([System.Runtime.InteropServices.In()] int nIndex);
        
        [System.Runtime.InteropServices.DispIdAttribute(5)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public virtual extern string GetStepOperation([System.Runtime.InteropServices.In()] int nIndex);
        
        /// <summary>
        /// This overload is the index-taking one. The parameterless overload further down belongs
        /// to IStepInfo.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(6)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern int GetStepStatus([System.Runtime.InteropServices.In()] int nIndex);
        
        [System.Runtime.InteropServices.DispIdAttribute(7)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern int TestRegisterSteps();
        
        /// <summary>
        /// Keeps the In-only by-reference BSTR marshaling of the interface declaration.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(8)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern int GetNumber([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] ref string pbstrId);
        
        [System.Runtime.InteropServices.DispIdAttribute(9)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public virtual extern string GetOperation([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrId);
        
        [System.Runtime.InteropServices.DispIdAttribute(10)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public virtual extern string GetStepId([System.Runtime.InteropServices.In()] int nIndex);
        
        [System.Runtime.InteropServices.DispIdAttribute(11)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern int GetStepNumber([System.Runtime.InteropServices.In()] int nIndex);
        
        /// <summary>
        /// Int result, matching the interface; a caller gets no bool here.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(12)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern int NeedWizardToRun();
        
        [System.Runtime.InteropServices.DispIdAttribute(13)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public virtual extern string GetStepDescription1([System.Runtime.InteropServices.In()] int nIndex);
        
        [System.Runtime.InteropServices.DispIdAttribute(14)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public virtual extern string GetDescription1([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrId);
        
        [System.Runtime.InteropServices.DispIdAttribute(15)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public virtual extern string GetStepDescription2([System.Runtime.InteropServices.In()] int nIndex);
        
        [System.Runtime.InteropServices.DispIdAttribute(16)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public virtual extern string GetDescription2([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrId);
        
        [System.Runtime.InteropServices.DispIdAttribute(17)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public virtual extern string GetStepStatusXmlString([System.Runtime.InteropServices.In()] int nIndex);
        
        /// <summary>
        /// Void member; failure still throws.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(18)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void RegisterWizardMode([System.Runtime.InteropServices.In()] int nMode);
        
        [System.Runtime.InteropServices.DispIdAttribute(19)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void FlagWizardComplete([System.Runtime.InteropServices.In()] int nMode);
        
        [System.Runtime.InteropServices.DispIdAttribute(20)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void FlagWizardIncomplete([System.Runtime.InteropServices.In()] int nMode);
        
        [System.Runtime.InteropServices.DispIdAttribute(21)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern bool IsTpmEnabled();
        
        /// <summary>
        /// The caller's object may be replaced when the call returns.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(22)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern int IsStepToBeExcluded([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object pStepInfo);
        
        [System.Runtime.InteropServices.DispIdAttribute(23)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void FlagTpmDisabledWarned();
        
        [System.Runtime.InteropServices.DispIdAttribute(24)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void FlagTpmDisabledNotWarned();
        
        [System.Runtime.InteropServices.DispIdAttribute(25)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern bool IsUserWarnedTpmDisabled();
        
        /// <summary>
        /// Unlike the members above it, this one has no DispId. It and the next two implement
        /// IStepInfo, whose interface declares DispIds 1 to 3 for them.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern int GetStepStatus();
        
        /// <summary>
        /// Parameterless overload beside the index-taking GetStepStatusXmlString above.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public virtual extern string GetStepStatusXmlString();
        
        /// <summary>
        /// In-only VARIANT by reference, matching IStepInfo.IsStepToBeHidden.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern int IsStepToBeHidden([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object pSystemState);
    }
    
    /// <summary>
    /// Eleven members with DispIds 1 to 11. The queries return void and write their answer into a
    /// ref bool; the setters take the new value by value. Declaration order fixes the vtable slots,
    /// as on the other interfaces.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("F8959CAA-A2DD-433B-94D5-05FB7BE96C6F")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDual | System.Runtime.InteropServices.TypeLibTypeFlags.FNonExtensible | System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    public interface ISystemState {
        
        /// <summary>
        /// The caller must pass an assignable bool variable. Its value goes in, and the value after
        /// the call is copied back, marshaled as VARIANT_BOOL by default. A failing HRESULT throws
        /// before the variable is updated.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void IsPlatformSetupRequested(ref bool pbResult);
        
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void IsUserSetupRequested(ref bool pbResult);
        
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void IsUserAdmin(ref bool pbResult);
        
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void IsTpmEnabled(ref bool pbResult);
        
        [System.Runtime.InteropServices.DispIdAttribute(5)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void IsTpmOwned(ref bool pbResult);
        
        /// <summary>
        /// Takes a plain int. Nothing here limits which values are passed.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(6)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void SetSetupMode([System.Runtime.InteropServices.In()] int lSetupMode);
        
        /// <summary>
        /// Setter paired with the IsUserAdmin query.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(7)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void SetUserAdmin([System.Runtime.InteropServices.In()] bool bUserAdmin);
        
        [System.Runtime.InteropServices.DispIdAttribute(8)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void SetTpmOwned([System.Runtime.InteropServices.In()] bool bTpmOwned);
        
        [System.Runtime.InteropServices.DispIdAttribute(9)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void SetTpmEnabled([System.Runtime.InteropServices.In()] bool bTpmEnabled);
        
        /// <summary>
        /// Query in the same ref-bool style as IsTpmOwned.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(10)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void IsTpmLocallyManaged(ref bool pbResult);
        
        [System.Runtime.InteropServices.DispIdAttribute(11)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void SetTpmLocallyManaged([System.Runtime.InteropServices.In()] bool bTpmLocallyManaged);
    }
    
    /// <summary>
    /// Abstract and holding only constants, so it cannot be instantiated. Because the values are
    /// const, they are copied into calling assemblies at compile time, and changing one requires
    /// those callers to be rebuilt.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("2C373BF7-C6E6-4D85-BFDC-60FF68E353EF")]
    public abstract class WizardManagerModule {
        
        /// <summary>
        /// Value 0; the other two constants are 1 and 2.
        /// </summary>
        public const int WIZ_MODE_ALL = 0;
        
        public const int WIZ_MODE_PLATFORM = 1;
        
        public const int WIZ_MODE_USER = 2;
    }
    
    /// <summary>
    /// Creatable COM class for IInitializationStatus. new creates the COM object from this CLSID
    /// and returns its wrapper.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("CDB1510D-0920-4D5E-917F-0C3257834F74")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FCanCreate)]
    [System.Runtime.InteropServices.ClassInterface(ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComImportAttribute()]
    public class InitStatusClass : IInitializationStatus, InitStatus {
        
        /// <summary>
        /// Virtual extern with no body; the call is forwarded through IInitializationStatus with
        /// the same VARIANT_BOOL marshaling.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern bool IsInitialized();
        
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern bool IsReinitializationPossible();
    }
    
    /// <summary>
    /// Creatable COM class for ISystemState, created with new in the same way as the other two
    /// classes.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("11F146C8-C21C-427A-A79D-F036BFDFC1FC")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FCanCreate)]
    [System.Runtime.InteropServices.ClassInterface(ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComImportAttribute()]
    public class SystemStateClass : ISystemState, SystemState {
        
        /// <summary>
        /// Writes its answer into the caller's variable and returns nothing itself.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void IsPlatformSetupRequested(ref bool pbResult);
        
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void IsUserSetupRequested(ref bool pbResult);
        
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void IsUserAdmin(ref bool pbResult);
        
        /// <summary>
        /// Same name as SetupWizardManagerClass.IsTpmEnabled but a different shape: here the bool
        /// comes back through the ref parameter.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void IsTpmEnabled(ref bool pbResult);
        
        [System.Runtime.InteropServices.DispIdAttribute(5)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void IsTpmOwned(ref bool pbResult);
        
        /// <summary>
        /// Forwarded to ISystemState.SetSetupMode with the int passed by value.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(6)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void SetSetupMode([System.Runtime.InteropServices.In()] int lSetupMode);
        
        [System.Runtime.InteropServices.DispIdAttribute(7)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void SetUserAdmin([System.Runtime.InteropServices.In()] bool bUserAdmin);
        
        [System.Runtime.InteropServices.DispIdAttribute(8)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void SetTpmOwned([System.Runtime.InteropServices.In()] bool bTpmOwned);
        
        [System.Runtime.InteropServices.DispIdAttribute(9)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void SetTpmEnabled([System.Runtime.InteropServices.In()] bool bTpmEnabled);
        
        /// <summary>
        /// Query in the ref-bool style; the paired setter follows.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(10)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void IsTpmLocallyManaged(ref bool pbResult);
        
        /// <summary>
        /// Last member. Its order must match ISystemState for the forwarded call to reach the right
        /// slot.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(11)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void SetTpmLocallyManaged([System.Runtime.InteropServices.In()] bool bTpmLocallyManaged);
    }
}

#pragma warning restore 1591
