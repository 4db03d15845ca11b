/*
 * Delegate type taking an NLibraryInfo and returning an int.
 */
namespace Neurotec
{
	public delegate int NLibraryGetInfo(NLibraryInfo value);
}
