/*
 * Five sealed exception types each derive from a standard .NET exception type, so callers can
 * catch them by that familiar base type, while also implementing INeurotecException to carry a
 * numeric code and a separate unmanaged call stack. Each stores the call stack string given at
 * construction. It writes that string under "CallStack" in GetObjectData and reads it back in the
 * serialization constructor, so both places must use the same key. StackTrace puts the unmanaged
 * call stack before the managed trace. The code is fixed per type rather than stored in the
 * object.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.IO;

namespace Neurotec
{
	[Serializable]
	internal sealed class NArgumentOutOfRangeException : ArgumentOutOfRangeException, INeurotecException
	{
		/// <summary>
		/// Unmanaged call stack text supplied by whoever creates the exception; it is the only
		/// state these types add to their base exception, and it is carried through serialization.
		/// </summary>
		private string callStack;

		/// <summary>
		/// Deserialization constructor, private because the class is sealed; GetString throws if
		/// the "CallStack" entry is absent, so this relies on GetObjectData having written it.
		/// </summary>
		private NArgumentOutOfRangeException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			this.callStack = info.GetString("CallStack");
		}

		internal NArgumentOutOfRangeException(string message, string callStack, Exception innerException) : base(message, innerException)
		{
			this.callStack = callStack;
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// Added after the base data so the base entries are kept; the key must match the one
			// read back in the serialization constructor.
			info.AddValue("CallStack", this.callStack, typeof(string));
		}

		/// <summary>
		/// Unmanaged call stack first, then the managed trace, joined with no separator; a null
		/// call stack adds nothing, since concatenating null yields an empty string.
		/// </summary>
		public override string StackTrace { get { return callStack + base.StackTrace; } }

		/// <summary>
		/// Fixed per type and not stored, so it is not part of the serialized data.
		/// </summary>
		public int Code { get { return NResult.EArgumentOutOfRange; } }

		public string UnmanagedStackTrace { get { return this.callStack; } }

		public string ManagedStackTrace { get { return base.StackTrace; } }
	}

	[Serializable]
	internal sealed class NFormatException : FormatException, INeurotecException
	{
		private string callStack;

		private NFormatException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			this.callStack = info.GetString("CallStack");
		}

		internal NFormatException(string message, string callStack, Exception innerException) : base(message, innerException)
		{
			this.callStack = callStack;
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("CallStack", this.callStack, typeof(string));
		}

		public override string StackTrace { get { return callStack + base.StackTrace; } }

		public int Code { get { return NResult.EFormat; } }

		public string UnmanagedStackTrace { get { return this.callStack; } }

		public string ManagedStackTrace { get { return base.StackTrace; } }
	}

	[Serializable]
	internal sealed class NIOException : IOException, INeurotecException
	{
		private string callStack;

		private NIOException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			this.callStack = info.GetString("CallStack");
		}

		internal NIOException(string message, string callStack, Exception innerException) : base(message, innerException)
		{
			this.callStack = callStack;
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("CallStack", this.callStack, typeof(string));
		}

		public override string StackTrace { get { return callStack + base.StackTrace; } }

		public int Code { get { return NResult.EIO; } }

		public string UnmanagedStackTrace { get { return this.callStack; } }

		public string ManagedStackTrace { get { return base.StackTrace; } }
	}

	[Serializable]
	internal sealed class NEndOfStreamException : EndOfStreamException, INeurotecException
	{
		private string callStack;

		private NEndOfStreamException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			this.callStack = info.GetString("CallStack");
		}

		internal NEndOfStreamException(string message, string callStack, Exception innerException) : base(message, innerException)
		{
			this.callStack = callStack;
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("CallStack", this.callStack, typeof(string));
		}

		public override string StackTrace { get { return callStack + base.StackTrace; } }

		public int Code { get { return NResult.EEndOfStream; } }

		public string UnmanagedStackTrace { get { return this.callStack; } }

		public string ManagedStackTrace { get { return base.StackTrace; } }
	}

	[Serializable]
	internal sealed class NExternalException : ExternalException, INeurotecException
	{
		private string callStack;

		private NExternalException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			this.callStack = info.GetString("CallStack");
		}

		/// <summary>
		/// Unlike the other four types, this one takes no inner exception and passes only the
		/// message to its base.
		/// </summary>
		internal NExternalException(string message, string callStack) : base(message)
		{
			this.callStack = callStack;
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("CallStack", this.callStack, typeof(string));
		}

		public override string StackTrace { get { return callStack + base.StackTrace; } }

		public int Code { get { return NResult.EExternal; } }

		public string UnmanagedStackTrace { get { return this.callStack; } }

		public string ManagedStackTrace { get { return base.StackTrace; } }
	}
}
