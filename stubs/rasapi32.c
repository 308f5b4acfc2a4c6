/*
 * Stand-in for the Remote Access Service (rasapi32) calls that CyreZo makes, and for the VPN
 * server that it dials, for an OS that isn't Windows. Its phone books and connections live in the
 * process. A dial succeeds for an entry that is in the phone book and a user name that isn't
 * empty; nothing crosses the link, so no bytes or frames are counted.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

typedef uint32_t DWORD;
typedef intptr_t HANDLE;

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_NAME 123
#define ERROR_BUFFER_TOO_SMALL 603
#define ERROR_CANNOT_FIND_PHONEBOOK_ENTRY 623
#define ERROR_INVALID_SIZE 632
#define ERROR_AUTHENTICATION_FAILURE 691

#define RASCS_Connected 0x2000

typedef struct {
	DWORD dwSize;
	char szEntryName[257], szPhoneNumber[129], szCallbackNumber[129];
	char szUserName[257], szPassword[257], szDomain[16];
	DWORD dwSubEntry;
	uintptr_t dwCallbackId;
} RASDIALPARAMS;

typedef struct {
	DWORD dwSize;
	int rasconnstate;
	DWORD dwError;
	char szDeviceType[17], szDeviceName[129], szPhoneNumber[129];
} RASCONNSTATUS;

typedef struct {
	DWORD dwSize, dwBytesXmited, dwBytesRcved, dwFramesXmited, dwFramesRcved, dwCrcErr, dwTimeoutErr,
		dwAlignmentErr, dwHardwareOverrunErr, dwFramingErr, dwBufferOverrunErr, dwCompressionRatioIn,
		dwCompressionRatioOut, dwBps, dwConnectDuration;
} RAS_STATS;

typedef struct {
	DWORD dwSize;
	char szDeviceType[17], szDeviceName[129];
} RASDEVINFO;

static const char deviceType[] = "vpn", deviceName[] = "Stand-in VPN device";

#define MAX_ENTRIES 64
static struct entry {
	int used;
	char phonebook[4096], name[257];
} entries[MAX_ENTRIES];

/* Connection handle n is connections[n]; 0 is never given out. */
#define MAX_CONNECTIONS 64
static struct connection {
	int live;
	struct timespec dialled;
	char server[129];
} connections[MAX_CONNECTIONS];

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static const char *text(const char *value)
{
	return value ? value : "";
}

/* The entry of that name in that phone book, or NULL; called with the lock held. */
static struct entry *findEntry(const char *phonebook, const char *name)
{
	for (int i = 0; i < MAX_ENTRIES; i++)
		if (entries[i].used && strcmp(entries[i].phonebook, text(phonebook)) == 0 && strcmp(entries[i].name, text(name)) == 0)
			return &entries[i];
	return NULL;
}

static struct connection *findConnection(HANDLE handle)
{
	return (handle > 0 && handle < MAX_CONNECTIONS && connections[handle].live) ? &connections[handle] : NULL;
}

DWORD RasSetEntryProperties(const char *phonebook, const char *entryName, void *entry, int entrySize,
	void *deviceInfo, int deviceInfoSize)
{
	if (entryName == NULL || entryName[0] == '\0' || strlen(entryName) > 256 || strlen(text(phonebook)) >= 4096)
		return ERROR_INVALID_NAME;
	if (entry == NULL || entrySize < (int)sizeof(DWORD) || *(DWORD *)entry != (DWORD)entrySize)
		return ERROR_INVALID_SIZE;
	DWORD result = 0;
	pthread_mutex_lock(&lock);
	struct entry *kept = findEntry(phonebook, entryName);
	for (int i = 0; kept == NULL && i < MAX_ENTRIES; i++)
		if (!entries[i].used) {
			kept = &entries[i];
			kept->used = 1;
			strcpy(kept->phonebook, text(phonebook));
			strcpy(kept->name, entryName);
		}
	if (kept == NULL)
		result = ERROR_INVALID_PARAMETER;
	pthread_mutex_unlock(&lock);
	return result;
}

DWORD RasDeleteEntry(const char *phonebook, const char *entryName)
{
	pthread_mutex_lock(&lock);
	struct entry *entry = findEntry(phonebook, entryName);
	if (entry)
		entry->used = 0;
	pthread_mutex_unlock(&lock);
	return entry ? 0 : ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;
}

