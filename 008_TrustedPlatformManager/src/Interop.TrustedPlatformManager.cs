/*
 * Declares managed views of COM classes and interfaces for platform ownership, PCR access, key
 * delegations and a delegation store, plus the connection-point plumbing that turns the COM
 * OwnershipTaken callback into a .NET event. Each ComImport class routes its extern InternalCall
 * methods to COM by DispId, so those ids must match the ones on the matching interface. Adding an
 * OwnershipTaken handler goes through the event provider: it finds the connection point on first
 * use, Advises a new sink helper and keeps it in a list. Removing the handler Unadvises that sink
 * by its stored cookie. Each sink helper relays COM OwnershipTaken calls to the one delegate it
 * holds.
 */
namespace TrustedPlatformManager
{
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	
	/// <summary>
	/// Object handed to Advise as the event sink, one instance per added handler. COM calls its
	/// OwnershipTaken method, which it relays to the stored delegate. With ClassInterfaceType.None,
	/// COM sees only the implemented event interface.
	/// </summary>
	[global::System.Runtime.InteropServices.ClassInterface(global::System.Runtime.InteropServices.ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FHidden)]
	public sealed class IPlatformManagerEvents_SinkHelper : TrustedPlatformManager.IPlatformManagerEvents
	{
		
		/// <summary>
		/// The provider sets this right after Advise. On removal it is compared with Equals to find
		/// which sink to drop.
		/// </summary>
		public IPlatformManagerEvents_OwnershipTakenEventHandler m_OwnershipTakenDelegate;
		
		/// <summary>
		/// Cookie returned by Advise and later passed back to Unadvise, so it must stay unchanged
		/// while the sink is registered.
		/// </summary>
		public int m_dwCookie;
		
		public void OwnershipTaken()
		{
			// The provider calls Advise before it assigns the delegate. An event arriving in that
			// gap finds null here and is ignored instead of throwing.
			if (m_OwnershipTakenDelegate != null)
			{
				m_OwnershipTakenDelegate();
				return;
			}
		}
		
		/// <summary>
		/// Internal, so only code in this assembly, such as the event provider, creates sinks. Each
		/// sink starts with no cookie and no handler.
		/// </summary>
		internal IPlatformManagerEvents_SinkHelper()
		{
			m_dwCookie = 0;
			m_OwnershipTakenDelegate = null;
		}
	}
	
	internal sealed partial class IPlatformManagerEvents_EventProvider : TrustedPlatformManager.IPlatformManagerEvents_Event, System.IDisposable
	{
		
		/// <summary>
		/// Cast once in the constructor; Init asks it for the connection point each time the
		/// connection is rebuilt.
		/// </summary>
		private global::System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
		
		/// <summary>
		/// Sinks in the order they were added. It is null before the first add and again after the
		/// last sink is removed, and the remove accessor checks for that.
		/// </summary>
		private global::System.Collections.ArrayList m_aEventSinkHelpers;
		
		/// <summary>
		/// Null means not connected, and the add accessor uses that to decide whether Init must run
		/// first.
		/// </summary>
		private global::System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

		/// <summary>
		/// Looks up the connection point for the event interface named by the GUID below and starts
		/// an empty sink list. If FindConnectionPoint fails it throws before the assignment, so
		/// m_ConnectionPoint stays null and the next add calls Init again.
		/// </summary>
		private void Init()
		{
			global::System.Runtime.InteropServices.ComTypes.IConnectionPoint connectionPoint = null;
			// Byte-array form of the source interface GUID; the Guid(byte[]) constructor requires
			// exactly 16 bytes.
			System.Guid tmp = new System.Guid(new byte[]
			{
				98,
				69,
				89,
				205,
				235,
				58,
				182,
				77,
				162,
				39,
				251,
				112,
				191,
				221,
				53,
				177
			});
			this.m_ConnectionPointContainer.FindConnectionPoint(ref tmp, out connectionPoint);
			this.m_ConnectionPoint = connectionPoint;
			// A new list is made on every Init, so sinks from an earlier connection are not
			// carried into a new one.
			this.m_aEventSinkHelpers = new global::System.Collections.ArrayList();
		}
		
