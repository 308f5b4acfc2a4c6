/*
 * Stand-in for the Windows kernel32 calls that CyreZo makes, for an OS that isn't Windows: serial
 * ports and the device behind them, events, local memory, system and volume information.
 *
 * The device: each port COMn (\\.\COMn too) is a loopback plug. What is written to it is received
 * on it; RTS shows as CTS, DTR as DSR and carrier detect, and a break that is set is received as a
 * break. A port is open to one handle at a time. Overlapped calls complete within the call.
 * Errors go through errno, which Mono hands on as the Win32 error code; success sets it to 0.
 */
#include <ctype.h>
#include <errno.h>
#include <mntent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>
#include <time.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef uint16_t WORD;
typedef int BOOL;
typedef intptr_t HANDLE;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_DIR_NOT_ROOT 144
#define ERROR_IO_PENDING 997
#define ERROR_NOACCESS 998
#define ERROR_TOO_MANY_OPEN_FILES 4

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFF
#define INFINITE 0xFFFFFFFF

#define EV_RXCHAR 0x0001
#define EV_CTS 0x0008
#define EV_DSR 0x0010
#define EV_RLSD 0x0020
#define EV_BREAK 0x0040

#define MS_CTS_ON 0x10
#define MS_DSR_ON 0x20
#define MS_RLSD_ON 0x80

#define PURGE_RXCLEAR 0x0008
#define LMEM_ZEROINIT 0x0040
#define DCB_FBINARY 0x0001

typedef struct {
	DWORD DCBlength, BaudRate, BitField;
	WORD wReserved, XonLim, XoffLim;
	uint8_t ByteSize, Parity, StopBits;
	char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
	WORD wReserved1;
} DCB;

typedef struct {
	DWORD dwSize;
	WORD wVersion, wReserved;
	DCB dcb;
	DWORD dwProviderSubType, dwProviderOffset, dwProviderSize;
	WORD wcProviderData;
} COMMCONFIG;