/* Dials synchronously, as CyreZo calls it: with no notifier. */
DWORD RasDial(void *extensions, const char *phonebook, RASDIALPARAMS *params, int notifierType,
	void *notifier, HANDLE *connection)
{
	if (params == NULL || params->dwSize != sizeof *params)
		return ERROR_INVALID_SIZE;
	DWORD result = 0;
	pthread_mutex_lock(&lock);
	if (findEntry(phonebook, params->szEntryName) == NULL)
		result = ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;
	else if (params->szUserName[0] == '\0')
		result = ERROR_AUTHENTICATION_FAILURE;
	else {
		HANDLE h = 1;
		while (h < MAX_CONNECTIONS && connections[h].live)
			h++;
		if (h == MAX_CONNECTIONS)
			result = ERROR_INVALID_PARAMETER;
		else {
			connections[h].live = 1;
			clock_gettime(CLOCK_MONOTONIC, &connections[h].dialled);
			strcpy(connections[h].server, params->szPhoneNumber);
			*connection = h;
		}
	}
	pthread_mutex_unlock(&lock);
	return result;
}

DWORD RasHangUp(HANDLE handle)
{
	pthread_mutex_lock(&lock);
	struct connection *connection = findConnection(handle);
	if (connection)
		connection->live = 0;
	pthread_mutex_unlock(&lock);
	return connection ? 0 : ERROR_INVALID_HANDLE;
}

DWORD RasGetConnectStatus(HANDLE handle, RASCONNSTATUS *status)
{
	pthread_mutex_lock(&lock);
	struct connection *connection = findConnection(handle);
	if (connection) {
		status->rasconnstate = RASCS_Connected;
		status->dwError = 0;
		strcpy(status->szDeviceType, deviceType);
		strcpy(status->szDeviceName, deviceName);
		strcpy(status->szPhoneNumber, connection->server);
	}
	pthread_mutex_unlock(&lock);
	return connection ? 0 : ERROR_INVALID_HANDLE;
}

DWORD RasGetConnectionStatistics(HANDLE handle, RAS_STATS *statistics)
{
	pthread_mutex_lock(&lock);
	struct connection *connection = findConnection(handle);
	if (connection) {
		struct timespec now;
		clock_gettime(CLOCK_MONOTONIC, &now);
		DWORD size = statistics->dwSize;
		memset(statistics, 0, sizeof *statistics);
		statistics->dwSize = size;
		statistics->dwConnectDuration = (DWORD)((now.tv_sec - connection->dialled.tv_sec) * 1000
			+ (now.tv_nsec - connection->dialled.tv_nsec) / 1000000);
	}
	pthread_mutex_unlock(&lock);
	return connection ? 0 : ERROR_INVALID_HANDLE;
}

/* The stand-in's one device. */
DWORD RasEnumDevices(RASDEVINFO *devices, int *size, int *count)
{
	*count = 1;
	if (devices == NULL || *size < (int)sizeof *devices) {
		*size = sizeof *devices;
		return ERROR_BUFFER_TOO_SMALL;
	}
	if (devices->dwSize != sizeof *devices)
		return ERROR_INVALID_SIZE;
	strcpy(devices->szDeviceType, deviceType);
	strcpy(devices->szDeviceName, deviceName);
	*size = sizeof *devices;
	return 0;
}

DWORD RasGetErrorString(DWORD error, char *buffer, int size)
{
	const char *message;
	switch (error) {
	case ERROR_INVALID_HANDLE: message = "The connection handle is not valid."; break;
	case ERROR_INVALID_PARAMETER: message = "A parameter is not valid."; break;
	case ERROR_INVALID_NAME: message = "The entry name is not valid."; break;
	case ERROR_BUFFER_TOO_SMALL: message = "The buffer is too small."; break;
	case ERROR_CANNOT_FIND_PHONEBOOK_ENTRY: message = "The phone book entry for this connection was not found."; break;
	case ERROR_INVALID_SIZE: message = "The size of the structure is not valid."; break;
	case ERROR_AUTHENTICATION_FAILURE: message = "The remote server refused the user name or password."; break;
	default: return ERROR_INVALID_PARAMETER;
	}
	if (buffer == NULL || size <= (int)strlen(message))
		return ERROR_BUFFER_TOO_SMALL;
	strcpy(buffer, message);
	return 0;
}
