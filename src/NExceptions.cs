/*
 * Defines the contract shared by Neurotec exceptions, plus a general exception type that stores
 * its numeric code in the object and serializes it together with the unmanaged call stack.
 */
using System;
using System.Runtime.Serialization;

namespace Neurotec
{
	public interface INeurotecException
	{
		int Code { get; }

		string UnmanagedStackTrace { get; }

		string ManagedStackTrace { get; }
	}

	[Serializable]
	public class NeurotecException : Exception, INeurotecException
	{
		private int code;
		private string callStack;

		/// <summary>
		/// Protected so derived types can deserialize; it reads the "Code" and "CallStack" entries
		/// that GetObjectData writes.
		/// </summary>
		protected NeurotecException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			this.code = info.GetInt32("Code");
			this.callStack = info.GetString("CallStack");
		}

		internal NeurotecException(int code, string message, string callStack, Exception innerException) : base(message, innerException)
		{
			this.code = code;
			this.callStack = callStack;
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("Code", this.code, typeof(int));
			info.AddValue("CallStack", this.callStack, typeof(string));
		}

		public override string StackTrace { get { return callStack + base.StackTrace; } }

		public int Code { get { return this.code; } }

		public string UnmanagedStackTrace { get { return this.callStack; } }

		public string ManagedStackTrace { get { return base.StackTrace; } }
	}
}