		/// <summary>
		/// Each add creates its own sink and its own Advise. Adding the same delegate twice gives
		/// two registrations, so it is called twice per event, and each remove drops only one of
		/// them.
		/// </summary>
		public event IPlatformManagerEvents_OwnershipTakenEventHandler OwnershipTaken
		{
			add
			{
				// Locks on the provider itself so add and remove never interleave over the list
				// and the connection point.
				global::System.Threading.Monitor.Enter(this);
				try
				{
					if (this.m_ConnectionPoint == null)
					{
						this.Init();
					}
					global::TrustedPlatformManager.IPlatformManagerEvents_SinkHelper sinkHelper = new global::TrustedPlatformManager.IPlatformManagerEvents_SinkHelper();
					int cookie = 0;
					// Advise returns the cookie needed later for Unadvise. If Advise throws, the
					// sink is neither stored nor given the handler.
					this.m_ConnectionPoint.Advise(sinkHelper, out cookie);
					sinkHelper.m_dwCookie = cookie;
					sinkHelper.m_OwnershipTakenDelegate = value;
					this.m_aEventSinkHelpers.Add(sinkHelper);
				}
				finally
				{
					global::System.Threading.Monitor.Exit(this);
				}
			}
			remove
			{
				global::System.Threading.Monitor.Enter(this);
				try
				{
					// The list is null if no handler was ever added or all were removed, and
					// removing then does nothing.
					if (this.m_aEventSinkHelpers != null)
					{
						// Count is read once; the loop breaks right after RemoveAt, so the
						// shrinking list is never indexed past its end.
						int count = this.m_aEventSinkHelpers.Count;
						for (int i = 0; i < count; i++)
						{
							global::TrustedPlatformManager.IPlatformManagerEvents_SinkHelper sinkHelper = (global::TrustedPlatformManager.IPlatformManagerEvents_SinkHelper)this.m_aEventSinkHelpers[i];
							// Only the first sink whose delegate equals value is removed. A
							// delegate that was never added leaves everything unchanged.
							if (sinkHelper.m_OwnershipTakenDelegate != null && sinkHelper.m_OwnershipTakenDelegate.Equals(value))
							{
								this.m_aEventSinkHelpers.RemoveAt(i);
								this.m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
								// count is the size before removal, so 1 means the list is now
								// empty: the connection point is released and both fields are
								// reset so the next add runs Init. Example: after add A, add B,
								// removing A sees count 2 and only unadvises; removing B then sees
								// count 1 and disconnects.
								if (count == 1)
								{
									global::System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
									this.m_ConnectionPoint = null;
									this.m_aEventSinkHelpers = null;
								}
								break;
							}
						}
					}
				}
				finally
				{
					global::System.Threading.Monitor.Exit(this);
				}
			}
		}
		
		/// <summary>
		/// Takes the COM object that raises the events; the cast throws InvalidCastException if the
		/// object lacks IConnectionPointContainer. No connection is made until the first handler is
		/// added.
		/// </summary>
		public IPlatformManagerEvents_EventProvider(object connectionPointContainer)
		{
			this.m_ConnectionPointContainer = (global::System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)connectionPointContainer;
		}
		
		/// <summary>
		/// Runs Finalize directly, then suppresses the finalizer so that cleanup does not run a
		/// second time when the object is collected.
		/// </summary>
		public void Dispose()
		{
			this.Finalize();
			global::System.GC.SuppressFinalize(this);
		}
	}
	
