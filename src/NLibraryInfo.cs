/*
 * Receives version and identity data from a native info call. The sequential Unicode layout is
 * four fixed 64-character arrays followed by six 32-bit integers, and the delegate Retrieve is
 * given fills it in place. The properties then turn those fields into strings and a Version.
 */
using System;
using System.Runtime.InteropServices;

namespace Neurotec
{
	[Serializable]
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public sealed class NLibraryInfo
	{
		#region Constants
		private const int TitleMaxLength = 64;
		private const int ProductMaxLength = 64;
		private const int CompanyMaxLength = 64;
		private const int CopyrightMaxLength = 64;
		#endregion

		#region Fields
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = TitleMaxLength)]
		private char[] title = new char[TitleMaxLength];
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = ProductMaxLength)]
		private char[] product = new char[ProductMaxLength];
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = CompanyMaxLength)]
		private char[] company = new char[CompanyMaxLength];
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = CopyrightMaxLength)]
		private char[] copyright = new char[CopyrightMaxLength];
		private Int32 versionMajor;
		private Int32 versionMinor;
		private Int32 versionBuild;
		private Int32 versionRevision;
		private Int32 distributorId;
		private Int32 serialNumber;
		#endregion

		#region Constructors
		internal NLibraryInfo()
			: base()
		{
		}
		#endregion
		#region Private static methods
		/// <summary>
		/// Cuts at the first NUL, so an array holding 'A', 'B', NUL gives "AB", and one with no NUL
		/// gives all 64 characters.
		/// </summary>
		private static string CharArrayToString(char[] value)
		{
			int length = value.Length;
			for (int i = 0; i != length; i++)
				if (value[i] == 0)
				{
					length = i;
					break;
				}
			return new string(value, 0, length);
		}
		#endregion

		#region Public static methods
		/// <summary>
		/// A negative result from the delegate throws, and the partly filled instance is discarded.
		/// </summary>
		public static NLibraryInfo Retrieve(NLibraryGetInfo getInfo)
		{
			NLibraryInfo info = new NLibraryInfo();
			NResult.Check(getInfo(info));
			return info;
		}
		#endregion

		#region Public properties
		public string Title { get { return CharArrayToString(title); } }
		public string Product { get { return CharArrayToString(product); } }
		public string Company { get { return CharArrayToString(company); } }
		public string Copyright { get { return CharArrayToString(copyright); } }
		/// <summary>
		/// Version's constructor throws ArgumentOutOfRangeException if any of the four components
		/// is negative.
		/// </summary>
		public Version Version { get { return new Version(versionMajor, versionMinor, versionBuild, versionRevision); } }
		public Int32 DistributorId { get { return distributorId; } }
		public Int32 SerialNumber { get { return serialNumber; } }
		#endregion
	}
}
