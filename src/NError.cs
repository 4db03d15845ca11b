/*
 * Turns negative native result codes into exceptions. GetLast asks the native library for the
 * code's message with a size query followed by a fill call, then GetException picks an exception
 * type by code. Any value without its own case falls back to NeurotecException, which keeps the
 * code. Each exception class here keeps the native call stack text, writes and reads it under the
 * "CallStack" serialization key, prepends it to StackTrace and reports a fixed Code matching the
 * case that creates it.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Resources;
using System.Text;

namespace Neurotec
{
	internal static class NError
	{
		#region Unmanaged functions
		[DllImport(NCore.DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private static extern Int32 NffvGetErrorMessage(Int32 code, StringBuilder value);
		#endregion

		/// <summary>
		/// The first call passes a null buffer and returns the required length, or -1 when the code
		/// has no message, in which case the exception gets a null message. The second call fills a
		/// buffer with that capacity. With native text "Bad value" and code -10 the result is "Bad
		/// value. Code: -10".
		/// </summary>
		private static string GetDefaultMessage(Int32 code)
		{
			int len = NffvGetErrorMessage(code, null);
			if (len == -1)
				return null; // error message not available
			StringBuilder textBuilder = new StringBuilder(len);
			if (NffvGetErrorMessage(code, textBuilder) == -1)
				return null; // error message not available
			return string.Format("{0}. Code: {1}", textBuilder, code);
		}

		/// <summary>
		/// Has one case per NResult code that has its own class; EExternal, EWin32, ECom, EClr and
		/// any unlisted negative value reach the default branch with the code preserved.
		/// </summary>
		private static Exception GetException(Int32 code, String message, String callStack, Exception innerException)
		{
			switch (code)
			{
				case NResult.EFailed: return new NException(message, callStack, innerException);
				case NResult.ECore: return new NSystemException(message, callStack, innerException);
				case NResult.ENullReference: return new NNullReferenceException(message, callStack, innerException);
				case NResult.EOutOfMemory: return new NOutOfMemoryException(message, callStack, innerException);
				case NResult.ENotImplemented: return new NNotImplementedException(message, callStack, innerException);
				case NResult.ENotSupported: return new NNotSupportedException(message, callStack, innerException);
				case NResult.EInvalidOperation: return new NInvalidOperationException(message, callStack, innerException);
				case NResult.EOverflow: return new NOverflowException(message, callStack, innerException);
				case NResult.EIndexOutOfRange: return new NIndexOutOfRangeException(message, callStack, innerException);
				case NResult.EArgument: return new NArgumentException(message, callStack, innerException);
				case NResult.EArgumentNull: return new NArgumentNullException(message, callStack, innerException);
				case NResult.EArgumentOutOfRange: return new NArgumentOutOfRangeException(message, callStack, innerException);
				case NResult.EFormat: return new NFormatException(message, callStack, innerException);
				case NResult.EIO: return new NIOException(message, callStack, innerException);
				case NResult.EEndOfStream: return new NEndOfStreamException(message, callStack, innerException);
				case NResult.EParameter: return new ParameterException(message, callStack, innerException);
				case NResult.EParameterReadOnly: return new ParameterReadOnlyException(message, callStack, innerException);
				case NResult.ENotRegistered: return new NotRegisteredException(message, callStack, innerException);
				default: return new NeurotecException(code, message, callStack, innerException);
			}
		}

		/// <summary>
		/// Called from NResult.RaiseError. The call stack passed here is null, so StackTrace on the
		/// result is just the managed trace, because concatenating null with a string yields that
		/// string.
		/// </summary>
		internal static Exception GetLast(Int32 code)
		{
			return GetException(code, GetDefaultMessage(code), null, null);
		}
	}

	#region Custom exceptions
	/// <summary>
	/// Created for EFailed; its Code reports -1 whatever message or inner exception it was built
	/// with.
	/// </summary>
	[Serializable]
	internal sealed class NException : System.Exception, INeurotecException
	{
		#region Fields
		private String callStack;
		#endregion

		#region Serialization
		/// <summary>
		/// Counterpart of GetObjectData: it reads the call stack saved under the same key, so the
		/// two key names must stay identical.
		/// </summary>
		private NException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			callStack = info.GetString("CallStack");
		}
		#endregion

		#region Constructors
		internal NException(String message, String callStack, Exception innerException)
			: base(message, innerException)
		{
			this.callStack = callStack;
		}
		#endregion

		#region Serialization
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// Stored with an explicit String type so that a null call stack round-trips as null.
			info.AddValue("CallStack", callStack, typeof(String));
		}
		#endregion

		#region System.Exception Members
		/// <summary>
		/// Unmanaged frames come first, then managed frames; a null call stack adds nothing.
		/// </summary>
		public override String StackTrace { get { return callStack + base.StackTrace; } }
		#endregion

		#region INeurotecException Members
		public int Code { get { return NResult.EFailed; } }
		public String UnmanagedStackTrace { get { return callStack; } }
		public String ManagedStackTrace { get { return base.StackTrace; } }
		#endregion
	}

	/// <summary>
	/// Created for ECore; its base is SystemException, so handlers for that type catch it.
	/// </summary>
	[Serializable]
	internal sealed class NSystemException : System.SystemException, INeurotecException
	{
		#region Fields
		private String callStack;
		#endregion

		#region Serialization
		private NSystemException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			callStack = info.GetString("CallStack");
		}
		#endregion

		#region Constructors
		internal NSystemException(String message, String callStack, Exception innerException)
			: base(message, innerException)
		{
			this.callStack = callStack;
		}
		#endregion

		#region Serialization
		/// <summary>
		/// Writes the call stack after the base fields so the private deserializing constructor can
		/// read it back by the same key.
		/// </summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("CallStack", callStack, typeof(String));
		}
		#endregion

		#region System.Exception Members
		public override String StackTrace { get { return callStack + base.StackTrace; } }
		#endregion

		#region INeurotecException Members
		public int Code { get { return NResult.ECore; } }
		public String UnmanagedStackTrace { get { return callStack; } }
		public String ManagedStackTrace { get { return base.StackTrace; } }
		#endregion
	}

	/// <summary>
	/// Created for ENullReference; it derives from NullReferenceException, so catch blocks for that
	/// type receive it.
	/// </summary>
	[Serializable]
	internal sealed class NNullReferenceException : System.NullReferenceException, INeurotecException
	{
		#region Fields
		private String callStack;
		#endregion

		#region Serialization
		private NNullReferenceException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// Reads the value GetObjectData stored; objects serialized without that entry cannot
			// be rebuilt here.
			callStack = info.GetString("CallStack");
		}
		#endregion

		#region Constructors
		internal NNullReferenceException(String message, String callStack, Exception innerException)
			: base(message, innerException)
		{
			this.callStack = callStack;
		}
		#endregion

		#region Serialization
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("CallStack", callStack, typeof(String));
		}
		#endregion

		#region System.Exception Members
		public override String StackTrace { get { return callStack + base.StackTrace; } }
		#endregion

		#region INeurotecException Members
		public int Code { get { return NResult.ENullReference; } }
		public String UnmanagedStackTrace { get { return callStack; } }
		public String ManagedStackTrace { get { return base.StackTrace; } }
		#endregion
	}

	/// <summary>
	/// Created for EOutOfMemory; it derives from OutOfMemoryException and is caught as one.
	/// </summary>
	[Serializable]
	internal sealed class NOutOfMemoryException : System.OutOfMemoryException, INeurotecException
	{
		#region Fields
		private String callStack;
		#endregion

		#region Serialization
		private NOutOfMemoryException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			callStack = info.GetString("CallStack");
		}
		#endregion

		#region Constructors
		internal NOutOfMemoryException(String message, String callStack, Exception innerException)
			: base(message, innerException)
		{
			this.callStack = callStack;
		}
		#endregion

		#region Serialization
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("CallStack", callStack, typeof(String));
		}
		#endregion

		#region System.Exception Members
		public override String StackTrace { get { return callStack + base.StackTrace; } }
		#endregion

		#region INeurotecException Members
		public int Code { get { return NResult.EOutOfMemory; } }
		public String UnmanagedStackTrace { get { return callStack; } }
		public String ManagedStackTrace { get { return base.StackTrace; } }
		#endregion
	}

	/// <summary>
	/// Created for ENotImplemented; it derives from NotImplementedException.
	/// </summary>
	[Serializable]
	internal sealed class NNotImplementedException : System.NotImplementedException, INeurotecException
	{
		#region Fields
		private String callStack;
		#endregion

		#region Serialization
		private NNotImplementedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			callStack = info.GetString("CallStack");
		}
		#endregion

		#region Constructors
		internal NNotImplementedException(String message, String callStack, Exception innerException)
			: base(message, innerException)
		{
			this.callStack = callStack;
		}
		#endregion

		#region Serialization
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("CallStack", callStack, typeof(String));
		}
		#endregion

		#region System.Exception Members
		public override String StackTrace { get { return callStack + base.StackTrace; } }
		#endregion

		#region INeurotecException Members
		public int Code { get { return NResult.ENotImplemented; } }
		public String UnmanagedStackTrace { get { return callStack; } }
		public String ManagedStackTrace { get { return base.StackTrace; } }
		#endregion
	}

	/// <summary>
	/// Created for ENotSupported. A catch of NotSupportedException receives this as well as the
	/// plain NotSupportedException that UserCollection throws on insert or set.
	/// </summary>
	[Serializable]
	internal sealed class NNotSupportedException : System.NotSupportedException, INeurotecException
	{
		#region Fields
		private String callStack;
		#endregion

		#region Serialization
		private NNotSupportedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			callStack = info.GetString("CallStack");
		}
		#endregion

		#region Constructors
		internal NNotSupportedException(String message, String callStack, Exception innerException)
			: base(message, innerException)
		{
			this.callStack = callStack;
		}
		#endregion

		#region Serialization
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("CallStack", callStack, typeof(String));
		}
		#endregion

		#region System.Exception Members
		public override String StackTrace { get { return callStack + base.StackTrace; } }
		#endregion

		#region INeurotecException Members
		public int Code { get { return NResult.ENotSupported; } }
		public String UnmanagedStackTrace { get { return callStack; } }
		public String ManagedStackTrace { get { return base.StackTrace; } }
		#endregion
	}

	/// <summary>
	/// Created for EInvalidOperation; it derives from InvalidOperationException.
	/// </summary>
	[Serializable]
	internal sealed class NInvalidOperationException : System.InvalidOperationException, INeurotecException
	{
		#region Fields
		private String callStack;
		#endregion

		#region Serialization
		private NInvalidOperationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			callStack = info.GetString("CallStack");
		}
		#endregion

		#region Constructors
		internal NInvalidOperationException(String message, String callStack, Exception innerException)
			: base(message, innerException)
		{
			this.callStack = callStack;
		}
		#endregion

		#region Serialization
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("CallStack", callStack, typeof(String));
		}
		#endregion

		#region System.Exception Members
		public override String StackTrace { get { return callStack + base.StackTrace; } }
		#endregion

		#region INeurotecException Members
		public int Code { get { return NResult.EInvalidOperation; } }
		public String UnmanagedStackTrace { get { return callStack; } }
		public String ManagedStackTrace { get { return base.StackTrace; } }
		#endregion
	}

	/// <summary>
	/// Created for EOverflow; it derives from OverflowException, which is itself an
	/// ArithmeticException.
	/// </summary>
	[Serializable]
	internal sealed class NOverflowException : System.OverflowException, INeurotecException
	{
		#region Fields
		private String callStack;
		#endregion

		#region Serialization
		private NOverflowException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			callStack = info.GetString("CallStack");
		}
		#endregion

		#region Constructors
		internal NOverflowException(String message, String callStack, Exception innerException)
			: base(message, innerException)
		{
			this.callStack = callStack;
		}
		#endregion

		#region Serialization
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("CallStack", callStack, typeof(String));
		}
		#endregion

		#region System.Exception Members
		public override String StackTrace { get { return callStack + base.StackTrace; } }
		#endregion

		#region INeurotecException Members
		public int Code { get { return NResult.EOverflow; } }
		public String UnmanagedStackTrace { get { return callStack; } }
		public String ManagedStackTrace { get { return base.StackTrace; } }
		#endregion
	}

	/// <summary>
	/// Created for EIndexOutOfRange. Its base is SystemException, so a catch of
	/// IndexOutOfRangeException does not receive it, while a catch of SystemException does.
	/// </summary>
	[Serializable]
	internal sealed class NIndexOutOfRangeException : System.SystemException, INeurotecException
	{
		#region Fields
		private String callStack;
		#endregion

		#region Serialization
		private NIndexOutOfRangeException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			callStack = info.GetString("CallStack");
		}
		#endregion

		#region Constructors
		internal NIndexOutOfRangeException(String message, String callStack, Exception innerException)
			: base(message, innerException)
		{
			this.callStack = callStack;
		}
		#endregion

		#region Serialization
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("CallStack", callStack, typeof(String));
		}
		#endregion

		#region System.Exception Members
		/// <summary>
		/// As in the other classes, the native frames from callStack precede the managed
		/// StackTrace.
		/// </summary>
		public override String StackTrace { get { return callStack + base.StackTrace; } }
		#endregion

		#region INeurotecException Members
		public int Code { get { return NResult.EIndexOutOfRange; } }
		public String UnmanagedStackTrace { get { return callStack; } }
		public String ManagedStackTrace { get { return base.StackTrace; } }
		#endregion
	}

	/// <summary>
	/// Created for EArgument; it derives from ArgumentException, so the native text becomes the
	/// message and no parameter name is set.
	/// </summary>
	[Serializable]
	internal sealed class NArgumentException : System.ArgumentException, INeurotecException
	{
		#region Fields
		private String callStack;
		#endregion

		#region Serialization
		private NArgumentException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			callStack = info.GetString("CallStack");
		}
		#endregion

		#region Constructors
		internal NArgumentException(String message, String callStack, Exception innerException)
			: base(message, innerException)
		{
			this.callStack = callStack;
		}
		#endregion

		#region Serialization
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("CallStack", callStack, typeof(String));
		}
		#endregion

		#region System.Exception Members
		public override String StackTrace { get { return callStack + base.StackTrace; } }
		#endregion

		#region INeurotecException Members
		public int Code { get { return NResult.EArgument; } }
		public String UnmanagedStackTrace { get { return callStack; } }
		public String ManagedStackTrace { get { return base.StackTrace; } }
		#endregion
	}

	/// <summary>
	/// Created for EArgumentNull; it derives from ArgumentNullException, so ArgumentException
	/// handlers catch it too.
	/// </summary>
	[Serializable]
	internal sealed class NArgumentNullException : System.ArgumentNullException, INeurotecException
	{
		#region Fields
		private String callStack;
		#endregion

		#region Serialization
		private NArgumentNullException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			callStack = info.GetString("CallStack");
		}
		#endregion

		#region Constructors
		/// <summary>
		/// The base constructor used here takes the message and inner exception, so no parameter
		/// name is recorded.
		/// </summary>
		internal NArgumentNullException(String message, String callStack, Exception innerException)
			: base(message, innerException)
		{
			this.callStack = callStack;
		}
		#endregion

		#region Serialization
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("CallStack", callStack, typeof(String));
		}
		#endregion

		#region System.Exception Members
		public override String StackTrace { get { return callStack + base.StackTrace; } }
		#endregion

		#region INeurotecException Members
		public int Code { get { return NResult.EArgumentNull; } }
		public String UnmanagedStackTrace { get { return callStack; } }
		public String ManagedStackTrace { get { return base.StackTrace; } }
		#endregion
	}
	#endregion
}