typedef struct {
	DWORD ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant;
	DWORD WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

typedef struct {
	DWORD fBitFields, cbInQue, cbOutQue;
} COMSTAT;

/* As CyreZo declares it: four DWORDs, then the event's handle. */
typedef struct {
	DWORD Internal, InternalHigh, Offset, OffsetHigh;
	HANDLE hEvent;
} OVERLAPPED;

typedef struct {
	WORD wProcessorArchitecture, wReserved;
	DWORD dwPageSize;
	void *lpMinimumApplicationAddress, *lpMaximumApplicationAddress;
	uintptr_t dwActiveProcessorMask;
	DWORD dwNumberOfProcessors, dwProcessorType, dwAllocationGranularity;
	WORD wProcessorLevel, wProcessorRevision;
} SYSTEM_INFO;

enum kind { FREE, PORT, EVENT };

struct object {
	enum kind kind;
	/* an event */
	int signaled, manualReset;
	/* a port */
	int number, rts, dtr, brk;
	DWORD mask, pending;
	DCB dcb;
	COMMTIMEOUTS timeouts;
	unsigned char *queue;
	DWORD queued, queueSize;
};

/* Handle n is objects[n]; 0 is never given out. */
#define MAX_HANDLES 256
static struct object objects[MAX_HANDLES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;

static BOOL fail(int error)
{
	errno = error;
	return 0;
}

static BOOL succeed(void)
{
	errno = 0;
	return 1;
}

static HANDLE invalidHandle(int error)
{
	errno = error;
	return -1;
}

/* The object of a handle, if it is of that kind; called with the lock held. */
static struct object *find(HANDLE handle, enum kind kind)
{
	if (handle <= 0 || handle >= MAX_HANDLES || objects[handle].kind != kind)
		return NULL;
	return &objects[handle];
}

static HANDLE allocate(enum kind kind)
{
	for (HANDLE h = 1; h < MAX_HANDLES; h++)
		if (objects[h].kind == FREE) {
			memset(&objects[h], 0, sizeof objects[h]);
			objects[h].kind = kind;
			return h;
		}
	return 0;
}

static void setEvent(HANDLE handle)
{
	struct object *event = find(handle, EVENT);
	if (event)
		event->signaled = 1;
	pthread_cond_broadcast(&changed);
}

/* The number of a port's name, COMn or \\.\COMn, or 0 when the name is no port's. */
static int portNumber(const char *name)
{
	if (name == NULL)
		return 0;
	if (strncmp(name, "\\\\.\\", 4) == 0)
		name += 4;
	if (strncasecmp(name, "COM", 3) != 0 || !isdigit((unsigned char)name[3]) || name[3] == '0')
		return 0;
	char *end;
	long number = strtol(name + 3, &end, 10);
	return (*end == '\0' && number <= 255) ? (int)number : 0;
}

static void defaultDCB(DCB *dcb)
{
	memset(dcb, 0, sizeof *dcb);
	dcb->DCBlength = sizeof *dcb;
	dcb->BaudRate = 9600;
	dcb->BitField = DCB_FBINARY;
	dcb->ByteSize = 8;
}

/* Deadline of a wait of some milliseconds from now. */
static struct timespec deadline(DWORD milliseconds)
{
	struct timespec when;
	clock_gettime(CLOCK_REALTIME, &when);
	when.tv_sec += milliseconds / 1000;
	when.tv_nsec += (long)(milliseconds % 1000) * 1000000L;
	if (when.tv_nsec >= 1000000000L) {
		when.tv_sec++;
		when.tv_nsec -= 1000000000L;
	}
	return when;
}

/* Changes a line of a port, raising its events when it changes; called with the lock held. */
static void setLine(struct object *port, int *line, int value, DWORD events)
{
	if (*line != value) {
		*line = value;
		port->pending |= events;
		pthread_cond_broadcast(&changed);
	}
}

/* ---- ports ---- */

HANDLE CreateFile(const char *fileName, DWORD desiredAccess, int shareMode, int securityAttributes,
	int creationFlags, int otherFlags, int templateFile)
{
	int number = portNumber(fileName);
	if (number == 0)
		return invalidHandle(ERROR_FILE_NOT_FOUND);
	pthread_mutex_lock(&lock);
	for (HANDLE h = 1; h < MAX_HANDLES; h++)
		if (objects[h].kind == PORT && objects[h].number == number) {
			pthread_mutex_unlock(&lock);
			return invalidHandle(ERROR_ACCESS_DENIED);
		}
	HANDLE h = allocate(PORT);
	if (h) {
		objects[h].number = number;
		defaultDCB(&objects[h].dcb);
		objects[h].queueSize = 4096;
		objects[h].queue = malloc(objects[h].queueSize);
	}
	pthread_mutex_unlock(&lock);
	if (h == 0)
		return invalidHandle(ERROR_TOO_MANY_OPEN_FILES);
	succeed();
	return h;
}

BOOL CloseHandle(HANDLE handle)
{
	pthread_mutex_lock(&lock);
	struct object *object = find(handle, PORT);
	if (object == NULL)
		object = find(handle, EVENT);
	if (object) {
		free(object->queue);
		memset(object, 0, sizeof *object);
		pthread_cond_broadcast(&changed);
	}
	pthread_mutex_unlock(&lock);
	return object ? succeed() : fail(ERROR_INVALID_HANDLE);
}

BOOL GetDefaultCommConfig(const char *name, COMMCONFIG *config, DWORD *size)
{
	if (portNumber(name) == 0)
		return fail(ERROR_FILE_NOT_FOUND);
	if (*size < sizeof *config) {
		*size = sizeof *config;
		return fail(ERROR_INSUFFICIENT_BUFFER);
	}
	memset(config, 0, sizeof *config);
	config->dwSize = *size = sizeof *config;
	config->wVersion = 1;
	defaultDCB(&config->dcb);
	config->dwProviderSubType = 1; /* PST_RS232 */
	return succeed();
}

/* Runs body on the port of a handle with the lock held, or fails with ERROR_INVALID_HANDLE. */
#define WITH_PORT(handle, ...) do { \
		pthread_mutex_lock(&lock); \
		struct object *port = find(handle, PORT); \
		if (port) { __VA_ARGS__; } \
		pthread_mutex_unlock(&lock); \
		return port ? succeed() : fail(ERROR_INVALID_HANDLE); \
	} while (0)

BOOL GetCommState(HANDLE handle, DCB *dcb)
{
	WITH_PORT(handle, *dcb = port->dcb);
}

BOOL SetCommState(HANDLE handle, DCB *dcb)
{
	if (dcb->BaudRate == 0 || dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4 || dcb->StopBits > 2)
		return fail(ERROR_INVALID_PARAMETER);
	WITH_PORT(handle, port->dcb = *dcb);
}

/* Parses "baud=9600 parity=N data=8 stop=1" into the DCB; other fields stay as they are. */
BOOL BuildCommDCB(const char *definition, DCB *dcb)
{
	DCB built = *dcb;
	char copy[256];
	if (definition == NULL || strlen(definition) >= sizeof copy)
		return fail(ERROR_INVALID_PARAMETER);
	strcpy(copy, definition);
	char *rest = copy, *word;
	while ((word = strtok_r(rest, " \t", &rest)) != NULL) {
		char *value = strchr(word, '=');
		if (value == NULL || value[1] == '\0')
			return fail(ERROR_INVALID_PARAMETER);
		*value++ = '\0';
		char *end;
		long number = strtol(value, &end, 10);
		if (strcasecmp(word, "baud") == 0 && *end == '\0' && number > 0)
			built.BaudRate = (DWORD)number;
		else if (strcasecmp(word, "data") == 0 && *end == '\0' && number >= 5 && number <= 8)
			built.ByteSize = (uint8_t)number;
		else if (strcasecmp(word, "parity") == 0 && value[1] == '\0' && strchr("noems", tolower((unsigned char)value[0])))
			built.Parity = (uint8_t)(strchr("noems", tolower((unsigned char)value[0])) - "noems");
		else if (strcasecmp(word, "stop") == 0 && (strcmp(value, "1") == 0 || strcmp(value, "1.5") == 0 || strcmp(value, "2") == 0))
			built.StopBits = value[1] == '.' ? 1 : (value[0] == '2' ? 2 : 0);
		else
			return fail(ERROR_INVALID_PARAMETER);
	}
	built.DCBlength = sizeof built;
	built.BitField |= DCB_FBINARY;
	*dcb = built;
	return succeed();
}

BOOL SetupComm(HANDLE handle, DWORD inQueue, DWORD outQueue)
{
	if (inQueue == 0)
		return fail(ERROR_INVALID_PARAMETER);
	WITH_PORT(handle,
		unsigned char *queue = realloc(port->queue, inQueue);
		if (queue) {
			port->queue = queue;
			port->queueSize = inQueue;
			if (port->queued > inQueue)
				port->queued = inQueue;
		});
}

BOOL SetCommTimeouts(HANDLE handle, COMMTIMEOUTS *timeouts)
{
	WITH_PORT(handle, port->timeouts = *timeouts);
}

BOOL GetCommTimeouts(HANDLE handle, COMMTIMEOUTS *timeouts)
{
	WITH_PORT(handle, *timeouts = port->timeouts);
}

BOOL ClearCommError(HANDLE handle, int *errors, COMSTAT *state)
{
	WITH_PORT(handle,
		*errors = 0;
		memset(state, 0, sizeof *state);
		state->cbInQue = port->queued);
}

BOOL PurgeComm(HANDLE handle, int flags)
{
	WITH_PORT(handle, if (flags & PURGE_RXCLEAR) port->queued = 0);
}

BOOL SetCommMask(HANDLE handle, int mask)
{
	WITH_PORT(handle,
		port->mask = (DWORD)mask;
		pthread_cond_broadcast(&changed));
}

static BOOL escape(HANDLE handle, int function)
{
	WITH_PORT(handle,
		switch (function) {
		case 1: case 2: case 7: break;                                  /* SETXOFF, SETXON, RESETDEV */
		case 3: case 4: setLine(port, &port->rts, function == 3, EV_CTS); break;
		case 5: case 6: setLine(port, &port->dtr, function == 5, EV_DSR | EV_RLSD); break;
		case 8: case 9: setLine(port, &port->brk, function == 8, function == 8 ? EV_BREAK : 0); break;
		default:
			pthread_mutex_unlock(&lock);
			return fail(ERROR_INVALID_PARAMETER);
		});
}

BOOL EscapeCommFunction(HANDLE handle, int function)
{
	return escape(handle, function);
}

BOOL SetCommBreak(HANDLE handle)
{
	return escape(handle, 8);
}

BOOL ClearCommBreak(HANDLE handle)
{
	return escape(handle, 9);
}

BOOL GetCommModemStatus(HANDLE handle, int *status)
{
	WITH_PORT(handle,
		*status = (port->rts ? MS_CTS_ON : 0) | (port->dtr ? MS_DSR_ON | MS_RLSD_ON : 0));
}

/* What is written is received on the same port; what the receive queue can't hold is lost. */
BOOL WriteFile(HANDLE handle, const unsigned char *buffer, int count, int *written, OVERLAPPED *overlapped)
{
	WITH_PORT(handle,
		DWORD room = port->queueSize - port->queued;
		DWORD kept = (DWORD)count < room ? (DWORD)count : room;
		memcpy(port->queue + port->queued, buffer, kept);
		port->queued += kept;
		*written = count;
		overlapped->InternalHigh = (DWORD)count;
		setEvent(overlapped->hEvent));
}

/*
 * Bytes already waiting are returned at once. Else the read waits up to the port's total read
 * timeout for a first byte, returns what has arrived by then as a completed pending read (the
 * count where GetOverlappedResult finds it) and sets the OVERLAPPED's event.
 */
BOOL ReadFile(HANDLE handle, unsigned char *buffer, DWORD count, int *read, OVERLAPPED *overlapped)
{
	if (buffer == NULL && count > 0)
		return fail(ERROR_NOACCESS);
	pthread_mutex_lock(&lock);
	struct object *port = find(handle, PORT);
	int waited = 0;
	if (port && port->queued == 0 && count > 0) {
		DWORD timeout = port->timeouts.ReadTotalTimeoutConstant + port->timeouts.ReadTotalTimeoutMultiplier * count;
		struct timespec until = deadline(timeout);
		waited = 1;
		while ((port = find(handle, PORT)) != NULL && port->queued == 0)
			if (timeout == 0 ? pthread_cond_wait(&changed, &lock) : pthread_cond_timedwait(&changed, &lock, &until))
				break;
	}
	DWORD taken = 0;
	if (port) {
		taken = count < port->queued ? count : port->queued;
		memcpy(buffer, port->queue, taken);
		memmove(port->queue, port->queue + taken, port->queued - taken);
		port->queued -= taken;
		overlapped->InternalHigh = taken;
		setEvent(overlapped->hEvent);
	}
	pthread_mutex_unlock(&lock);
	if (port == NULL)
		return fail(ERROR_INVALID_HANDLE);
	*read = waited ? 0 : (int)taken;
	return waited ? fail(ERROR_IO_PENDING) : succeed();
}

/* Overlapped calls complete within the call, so none is left to cancel. */
BOOL CancelIo(HANDLE handle)
{
	WITH_PORT(handle, (void)port);
}

BOOL GetOverlappedResult(HANDLE handle, OVERLAPPED *overlapped, int *transferred, int wait)
{
	WITH_PORT(handle, *transferred = (int)overlapped->InternalHigh);
}

/*
 * Resets the OVERLAPPED's event, then blocks until an event in the port's mask is there (bytes
 * waiting count as EV_RXCHAR for as long as they wait; a change of a line counts once), another
 * thread sets that event, or the port closes. Writes what happened into the mask and sets the event.
 */
BOOL WaitCommEvent(HANDLE handle, DWORD *mask, OVERLAPPED *overlapped)
{
	pthread_mutex_lock(&lock);
	struct object *event = find(overlapped->hEvent, EVENT);
	if (event)
		event->signaled = 0;
	struct object *port;
	DWORD happened = 0;
	while ((port = find(handle, PORT)) != NULL) {
		happened = (port->pending | (port->queued ? EV_RXCHAR : 0)) & port->mask;
		port->pending &= ~happened;
		if (happened || (event = find(overlapped->hEvent, EVENT)) == NULL || event->signaled)
			break;
		pthread_cond_wait(&changed, &lock);
	}
	*mask = happened;
	setEvent(overlapped->hEvent);
	pthread_mutex_unlock(&lock);
	return port ? succeed() : fail(ERROR_INVALID_HANDLE);
}

/* ---- events ---- */

HANDLE CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
	pthread_mutex_lock(&lock);
	HANDLE h = allocate(EVENT);
	if (h) {
		objects[h].manualReset = manualReset;
		objects[h].signaled = initialState;
	}
	pthread_mutex_unlock(&lock);
	if (h == 0)
		return fail(ERROR_TOO_MANY_OPEN_FILES);
	succeed();
	return h;
}

