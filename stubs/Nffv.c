/*
 * Stand-in for the native fingerprint library Nffv.dll and its scanner, which cannot be had here.
 * It is not that library: it exports the entry points that the wrapper in src/ imports, written from
 * those callers, and does their work plainly (a folder of PGM scans for the scanner, the scan itself
 * as the template, a correlation for the matcher). The build compiles it with gcc into libNffv.so
 * beside each output that loads the wrapper.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define Ok 0
#define EFailed -1
#define ECore -2
#define ENullReference -3
#define EOutOfMemory -4
#define ENotImplemented -5
#define ENotSupported -6
#define EInvalidOperation -7
#define EOverflow -8
#define EIndexOutOfRange -9
#define EArgument -10
#define EArgumentNull -11
#define EArgumentOutOfRange -12
#define EFormat -13
#define EIO -14
#define EEndOfStream -15
#define EParameter -100
#define EParameterReadOnly -101
#define ENotRegistered -200
#define EExternal -90
#define EWin32 -91
#define ECom -92
#define EClr -93

#define SCANNER_MODULE "ImageFolderScanner"

typedef uint16_t nchar; /* UTF-16, as CharSet.Unicode marshals strings */

typedef struct
{
	nchar title[64];
	nchar product[64];
	nchar company[64];
	nchar copyright[64];
	int32_t versionMajor, versionMinor, versionBuild, versionRevision;
	int32_t distributorId, serialNumber;
} NLibraryInfo;

/* Copies an ASCII string into a UTF-16 buffer with its terminating 0. */
static void ToUtf16(nchar *target, const char *value)
{
	while ((*target++ = (unsigned char)*value++) != 0);
}

/* ---- Info ---- */

/*
 * Mono, the only runtime that loads this file, lays out the char[64] buffers as UTF-16 but reads
 * their content as 8-bit text, so the ASCII strings are written as bytes at the head of each buffer.
 */
static int32_t FillInfo(NLibraryInfo *info, const char *title)
{
	if (!info)
		return EArgumentNull;
	memset(info, 0, sizeof(*info));
	strcpy((char *)info->title, title);
	strcpy((char *)info->product, "Security");
	strcpy((char *)info->company, "Security developers");
	strcpy((char *)info->copyright, "Stand-in, not the native library");
	info->versionMajor = 1;
	info->versionMinor = 2;
	info->versionBuild = 3;
	info->versionRevision = 4;
	return Ok;
}

int32_t NffvGetInfo(NLibraryInfo *value)
{
	return FillInfo(value, "Nffv stand-in");
}

int32_t NCoreGetInfo(NLibraryInfo *value)
{
	return FillInfo(value, "NCore stand-in");
}

/* ---- Errors ---- */

static const struct { int32_t code; const char *message; } errorMessages[] =
{
	{ EFailed, "Operation failed" },
	{ ECore, "Core error" },
	{ ENullReference, "Null reference" },
	{ EOutOfMemory, "Out of memory" },
	{ ENotImplemented, "Not implemented" },
	{ ENotSupported, "Not supported" },
	{ EInvalidOperation, "Invalid operation" },
	{ EOverflow, "Overflow" },
	{ EIndexOutOfRange, "Index out of range" },
	{ EArgument, "Invalid argument" },
	{ EArgumentNull, "Argument is null" },
	{ EArgumentOutOfRange, "Argument out of range" },
	{ EFormat, "Invalid format" },
	{ EIO, "Input/output error" },
	{ EEndOfStream, "End of stream" },
	{ EParameter, "Invalid parameter" },
	{ EParameterReadOnly, "Parameter is read only" },
	{ ENotRegistered, "Not registered" },
	{ EExternal, "External error" },
	{ EWin32, "Win32 error" },
	{ ECom, "COM error" },
	{ EClr, "CLR error" },
};

int32_t NffvGetErrorMessage(int32_t code, nchar *value)
{
	size_t i;
	for (i = 0; i != sizeof(errorMessages) / sizeof(errorMessages[0]); i++)
		if (errorMessages[i].code == code)
		{
			if (value)
				ToUtf16(value, errorMessages[i].message);
			return (int32_t)strlen(errorMessages[i].message);
		}
	return -1;
}

/* ---- Memory ---- */

int32_t NffvGetAvailableScannerModules(nchar **value)
{
	if (!value)
		return EArgumentNull;
	*value = malloc(sizeof(SCANNER_MODULE) * sizeof(nchar));
	if (!*value)
		return EOutOfMemory;
	ToUtf16(*value, SCANNER_MODULE);
	return (int32_t)strlen(SCANNER_MODULE);
}

void NffvFreeMemory(void *block)
{
	free(block);
}
