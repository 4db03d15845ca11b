/*
 * Defines serializable exception types on top of NeurotecException, each passing a result code,
 * message, call stack and inner exception to the base constructor. Only code in the same assembly
 * can create them, because the constructors that take a message are internal. The serialization
 * constructors rebuild an instance from SerializationInfo.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Runtime.Serialization;

namespace Neurotec
{
	[Serializable]
	public sealed class NWrappedException : NeurotecException
	{
		/// <summary>
		/// The caller supplies the code, so this type can carry any result code.
		/// </summary>
		internal NWrappedException(int code, string message, string callStack, Exception innerException)
			: base(code, message, callStack, innerException)
		{
		}

		private NWrappedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}

	[Serializable]
	public class ParameterException : NeurotecException
	{
		/// <summary>
		/// Uses NResult.EParameter as the code, passing it through the overload that takes a code.
		/// </summary>
		internal ParameterException(string message, string callStack, Exception innerException)
			: this(NResult.EParameter, message, callStack, innerException)
		{
		}

		internal ParameterException(int code, string message, string callStack, Exception innerException)
			: base(code, message, callStack, innerException)
		{
		}

		/// <summary>
		/// Protected rather than private because ParameterReadOnlyException's deserialization
		/// constructor chains to it.
		/// </summary>
		protected ParameterException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}

	[Serializable]
	public sealed class ParameterReadOnlyException : ParameterException
	{
		private ParameterReadOnlyException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		internal ParameterReadOnlyException(string message, string callStack, Exception innerException)
			: base(NResult.EParameterReadOnly, message, callStack, innerException)
		{
		}
	}

	[Serializable]
	public sealed class NotRegisteredException : NeurotecException
	{
		private NotRegisteredException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Always uses NResult.ENotRegistered as the code.
		/// </summary>
		internal NotRegisteredException(string message, string callStack, Exception innerException)
			: base(NResult.ENotRegistered, message, callStack, innerException)
		{
		}
	}
}