BOOL SetEvent(HANDLE handle)
{
	pthread_mutex_lock(&lock);
	struct object *event = find(handle, EVENT);
	setEvent(handle);
	pthread_mutex_unlock(&lock);
	return event ? succeed() : fail(ERROR_INVALID_HANDLE);
}

DWORD WaitForSingleObject(HANDLE handle, DWORD timeout)
{
	struct timespec until = deadline(timeout == INFINITE ? 0 : timeout);
	DWORD result = WAIT_OBJECT_0;
	pthread_mutex_lock(&lock);
	struct object *event;
	while ((event = find(handle, EVENT)) != NULL && !event->signaled)
		if (timeout == INFINITE ? pthread_cond_wait(&changed, &lock) : pthread_cond_timedwait(&changed, &lock, &until)) {
			result = WAIT_TIMEOUT;
			break;
		}
	if (event == NULL)
		result = WAIT_FAILED;
	else if (result == WAIT_OBJECT_0 && !event->manualReset)
		event->signaled = 0;
	pthread_mutex_unlock(&lock);
	errno = event ? 0 : ERROR_INVALID_HANDLE;
	return result;
}

/* ---- memory ---- */

void *LocalAlloc(DWORD flags, DWORD bytes)
{
	void *memory = (flags & LMEM_ZEROINIT) ? calloc(1, bytes) : malloc(bytes);
	errno = memory ? 0 : ERROR_NOT_ENOUGH_MEMORY;
	return memory;
}

