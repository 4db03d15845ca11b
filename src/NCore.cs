/*
 * Exposes two library-level native calls: version information filled through
 * NLibraryInfo.Retrieve, and release of memory blocks the native library allocated, as
 * GetAvailableScannerModules does with its string buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace Neurotec
{
	public static class NCore
	{
		#region Unmanaged functions
		public const string DllName = "Nffv.dll";

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private static extern Int32 NCoreGetInfo([Out] NLibraryInfo value);

		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		private static extern void NffvFreeMemory(IntPtr pBlock);
		#endregion

		#region Public static methods
		public static NLibraryInfo GetInfo()
		{
			return NLibraryInfo.Retrieve(NCoreGetInfo);
		}

		public static void Free(IntPtr pBlock)
		{
			NffvFreeMemory(pBlock);
		}
		#endregion
	}
}
