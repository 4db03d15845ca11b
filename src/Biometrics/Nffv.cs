/*
 * Wraps a native enrollment and verification session held in Nffv.dll. Constructing an Nffv
 * initializes the native session; its UserCollection then mirrors the native user list, one
 * NffvUser wrapper per native handle, in native index order. Enroll appends wrappers. Removals and
 * clears go through CollectionBase hooks that detach the wrapper, update the managed list and then
 * make the matching native call. Dispose detaches every wrapper before uninitializing, and each
 * native result goes through NResult.Check, so negative codes surface as exceptions.
 */
using System;
using System.Runtime.InteropServices;

namespace Neurotec.Biometrics
{
	public class Nffv : MarshalByRefObject, IDisposable
	{
		#region Public constants
		public const string DllName = "Nffv.dll";

		public const int MaxUserCount = 10;
		#endregion

		#region Fields
		private bool disposed;
		/// <summary>
		/// Built in the constructor from the native user list; its order must match native indices
		/// because removal passes the managed index straight to NffvRemoveUser.
		/// </summary>
		private UserCollection users;
		#endregion

		#region Unmanaged functions
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private static extern Int32 NffvGetInfo([Out] NLibraryInfo value);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private static extern Int32 NffvGetAvailableScannerModules(out IntPtr szValue);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private static extern Int32 NffvInitialize(String dbName, String password, String scannerModules);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		private static extern void NffvUninitialize();

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		private static extern Int32 NffvGetUserById(Int32 id, out IntPtr value);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		private static extern Int32 NffvEnroll(UInt32 timeout, out NffvStatus status, out IntPtr hUser);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		private static extern Int32 NffvVerify(IntPtr hUser, UInt32 timeout, out NffvStatus status, out int score);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		private static extern Int32 NffvCancel();

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		private static extern Int32 NffvGetQualityThreshold(out byte pValue);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		private static extern Int32 NffvSetQualityThreshold(byte value);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		private static extern Int32 NffvGetMatchingThreshold(out Int32 pValue);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		private static extern Int32 NffvSetMatchingThreshold(Int32 value);
		#endregion

		/// <summary>
		/// Runs native initialization as a constructor argument, so it completes before the private
		/// constructor reads the native user list. A negative result throws here and no instance is
		/// built. The returned null only serves as that argument.
		/// </summary>
		private static object Create(String dbName, String password, String scannerModules)
		{
			NResult.Check(NffvInitialize(dbName, password, scannerModules));
			return null;
		}

		#region Public static methods
		public static NLibraryInfo GetInfo()
		{
			return NLibraryInfo.Retrieve(NffvGetInfo);
		}

		public static string GetAvailableScannerModules()
		{
			IntPtr ptr;
			// A nonnegative result is the string length in UTF-16 characters; a negative one
			// throws before ptr is read.
			int len = NffvGetAvailableScannerModules(out ptr);
			NResult.Check(len);
			try
			{
				return Marshal.PtrToStringUni(ptr, len);
			}
			finally
			{
				// The native buffer is released even if marshalling the string throws.
				NCore.Free(ptr);
			}
		}		
		#endregion

		#region Constructors
		/// <summary>
		/// Reached only through Create, so the native session is already initialized when
		/// UserCollection loads the existing users.
		/// </summary>
		private Nffv(Object initialized)
			: base()
		{
			disposed = false;
			users = new UserCollection(this);
		}
		#endregion

		#region Private methods
		private void Check()
		{
			if (disposed)
				throw new ObjectDisposedException(null);
		}
		#endregion

		#region Constructors
		public Nffv(String dbName, String password, String scannerModules)
			: this(Create(dbName, password, scannerModules))
		{
		}