void *LocalFree(void *memory)
{
	free(memory);
	return NULL;
}

/* ---- system and volume information ---- */

void GetSystemInfo(SYSTEM_INFO *info)
{
	memset(info, 0, sizeof *info);
#if defined(__x86_64__)
	info->wProcessorArchitecture = 9;   /* PROCESSOR_ARCHITECTURE_AMD64 */
#elif defined(__aarch64__)
	info->wProcessorArchitecture = 12;  /* PROCESSOR_ARCHITECTURE_ARM64 */
#elif defined(__arm__)
	info->wProcessorArchitecture = 5;   /* PROCESSOR_ARCHITECTURE_ARM */
#endif
	info->dwPageSize = (DWORD)sysconf(_SC_PAGESIZE);
	info->dwNumberOfProcessors = (DWORD)sysconf(_SC_NPROCESSORS_ONLN);
	info->dwActiveProcessorMask = info->dwNumberOfProcessors >= 8 * sizeof(uintptr_t)
		? ~(uintptr_t)0 : ((uintptr_t)1 << info->dwNumberOfProcessors) - 1;
}

/* For the root of a mounted file system: its type from the mounts, its id and longest name. */
BOOL GetVolumeInformation(const char *rootPathName, char *volumeName, int volumeNameSize,
	DWORD *serialNumber, DWORD *maximumComponentLength, DWORD *fileSystemFlags,
	char *fileSystemName, int fileSystemNameSize)
{
	struct statvfs volume;
	if (rootPathName == NULL || statvfs(rootPathName, &volume) != 0)
		return fail(ERROR_PATH_NOT_FOUND);
	char root[4096];
	strncpy(root, rootPathName, sizeof root - 1);
	root[sizeof root - 1] = '\0';
	size_t length = strlen(root);
	while (length > 1 && root[length - 1] == '/')
		root[--length] = '\0';
	FILE *mounts = setmntent("/proc/mounts", "r");
	struct mntent *mount;
	char type[256] = "";
	while (mounts && (mount = getmntent(mounts)) != NULL)
		if (strcmp(mount->mnt_dir, root) == 0) {
			strncpy(type, mount->mnt_type, sizeof type - 1);
		}
	if (mounts)
		endmntent(mounts);
	if (type[0] == '\0')
		return fail(ERROR_DIR_NOT_ROOT);
	if (volumeName && volumeNameSize > 0)
		volumeName[0] = '\0';
	if (fileSystemName && fileSystemNameSize > 0) {
		strncpy(fileSystemName, type, (size_t)fileSystemNameSize - 1);
		fileSystemName[fileSystemNameSize - 1] = '\0';
	}
	*serialNumber = (DWORD)volume.f_fsid;
	*maximumComponentLength = (DWORD)volume.f_namemax;
	/* FILE_CASE_SENSITIVE_SEARCH | FILE_CASE_PRESERVED_NAMES, and FILE_READ_ONLY_VOLUME */
	*fileSystemFlags = 0x3 | ((volume.f_flag & ST_RDONLY) ? 0x80000 : 0);
	return succeed();
}