	/// <summary>
	/// Creatable COM class for a single delegation. Its only member reads the ordinal through
	/// DispId 6, the same id IDelegation declares.
	/// </summary>
	[Guid("7DF4DA51-F7DC-44A7-AF9B-FDC91420DE0A")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FCanCreate | TypeLibTypeFlags.FAggregatable)]
	[ClassInterface(ClassInterfaceType.None)]
	public class CDelegationClass : IDelegation, CDelegation
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(6)]
		public virtual extern ulong get_Ordinal();
	}

	/// <summary>
	/// Collection of delegations. An item can be fetched by a VARIANT key or by a UUID string, and
	/// Enum returns an enumerator over the collection.
	/// </summary>
	[Guid("11EEC70B-7A6F-423C-B0A0-F8B2018DAF1B")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FCanCreate | TypeLibTypeFlags.FAggregatable)]
	[ClassInterface(ClassInterfaceType.None)]
	public class CDelegationCollectionClass : IDelegationCollection, CDelegationCollection
	{
		/// <summary>
		/// UnmanagedType.Struct on an object parameter marshals it as a VARIANT, so the key's type
		/// is left to the COM side.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743809)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern CDelegation Item([In][MarshalAs(UnmanagedType.Struct)] object v);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743810)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern CDelegationEnum Enum();
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743811)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern CDelegation Find([In][MarshalAs(UnmanagedType.BStr)] string UUID);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743812)]
		public virtual extern void Remove([In][MarshalAs(UnmanagedType.Interface)] CDelegation @delegate);
	}

	/// <summary>
	/// Enumerator over delegations: each Next call returns a delegation, and Reset restarts the
	/// walk.
	/// </summary>
	[Guid("E89872B9-2872-4316-9089-8034E893BE1F")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FCanCreate | TypeLibTypeFlags.FAggregatable)]
	[ClassInterface(ClassInterfaceType.None)]
	public class CDelegationEnumClass : IDelegationEnum, CDelegationEnum
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern CDelegation Next();
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(2)]
		public virtual extern void Reset();
	}

	/// <summary>
	/// Delegation manager whose calls take no passwords, unlike CDelegationManagerExClass. Its
	/// DispIds 1 to 5 match IDelegationManager.
	/// </summary>
	[Guid("2B30C3FA-E4F8-4602-AA1E-D566EE719352")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FCanCreate | TypeLibTypeFlags.FAggregatable)]
	[ClassInterface(ClassInterfaceType.None)]
	public class CDelegationManagerClass : IDelegationManager, CDelegationManager
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern CDelegation CreateDelegation([In] ST_TYPE st, [In] ulong ordinal, [In][MarshalAs(UnmanagedType.BStr)] string label, [In][MarshalAs(UnmanagedType.BStr)] string Delegatee, [In][MarshalAs(UnmanagedType.BStr)] string Delegator);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(2)]
		public virtual extern void DeleteDelegation([In][MarshalAs(UnmanagedType.Interface)] CDelegation @delegate);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(3)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern CDelegationCollection GetDelegationCollection();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(4)]
		public virtual extern void Dispose();
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(5)]
		public virtual extern int CheckTPMOwnerPassword();
	}

	/// <summary>
	/// Delegation manager that takes the owner password on create and delete, and deletes by UUID
	/// string rather than by delegation object. It lacks FAggregatable, so another COM object
	/// cannot aggregate it.
	/// </summary>
	[Guid("6242D52B-4023-475D-9CA3-527CA76354D3")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[ClassInterface(ClassInterfaceType.None)]
	public class CDelegationManagerExClass : IDelegationManagerEx, CDelegationManagerEx
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern CDelegation CreateDelegation([In][MarshalAs(UnmanagedType.BStr)] string bstrOwnerPassword, [In][MarshalAs(UnmanagedType.BStr)] string bstrDelegationPassword, [In] ST_TYPE StorageType, [In] ulong ordinal, [In][MarshalAs(UnmanagedType.BStr)] string label, [In][MarshalAs(UnmanagedType.BStr)] string Delegatee, [In][MarshalAs(UnmanagedType.BStr)] string Delegator);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(2)]
		public virtual extern void DeleteDelegation([In][MarshalAs(UnmanagedType.BStr)] string UUID, [In][MarshalAs(UnmanagedType.BStr)] string bstrOwnerPassword);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(3)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern CDelegationCollection GetDelegationCollection();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(4)]
		public virtual extern void Dispose();
	}

	/// <summary>
	/// Delegation store client. Download, query and find return their results through BSTR out
	/// strings rather than return values.
	/// </summary>
	[Guid("44A2CF3A-22A1-4827-9383-7F741586BDF1")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FCanCreate | TypeLibTypeFlags.FAggregatable)]
	[ClassInterface(ClassInterfaceType.None)]
	public class CDelegationStoreManagerClass : IDelegationStoreManager, CDelegationStoreManager
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1)]
		public virtual extern void DownloadDelegation([In][MarshalAs(UnmanagedType.BStr)] string id, [MarshalAs(UnmanagedType.BStr)] out string response);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(2)]
		public virtual extern void UploadDelegation([In][MarshalAs(UnmanagedType.BStr)] string Delegator, [In][MarshalAs(UnmanagedType.BStr)] string Delegatee, [In][MarshalAs(UnmanagedType.BStr)] string inUUID);
		
		/// <summary>
		/// max is passed to COM as a plain int.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(3)]
		public virtual extern void QueryDelegations([In] int max, [MarshalAs(UnmanagedType.BStr)] out string response);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(6)]
		public virtual extern void DeleteDelegation([In][MarshalAs(UnmanagedType.BStr)] string UUID);
		
		/// <summary>
		/// Its only parameter is the DELEGATION_STORE_ERRORS enum declared below.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(7)]
		public virtual extern void Dummy([In] DELEGATION_STORE_ERRORS error);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(8)]
		public virtual extern void CreateDelegationStore([In][MarshalAs(UnmanagedType.BStr)] string location);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(9)]
		public virtual extern void FindDelegation([In][MarshalAs(UnmanagedType.BStr)] string id, [MarshalAs(UnmanagedType.BStr)] out string Delegatee, [MarshalAs(UnmanagedType.BStr)] out string Delegator, [MarshalAs(UnmanagedType.BStr)] out string storageTime);
	}

	/// <summary>
	/// Names IPlatformManagerEvents as the event source. The string is a list separated by nulls
	/// and ended by a double null, here holding one interface.
	/// </summary>
	[ComSourceInterfaces("TrustedPlatformManager.IPlatformManagerEvents\0\0")]
	[Guid("9ED7A942-19F2-4B4E-A591-5F76FE2DBCD4")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[ClassInterface(ClassInterfaceType.None)]
	public class CPlatformManagerClass : IPlatformManager, CPlatformManager, IPlatformManagerEvents_Event
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(7)]
		public virtual extern void TakeOwnership();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(8)]
		public virtual extern void ChangeOwnership();
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(10)]
		public virtual extern void Dummy([In] PLATFORM_MANAGER_ERRORS Dummy);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(13)]
		public virtual extern void ClearOwnership();
		
		/// <summary>
		/// hash and pcrs both travel as VARIANTs; ReadPCR also returns its result as a VARIANT
		/// object.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(14)]
		public virtual extern void ExtendPCR([In][MarshalAs(UnmanagedType.Struct)] object hash, [In][MarshalAs(UnmanagedType.Struct)] object pcrs);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(15)]
		[return: MarshalAs(UnmanagedType.Struct)]
		public virtual extern object ReadPCR([In][MarshalAs(UnmanagedType.Struct)] object pcrs);

		/// <summary>
		/// The runtime supplies the add and remove bodies of this extern event. The event provider
		/// above implements the same IPlatformManagerEvents_Event contract.
		/// </summary>
		[method: MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern event IPlatformManagerEvents_OwnershipTakenEventHandler OwnershipTaken;
    }

	/// <summary>
	/// Ownership calls that return an int, plus Ex forms that take the owner password as BSTR
	/// strings.
	/// </summary>
	[Guid("03F81CBA-B1F4-436D-938F-40589EE00A2A")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FCanCreate | TypeLibTypeFlags.FAggregatable)]
	[ClassInterface(ClassInterfaceType.None)]
	public class CPlatformManagerExClass : IPlatformManagerEx, CPlatformManagerEx
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(9)]
		public virtual extern int TakeTpmOwnership();
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(10)]
		public virtual extern int ChangeTpmOwnership();
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(11)]
		public virtual extern int ClearTpmOwnership();
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(12)]
		public virtual extern void TakeTpmOwnershipEx([In][MarshalAs(UnmanagedType.BStr)] string pwd);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(13)]
		public virtual extern void ChangeTpmOwnershipEx([In][MarshalAs(UnmanagedType.BStr)] string old_pwd, [In][MarshalAs(UnmanagedType.BStr)] string new_pwd);
		
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(14)]
		public virtual extern bool NeedsRestoreKeys();
	}

	/// <summary>
	/// Its only member switches the TPM on or off, with bEnabled choosing which, given the owner
	/// password.
	/// </summary>
	[Guid("96FEC49D-C17D-47A5-B6AE-FC1678B1F303")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[ClassInterface(ClassInterfaceType.None)]
	public class CPlatformManagerExExClass : IPlatformManagerExEx, CPlatformManagerExEx
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1)]
		public virtual extern void EnableTPM([In][MarshalAs(UnmanagedType.BStr)] string OwnerPassword, [In] bool bEnabled);
	}

	/// <summary>
	/// Returns the TPM and TSS vendor ids as BSTR strings.
	/// </summary>
	[Guid("71BA94EC-A2A5-4A8F-B5CE-77D47F8642F2")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[ClassInterface(ClassInterfaceType.None)]
	public class CTrustedPlatformManager2Class : ITrustedPlatformManager2, CTrustedPlatformManager2
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1)]
		[return: MarshalAs(UnmanagedType.BStr)]
		public virtual extern string GetTpmVendorID();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(2)]
		[return: MarshalAs(UnmanagedType.BStr)]
		public virtual extern string GetTssVendorID();
	}

    /// <summary>
    /// Negative error codes that rise by one from the first. In this code they appear only as the
    /// parameter of the store manager's Dummy method.
    /// </summary>
    public enum DELEGATION_STORE_ERRORS: int
	{
		DELEGATION_STORE_ERROR_NO_DELEGATION_STORE = -2147219456,
		DELEGATION_STORE_ERROR_GENERIC_ERROR = -2147219455,
		DELEGATION_STORE_ERROR_INVALID_STORE_LOCATION = -2147219454,
		DELEGATION_STORE_ERROR_INV_UUID = -2147219453,
	}
	
	/// <summary>
	/// Dual interface, so calls can go through the vtable or through IDispatch; CDelegationClass
	/// uses the same DispId 6.
	/// </summary>
	[Guid("A15D092D-A6A1-4831-9C3F-195BF3C8424E")]
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface IDelegation
    {
        [DispId(6)]
        ulong get_Ordinal();
    }
	
	/// <summary>
	/// Its DispIds must equal those on CDelegationCollectionClass, which repeats all four.
	/// </summary>
	[Guid("455A0075-D348-43B5-9162-6B52DBC18EA6")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
	public interface IDelegationCollection
	{
		[DispId(1610743809)]
		[return: MarshalAs(UnmanagedType.Interface)]
		CDelegation Item([In][MarshalAs(UnmanagedType.Struct)] object v);

		[DispId(1610743810)]
		[return: MarshalAs(UnmanagedType.Interface)]
		CDelegationEnum Enum();

		[DispId(1610743811)]
		[return: MarshalAs(UnmanagedType.Interface)]
		CDelegation Find([In][MarshalAs(UnmanagedType.BStr)] string UUID);

		[DispId(1610743812)]
		void Remove([In][MarshalAs(UnmanagedType.Interface)] CDelegation @delegate);
	}
	
	/// <summary>
	/// Next and Reset carry DispIds 1 and 2, matching CDelegationEnumClass.
	/// </summary>
	[Guid("DC99999A-97E1-4595-827C-BC3768C9BFE5")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
	public interface IDelegationEnum
	{
		[DispId(1)]
		[return: MarshalAs(UnmanagedType.Interface)]
		CDelegation Next();

		[DispId(2)]
		void Reset();
	}
	
	/// <summary>
	/// Contract implemented by CDelegationManagerClass; both declare the same five methods with
	/// DispIds 1 to 5.
	/// </summary>
	[Guid("28987FA5-408B-412C-9C36-7A8836F729A8")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
	public interface IDelegationManager
	{
		[DispId(1)]
		[return: MarshalAs(UnmanagedType.Interface)]
		CDelegation CreateDelegation([In] ST_TYPE st, [In] ulong ordinal, [In][MarshalAs(UnmanagedType.BStr)] string label, [In][MarshalAs(UnmanagedType.BStr)] string Delegatee, [In][MarshalAs(UnmanagedType.BStr)] string Delegator);
		
		[DispId(2)]
		void DeleteDelegation([In][MarshalAs(UnmanagedType.Interface)] CDelegation @delegate);
		
		[DispId(3)]
		[return: MarshalAs(UnmanagedType.Interface)]
		CDelegationCollection GetDelegationCollection();

		[DispId(4)]
		void Dispose();
		
		[DispId(5)]
		int CheckTPMOwnerPassword();
	}
}
