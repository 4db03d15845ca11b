/*
 * Holds a native handle under NDisposable's disposal pattern. Dispose frees the handle through the
 * derived FreeHandle only when the object owns it, and always clears the stored value. After
 * public Dispose, Handle throws ObjectDisposedException.
 */
using System;

namespace Neurotec
{
	public abstract class NObject : NDisposable
	{
		#region Fields
		private IntPtr handle;
		private bool ownsHandle;
		#endregion

		#region Protected methods
		protected abstract void FreeHandle(IntPtr handle);
		#endregion

		#region Constructors
		protected NObject(IntPtr handle, bool ownsHandle)
		{
			this.handle = handle;
			this.ownsHandle = ownsHandle;
		}
		#endregion

		#region Disposable
		protected override void Dispose(bool disposing)
		{
			if (ownsHandle)
				FreeHandle(this.handle);
			this.handle = IntPtr.Zero;
		}
		#endregion

		#region Public properties
		public IntPtr Handle { get { Check(); return this.handle; } }
		#endregion
	}
}
