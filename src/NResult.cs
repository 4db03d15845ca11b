/*
 * Defines the native result convention: zero and positive values mean success and may carry data,
 * such as a string length, while negative values are error codes. Check lets successes through,
 * and RaiseError turns a failure into the exception NError builds for that code.
 */
using System;

namespace Neurotec
{
	public static class NResult
	{
		#region Public constants
		public const int Ok = 0;

		public const int EFailed = -1;
		public const int ECore = -2;

		public const int ENullReference = -3;
		public const int EOutOfMemory = -4;
		public const int ENotImplemented = -5;
		public const int ENotSupported = -6;
		public const int EInvalidOperation = -7;
		public const int EOverflow = -8;
		public const int EIndexOutOfRange = -9;
		public const int EArgument = -10;
		public const int EArgumentNull = -11;
		public const int EArgumentOutOfRange = -12;
		public const int EFormat = -13;
		public const int EIO = -14;
		public const int EEndOfStream = -15;

		public const int EParameter = -100;
		public const int EParameterReadOnly = -101;

		public const int ENotRegistered = -200;

		public const int EExternal = -90;
		public const int EWin32 = -91;
		public const int ECom = -92;
		public const int EClr = -93;
		#endregion

		#region Public static methods
		public static bool IsFailed(int result)
		{
			return result < 0;
		}

		public static bool IsSucceeded(int result)
		{
			return result >= 0;
		}

		public static void Check(int result)
		{
			if (IsFailed(result))
				RaiseError(result);
		}

		public static void RaiseError(int error)
		{
			// Nonnegative values are not errors, so passing one to RaiseError is reported as a bad
			// argument rather than a native failure.
			if (error >= 0)
				throw new ArgumentOutOfRangeException("error", "error is greater than or equal to zero");
			throw NError.GetLast(error);
		}
		#endregion
	}
}
