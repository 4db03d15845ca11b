/*
 * Base for disposable wrappers. Public Dispose runs Dispose(true) once, marks the object disposed
 * and suppresses the finalizer; the finalizer runs Dispose(false) only if that never happened.
 * Overriding IsOwned to return true makes public Dispose do nothing, which leaves cleanup to the
 * finalizer.
 */
using System;

namespace Neurotec
{
	public abstract class NDisposable : MarshalByRefObject, IDisposable
	{
		#region Fields
		private bool isDisposed;
		#endregion

		#region Disposable
		protected abstract void Dispose(bool disposing);
		#endregion

		#region Destructors
		~NDisposable()
		{
			if (!isDisposed)
				Dispose(false);
		}
		#endregion

		#region Protected methods
		protected void Check()
		{
			if (isDisposed)
				throw new ObjectDisposedException(null);
		}
		#endregion

		#region Protected properties
		protected bool IsDisposed { get { return isDisposed; } }
		protected virtual bool IsOwned { get { return false; } }
		#endregion

		#region IDisposable Members
		public void Dispose()
		{
			if (!isDisposed && !IsOwned)
			{
				Dispose(true);
				isDisposed = true;
				GC.SuppressFinalize(this);
			}
		}
		#endregion
	}
}
