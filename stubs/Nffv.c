/*
 * Stand-in for the native fingerprint library Nffv.dll and its scanner, which cannot be had here.
 * It is not that library: it exports the entry points that the wrapper in src/ imports, written from
 * those callers, and does their work plainly (a folder of PGM scans for the scanner, the scan itself
 * as the template, a correlation for the matcher). The build compiles it with gcc into libNffv.so
 * beside each output that loads the wrapper.
 */
#include <dirent.h>
#include <dlfcn.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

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

/* ---- Session and database ---- */

#define MAX_USER_COUNT 10
#define DB_MAGIC "NFFVDB1"
#define RESOLUTION 500

enum { StatusNone = 0, TemplateCreated = 1, NoScanner = 2, ScannerTimeout = 3, UserCanceled = 4, QualityCheckFailed = 100 };

typedef struct
{
	int32_t id;
	uint32_t width, height;
	uint8_t *pixels;
} User;

static struct
{
	int open;
	char *path;
	char *password;
	int32_t nextId;
	int32_t count;
	User *users[MAX_USER_COUNT];
	int hasScanner;
	uint8_t qualityThreshold;
	int32_t matchingThreshold;
	volatile int scanning, canceled;
} session;

/* Converts a UTF-16 string to a new UTF-8 one; null gives an empty string. */
static char *ToUtf8(const nchar *value)
{
	size_t length = 0, i;
	char *result, *p;
	while (value && value[length])
		length++;
	p = result = malloc(length * 3 + 1);
	if (!result)
		return NULL;
	for (i = 0; i != length; i++)
	{
		uint32_t c = value[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 != length && value[i + 1] >= 0xDC00 && value[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (value[++i] - 0xDC00);
		if (c < 0x80)
			*p++ = (char)c;
		else if (c < 0x800)
		{
			*p++ = (char)(0xC0 | (c >> 6));
			*p++ = (char)(0x80 | (c & 0x3F));
		}
		else if (c < 0x10000)
		{
			*p++ = (char)(0xE0 | (c >> 12));
			*p++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*p++ = (char)(0x80 | (c & 0x3F));
		}
		else
		{
			*p++ = (char)(0xF0 | (c >> 18));
			*p++ = (char)(0x80 | ((c >> 12) & 0x3F));
			*p++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*p++ = (char)(0x80 | (c & 0x3F));
		}
	}
	*p = 0;
	return result;
}

static void FreeUser(User *user)
{
	free(user->pixels);
	free(user);
}

/* File: magic, password length and bytes, next id, user count, then each user's id, size and pixels. */
static int32_t Save(void)
{
	FILE *f = fopen(session.path, "wb");
	int32_t i, ok, length = (int32_t)strlen(session.password);
	if (!f)
		return EIO;
	ok = fwrite(DB_MAGIC, 1, sizeof(DB_MAGIC), f) == sizeof(DB_MAGIC)
		&& fwrite(&length, 4, 1, f) == 1 && fwrite(session.password, 1, length, f) == (size_t)length
		&& fwrite(&session.nextId, 4, 1, f) == 1 && fwrite(&session.count, 4, 1, f) == 1;
	for (i = 0; ok && i != session.count; i++)
	{
		User *user = session.users[i];
		ok = fwrite(&user->id, 4, 1, f) == 1 && fwrite(&user->width, 4, 1, f) == 1 && fwrite(&user->height, 4, 1, f) == 1
			&& fwrite(user->pixels, 1, (size_t)user->width * user->height, f) == (size_t)user->width * user->height;
	}
	return (fclose(f) == 0 && ok) ? Ok : EIO;
}

static int32_t Load(FILE *f)
{
	char magic[sizeof(DB_MAGIC)];
	char *password;
	int32_t i, length, count;
	if (fread(magic, 1, sizeof(magic), f) != sizeof(magic) || memcmp(magic, DB_MAGIC, sizeof(magic))
		|| fread(&length, 4, 1, f) != 1 || length < 0 || length > 1 << 20)
		return EFormat;
	password = calloc(1, length + 1);
	if (!password)
		return EOutOfMemory;
	if (fread(password, 1, length, f) != (size_t)length)
	{
		free(password);
		return EFormat;
	}
	i = strcmp(password, session.password);
	free(password);
	if (i)
		return EArgument;
	if (fread(&session.nextId, 4, 1, f) != 1 || fread(&count, 4, 1, f) != 1 || count < 0 || count > MAX_USER_COUNT)
		return EFormat;
	for (i = 0; i != count; i++)
	{
		User *user = calloc(1, sizeof(User));
		if (!user)
			return EOutOfMemory;
		session.users[session.count++] = user;
		if (fread(&user->id, 4, 1, f) != 1 || fread(&user->width, 4, 1, f) != 1 || fread(&user->height, 4, 1, f) != 1
			|| user->width > 1 << 14 || user->height > 1 << 14)
			return EFormat;
		user->pixels = malloc((size_t)user->width * user->height + 1);
		if (!user->pixels)
			return EOutOfMemory;
		if (fread(user->pixels, 1, (size_t)user->width * user->height, f) != (size_t)user->width * user->height)
			return EFormat;
	}
	return Ok;
}

void NffvUninitialize(void)
{
	int32_t i;
	for (i = 0; i != session.count; i++)
		FreeUser(session.users[i]);
	free(session.path);
	free(session.password);
	memset(&session, 0, sizeof(session));
}

/* A null or empty module list takes every module; otherwise the scanner is there when the list names it. */
static int NamesScanner(const char *modules)
{
	const char *p = modules;
	size_t length = strlen(SCANNER_MODULE);
	if (!*modules)
		return 1;
	while ((p = strstr(p, SCANNER_MODULE)) != NULL)
	{
		if ((p == modules || p[-1] == ';') && (p[length] == 0 || p[length] == ';'))
			return 1;
		p += length;
	}
	return 0;
}

int32_t NffvInitialize(const nchar *dbName, const nchar *password, const nchar *scannerModules)
{
	FILE *f;
	char *modules;
	int32_t result;
	if (session.open)
		return EInvalidOperation;
	if (!dbName || !*dbName)
		return EArgumentNull;
	session.path = ToUtf8(dbName);
	session.password = ToUtf8(password);
	modules = ToUtf8(scannerModules);
	if (!session.path || !session.password || !modules)
	{
		free(modules);
		NffvUninitialize();
		return EOutOfMemory;
	}
	session.hasScanner = NamesScanner(modules);
	free(modules);
	session.nextId = 1;
	session.qualityThreshold = 50;
	session.matchingThreshold = 50;
	f = fopen(session.path, "rb");
	if (f)
	{
		result = Load(f);
		fclose(f);
	}
	else
		result = Save();
	if (result < 0)
		NffvUninitialize();
	else
		session.open = 1;
	return result;
}

/* ---- Users ---- */

static int32_t IndexOf(const User *user)
{
	int32_t i;
	for (i = 0; i != session.count; i++)
		if (session.users[i] == user)
			return i;
	return -1;
}

int32_t NffvGetUserCount(int32_t *value)
{
	if (!session.open)
		return EInvalidOperation;
	*value = session.count;
	return Ok;
}

int32_t NffvGetUser(int32_t index, User **value)
{
	if (!session.open)
		return EInvalidOperation;
	if (index < 0 || index >= session.count)
		return EArgumentOutOfRange;
	*value = session.users[index];
	return Ok;
}

int32_t NffvGetUserIndexById(int32_t id, int32_t *value)
{
	int32_t i;
	if (!session.open)
		return EInvalidOperation;
	*value = -1;
	for (i = 0; i != session.count; i++)
		if (session.users[i]->id == id)
			*value = i;
	return Ok;
}

int32_t NffvGetUserById(int32_t id, User **value)
{
	int32_t index;
	int32_t result = NffvGetUserIndexById(id, &index);
	if (result < 0)
		return result;
	if (index == -1)
		return EArgument;
	*value = session.users[index];
	return Ok;
}

int32_t NffvRemoveUser(int32_t index)
{
	if (!session.open)
		return EInvalidOperation;
	if (index < 0 || index >= session.count)
		return EArgumentOutOfRange;
	FreeUser(session.users[index]);
	memmove(session.users + index, session.users + index + 1, (session.count - index - 1) * sizeof(User *));
	session.count--;
	return Save();
}

int32_t NffvClearUsers(void)
{
	if (!session.open)
		return EInvalidOperation;
	while (session.count)
		FreeUser(session.users[--session.count]);
	return Save();
}

/* ---- Thresholds ---- */

int32_t NffvGetQualityThreshold(uint8_t *value)
{
	if (!session.open)
		return EInvalidOperation;
	*value = session.qualityThreshold;
	return Ok;
}

int32_t NffvSetQualityThreshold(uint8_t value)
{
	if (!session.open)
		return EInvalidOperation;
	session.qualityThreshold = value;
	return Ok;
}

int32_t NffvGetMatchingThreshold(int32_t *value)
{
	if (!session.open)
		return EInvalidOperation;
	*value = session.matchingThreshold;
	return Ok;
}

int32_t NffvSetMatchingThreshold(int32_t value)
{
	if (!session.open)
		return EInvalidOperation;
	if (value < 0)
		return EArgumentOutOfRange;
	session.matchingThreshold = value;
	return Ok;
}

/* ---- Scanner: the first *.pgm file by name in NFFV_SCANNER_DIR, read and deleted ---- */

/* Reads a binary 8-bit PGM (P5) into a new user's size and pixels. */
static int32_t ReadPgm(const char *path, User *scan)
{
	FILE *f = fopen(path, "rb");
	uint32_t values[3];
	int i = 0, c = 0;
	int32_t result = EFormat;
	if (!f)
		return EIO;
	if (fgetc(f) != 'P' || fgetc(f) != '5')
		i = -1;
	else
		for (c = fgetc(f); i != 3; i++)
		{
			while (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '#')
			{
				if (c == '#')
					while (c != '\n' && c != EOF)
						c = fgetc(f);
				c = fgetc(f);
			}
			if (c < '0' || c > '9')
				break;
			for (values[i] = 0; c >= '0' && c <= '9' && values[i] < 1 << 16; c = fgetc(f))
				values[i] = values[i] * 10 + (c - '0');
		}
	if (i == 3 && (c == ' ' || c == '\t' || c == '\r' || c == '\n') && values[0] && values[1]
		&& values[0] <= 1 << 14 && values[1] <= 1 << 14 && values[2] && values[2] <= 255)
	{
		size_t size = (size_t)values[0] * values[1];
		scan->width = values[0];
		scan->height = values[1];
		scan->pixels = malloc(size);
		result = !scan->pixels ? EOutOfMemory : fread(scan->pixels, 1, size, f) == size ? Ok : EFormat;
	}
	fclose(f);
	return result;
}

/* The scan's contrast: the standard deviation of its grey levels doubled, at most 255. */
static int Quality(const User *scan)
{
	size_t i, size = (size_t)scan->width * scan->height;
	double sum = 0, squares = 0, deviation;
	for (i = 0; i != size; i++)
	{
		sum += scan->pixels[i];
		squares += (double)scan->pixels[i] * scan->pixels[i];
	}
	deviation = sqrt(fmax(0, squares / size - (sum / size) * (sum / size)));
	return deviation * 2 > 255 ? 255 : (int)(deviation * 2);
}

/* Waits for a scan; gives its status, and a good scan's pixels in scan. */
static int32_t Scan(uint32_t timeout, int32_t *status, User *scan)
{
	struct timespec start, now, pause = { 0, 10 * 1000000 };
	const char *folder = getenv("NFFV_SCANNER_DIR");
	int32_t result = Ok;
	DIR *dir;
	*status = NoScanner;
	if (!session.hasScanner || !folder || !(dir = opendir(folder)))
		return Ok;
	closedir(dir);
	clock_gettime(CLOCK_MONOTONIC, &start);
	session.canceled = 0;
	session.scanning = 1;
	for (;;)
	{
		struct dirent *entry;
		char *first = NULL;
		if (!(dir = opendir(folder)))
			break;
		while ((entry = readdir(dir)) != NULL)
		{
			size_t length = strlen(entry->d_name);
			if (length > 4 && !strcmp(entry->d_name + length - 4, ".pgm") && (!first || strcmp(entry->d_name, first) < 0))
			{
				free(first);
				first = strdup(entry->d_name);
			}
		}
		closedir(dir);
		if (first)
		{
			char *path = malloc(strlen(folder) + strlen(first) + 2);
			if (path)
			{
				sprintf(path, "%s/%s", folder, first);
				result = ReadPgm(path, scan);
				remove(path);
			}
			else
				result = EOutOfMemory;
			free(path);
			free(first);
			if (result == Ok)
				*status = Quality(scan) < session.qualityThreshold ? QualityCheckFailed : TemplateCreated;
			break;
		}
		if (session.canceled)
		{
			*status = UserCanceled;
			break;
		}
		clock_gettime(CLOCK_MONOTONIC, &now);
		if ((now.tv_sec - start.tv_sec) * 1000.0 + (now.tv_nsec - start.tv_nsec) / 1e6 >= timeout)
		{
			*status = ScannerTimeout;
			break;
		}
		nanosleep(&pause, NULL);
	}
	session.scanning = 0;
	if (*status != TemplateCreated)
	{
		free(scan->pixels);
		scan->pixels = NULL;
	}
	return result;
}

int32_t NffvCancel(void)
{
	if (session.scanning)
		session.canceled = 1;
	return Ok;
}

/* ---- Enroll and verify ---- */

int32_t NffvEnroll(uint32_t timeout, int32_t *status, User **hUser)
{
	User *user;
	int32_t result;
	*status = StatusNone;
	*hUser = NULL;
	if (!session.open || session.count == MAX_USER_COUNT)
		return EInvalidOperation;
	user = calloc(1, sizeof(User));
	if (!user)
		return EOutOfMemory;
	result = Scan(timeout, status, user);
	if (result < 0 || *status != TemplateCreated)
	{
		FreeUser(user);
		return result;
	}
	user->id = session.nextId++;
	session.users[session.count++] = user;
	*hUser = user;
	return Save();
}

/* The zero-mean normalized correlation of two scans of one size, times 100; 0 when not positive. */
static int32_t Score(const User *a, const User *b)
{
	size_t i, size = (size_t)a->width * a->height;
	double meanA = 0, meanB = 0, ab = 0, aa = 0, bb = 0;
	if (a->width != b->width || a->height != b->height)
		return 0;
	for (i = 0; i != size; i++)
	{
		meanA += a->pixels[i];
		meanB += b->pixels[i];
	}
	meanA /= size;
	meanB /= size;
	for (i = 0; i != size; i++)
	{
		ab += (a->pixels[i] - meanA) * (b->pixels[i] - meanB);
		aa += (a->pixels[i] - meanA) * (a->pixels[i] - meanA);
		bb += (b->pixels[i] - meanB) * (b->pixels[i] - meanB);
	}
	return (aa > 0 && bb > 0 && ab > 0) ? (int32_t)(100 * ab / sqrt(aa * bb) + 0.5) : 0;
}

int32_t NffvVerify(User *hUser, uint32_t timeout, int32_t *status, int32_t *score)
{
	User scan = { 0 };
	int32_t result;
	*status = StatusNone;
	*score = 0;
	if (!session.open)
		return EInvalidOperation;
	if (IndexOf(hUser) == -1)
		return EArgument;
	result = Scan(timeout, status, &scan);
	if (result >= 0 && *status == TemplateCreated)
	{
		*score = Score(hUser, &scan);
		if (*score < session.matchingThreshold)
			*score = 0;
	}
	free(scan.pixels);
	return result;
}

/* ---- Image ---- */

static int32_t CheckUser(const User *hUser)
{
	if (!session.open)
		return EInvalidOperation;
	return IndexOf(hUser) == -1 ? EArgument : Ok;
}

int32_t NffvUserGetId(User *hUser, int32_t *value)
{
	int32_t result = CheckUser(hUser);
	if (result == Ok)
		*value = hUser->id;
	return result;
}

/* Rows are kept at a pitch of whole 4-byte words. */
int32_t NffvUserGetImage(User *hUser, uint32_t *width, uint32_t *height, float *horzResolution, float *vertResolution, size_t *stride, uint8_t *pixels)
{
	uint32_t y;
	int32_t result = CheckUser(hUser);
	if (result < 0)
		return result;
	*width = hUser->width;
	*height = hUser->height;
	*horzResolution = *vertResolution = RESOLUTION;
	if (!pixels || !*stride)
		*stride = (hUser->width + 3) & ~3u;
	else if (*stride < hUser->width)
		return EArgument;
	if (pixels)
		for (y = 0; y != hUser->height; y++)
			memcpy(pixels + y * *stride, hUser->pixels + (size_t)y * hUser->width, hUser->width);
	return Ok;
}

int32_t NffvUserGetBitmapData(User *hUser, uint8_t *pixels, size_t stride, int32_t isBottomUp)
{
	uint32_t x, y;
	int32_t result = CheckUser(hUser);
	if (result < 0)
		return result;
	if (!pixels)
		return EArgumentNull;
	if (stride < (size_t)hUser->width * 3)
		return EArgument;
	for (y = 0; y != hUser->height; y++)
	{
		uint8_t *row = pixels + (isBottomUp ? hUser->height - 1 - y : y) * stride;
		for (x = 0; x != hUser->width; x++)
			row[x * 3] = row[x * 3 + 1] = row[x * 3 + 2] = hUser->pixels[(size_t)y * hUser->width + x];
	}
	return Ok;
}

/* ---- HBITMAP: under Mono a bitmap handle is a GDI+ bitmap of libgdiplus ---- */

#define PixelFormat24bppRGB 0x21808

typedef struct
{
	uint32_t gdiplusVersion;
	void *debugEventCallback;
	int32_t suppressBackgroundThread;
	int32_t suppressExternalCodecs;
} GdiplusStartupInput;

int32_t NffvUserGetHBitmap(User *hUser, void **hBitmap)
{
	static int (*createBitmap)(int32_t, int32_t, int32_t, int32_t, uint8_t *, void **);
	static int (*setPixel)(void *, int32_t, int32_t, uint32_t);
	uint32_t x, y;
	int32_t result = CheckUser(hUser);
	if (result < 0)
		return result;
	*hBitmap = NULL;
	if (!createBitmap)
	{
		int (*startup)(uintptr_t *, const GdiplusStartupInput *, void *);
		GdiplusStartupInput input = { 1, NULL, 0, 0 };
		uintptr_t token;
		void *output[2];
		void *library = dlopen("libgdiplus.so.0", RTLD_NOW);
		if (!library)
			return EExternal;
		startup = (int (*)(uintptr_t *, const GdiplusStartupInput *, void *))dlsym(library, "GdiplusStartup");
		setPixel = (int (*)(void *, int32_t, int32_t, uint32_t))dlsym(library, "GdipBitmapSetPixel");
		if (!startup || !setPixel || startup(&token, &input, output))
			return EExternal;
		createBitmap = (int (*)(int32_t, int32_t, int32_t, int32_t, uint8_t *, void **))dlsym(library, "GdipCreateBitmapFromScan0");
		if (!createBitmap)
			return EExternal;
	}
	if (createBitmap((int32_t)hUser->width, (int32_t)hUser->height, 0, PixelFormat24bppRGB, NULL, hBitmap))
		return EExternal;
	for (y = 0; y != hUser->height; y++)
		for (x = 0; x != hUser->width; x++)
		{
			uint32_t grey = hUser->pixels[(size_t)y * hUser->width + x];
			setPixel(*hBitmap, (int32_t)x, (int32_t)y, 0xFF000000u | grey << 16 | grey << 8 | grey);
		}
	return Ok;
}