		public Nffv(String dbName, String password)
			: this(Create(dbName, password, null))
		{
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Matches the native handle for id against the existing wrappers by pointer equality, so
		/// the caller gets the same NffvUser the collection holds; a handle with no wrapper throws
		/// a plain Exception.
		/// </summary>
		public NffvUser GetUserById(int id)
		{
			IntPtr ptr;
			NResult.Check(NffvGetUserById(id, out ptr));
			// Keeps this instance reachable until the native call has returned.
			GC.KeepAlive(this);
			foreach (NffvUser user in this.users)
				if (user.Handle == ptr)
					return user;
			throw new Exception("User handle is not in users collection");
		}

		public NffvUser Enroll(UInt32 timeout, out NffvStatus status)
		{
			IntPtr handle;
			NResult.Check(NffvEnroll(timeout, out status, out handle));
			GC.KeepAlive(this);
			// A zero handle means no user was created, so null is returned and status carries the
			// outcome; otherwise the new handle is wrapped and appended at the end of Users.
			if (handle != IntPtr.Zero)
			{
				return this.users.Add(handle);
			}
			return null;
		}

		public int Verify(NffvUser user, UInt32 timeout, out NffvStatus status)
		{
			int score;
			// user.Handle throws ObjectDisposedException for a wrapper already detached by
			// removal, clear or session disposal, so the native call is never reached with it.
			NResult.Check(NffvVerify(user.Handle, timeout, out status, out score));
			GC.KeepAlive(this);
			GC.KeepAlive(user);
			return score;
		}

		public void Cancel()
		{
			NResult.Check(NffvCancel());
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Disposes the user wrappers with the session; it has no finalizer, so the native session
		/// stays open until this is called.
		/// </summary>
		public void Dispose()
		{
			if (!disposed)
			{
				// Wrappers are detached first, so an NffvUser a caller kept throws on Handle
				// instead of passing a handle from the closed session; a second Dispose does
				// nothing because of the disposed flag.
				users.Dispose();
				NffvUninitialize();
				disposed = true;
			}
		}
		/// <summary>
		/// Each get and set is a direct native round trip; no value is cached on the managed side.
		/// </summary>
		public byte QualityThreshold
		{
			get
			{
				Byte value;
				NResult.Check(NffvGetQualityThreshold(out value));
				GC.KeepAlive(this);
				return value;
			}
			set
			{
				NResult.Check(NffvSetQualityThreshold(value));
				GC.KeepAlive(this);
			}
		}

		public Int32 MatchingThreshold
		{
			get
			{
				Int32 value;
				NResult.Check(NffvGetMatchingThreshold(out value));
				GC.KeepAlive(this);
				return value;
			}
			set
			{
				NResult.Check(NffvSetMatchingThreshold(value));
				GC.KeepAlive(this);
			}
		}
		#endregion

		#region Public properties
		/// <summary>
		/// Throws ObjectDisposedException once Dispose has run.
		/// </summary>
		public UserCollection Users { get { Check(); return users; } }
		#endregion

		#region Nested types
		/// <summary>
		/// Mirrors the native user list, where position i holds the wrapper for native index i.
		/// Inserting and replacing through the IList interface are refused, so entries are added
		/// only by Enroll through the internal Add.
		/// </summary>
		[Serializable]
		public sealed class UserCollection : System.Collections.CollectionBase
		{
			private Nffv owner;

			[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
			private static extern Int32 NffvGetUserCount(out Int32 value);

			[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
			private static extern Int32 NffvGetUser(Int32 index, out IntPtr value);

			[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
			private static extern Int32 NffvRemoveUser(Int32 index);

			[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
			private static extern Int32 NffvClearUsers();

			[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
			private static extern Int32 NffvGetUserIndexById(Int32 id, out Int32 value);

			internal UserCollection(Nffv owner)
				: base()
			{
				this.owner = owner;
				int count;
				NResult.Check(NffvGetUserCount(out count));
				// Loads the wrappers in native order; a count of zero leaves the list empty.
				for (int i = 0; i != count; i++)
				{
					IntPtr handle;
					NResult.Check(NffvGetUser(i, out handle));
					Add(handle);
				}
			}

			/// <summary>
			/// Only detaches the wrapper; the native removal happens later in OnRemoveComplete.
			/// </summary>
			private void RemoveInternal(NffvUser value)
			{
				value.Dispose();
			}

			private void ClearInternal()
			{
				for (int i = 0; i != InnerList.Count; i++)
				{
					RemoveInternal(((NffvUser)InnerList[i]));
				}
			}

			/// <summary>
			/// Writes to InnerList directly, bypassing OnInsert, which refuses additions made
			/// through the collection interface.
			/// </summary>
			internal NffvUser Add(IntPtr hUser)
			{
				NffvUser user = new NffvUser(hUser, owner);
				InnerList.Add(user);
				return user;
			}

			/// <summary>
			/// Clears InnerList directly, so OnClear and OnClearComplete do not run and
			/// NffvClearUsers is not called: disposing the session detaches wrappers but leaves the
			/// stored users in place.
			/// </summary>
			internal void Dispose() 
			{
				ClearInternal();
				InnerList.Clear();
			}

			/// <summary>
			/// CollectionBase.Clear calls this hook, then empties InnerList, then calls
			/// OnClearComplete, so every wrapper is detached before the native users are cleared.
			/// </summary>
			protected override void OnClear()
			{
				owner.Check();
				ClearInternal();
				base.OnClear(); 
			}

			protected override void OnClearComplete()
			{
				NResult.Check(NffvClearUsers());
				GC.KeepAlive(owner);
				base.OnClearComplete();
			}

			protected override void OnInsert(int index, Object value)
			{
				owner.Check();
				throw new NotSupportedException();
			}

			/// <summary>
			/// RemoveAt calls this hook, then removes the item from InnerList, then calls
			/// OnRemoveComplete with the same index.
			/// </summary>
			protected override void OnRemove(int index, Object value)
			{
				owner.Check();
				RemoveInternal(((NffvUser)value));
				base.OnRemove(index, value); 
			}

			protected override void OnRemoveComplete(int index, Object value)
			{
				// Relies on managed and native indices matching. Removing index 1 of three users
				// removes native user 1, and in both lists the former index 2 moves down to 1.
				NResult.Check(NffvRemoveUser(index));
				GC.KeepAlive(owner);
				base.OnRemoveComplete(index, value); 
			}

			/// <summary>
			/// Replacing an entry through the IList indexer is refused; the public indexer below
			/// has only a getter.
			/// </summary>
			protected override void OnSet(int index, Object oldValue, Object newValue)
			{
				owner.Check();
				throw new NotSupportedException();
			}

			/// <summary>
			/// Looks the id up in native code on each call; Contains treats a result of -1 as not
			/// found.
			/// </summary>
			public int IndexOf(int id)
			{
				Int32 value;
				NResult.Check(NffvGetUserIndexById(id, out value));
				GC.KeepAlive(owner);
				return value;
			}

			public bool Contains(int id)
			{
				return IndexOf(id) != -1;
			}

			public NffvUser this[int index]
			{
				get { return ((NffvUser)InnerList[index]); }
			}
		}
		#endregion
	}
}
