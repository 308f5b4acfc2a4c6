/*
 * Stand-in for the IP Helper calls that CyreZo declares (GetAdaptersInfo, GetIfTable), for an OS
 * that isn't Windows. It answers from this machine's interfaces: getifaddrs, if_nameindex and
 * /sys/class/net. GetAdaptersInfo writes its records in the layout that CyreZo's IP_ADAPTER_INFO
 * reads: 640 bytes a record, at offset 0 the next record's address as a native pointer.
 */
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t DWORD;
typedef int BOOL;

#define ERROR_BUFFER_OVERFLOW 111
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_DATA 232

#define MIB_IF_TYPE_OTHER 1
#define MIB_IF_TYPE_ETHERNET 6
#define MIB_IF_TYPE_PPP 23
#define MIB_IF_TYPE_LOOPBACK 24

#define ADAPTER_RECORD_SIZE 640

typedef struct {
	uint16_t wszName[256];
	DWORD dwIndex, dwType, dwMtu, dwSpeed, dwPhysAddrLen;
	unsigned char bPhysAddr[8];
	DWORD dwAdminStatus, dwOperStatus, dwLastChange, dwInOctets, dwInUcastPkts, dwInNUcastPkts,
		dwInDiscards, dwInErrors, dwInUnknownProtos, dwOutOctets, dwOutUcastPkts, dwOutNUcastPkts,
		dwOutDiscards, dwOutErrors, dwOutQLen, dwDescrLen;
	unsigned char bDescr[256];
} MIB_IFROW;

/* The first line of /sys/class/net/NAME/FILE, or "" when it can't be read. */
static void sysText(const char *name, const char *file, char text[64])
{
	char path[256];
	snprintf(path, sizeof path, "/sys/class/net/%s/%s", name, file);
	FILE *f = fopen(path, "r");
	if (f == NULL || fgets(text, 64, f) == NULL)
		text[0] = '\0';
	if (f)
		fclose(f);
}

/* A number from /sys/class/net/NAME/FILE, or 0 when it can't be read. */
static unsigned long long sysNumber(const char *name, const char *file, int base)
{
	char text[64];
	sysText(name, file, text);
	return text[0] == '-' ? 0 : strtoull(text, NULL, base);
}

/* The interface's hardware address, at most 8 bytes; returns its length. */
static DWORD hardwareAddress(const char *name, unsigned char address[8])
{
	char text[64];
	sysText(name, "address", text);
	DWORD length = 0;
	char *next = text;
	while (length < 8 && *next && *next != '\n') {
		address[length++] = (unsigned char)strtoul(next, &next, 16);
		if (*next == ':')
			next++;
	}
	return length;
}

static DWORD interfaceType(const char *name)
{
	switch (sysNumber(name, "type", 10)) {
	case 1: return MIB_IF_TYPE_ETHERNET;    /* ARPHRD_ETHER */
	case 512: return MIB_IF_TYPE_PPP;       /* ARPHRD_PPP */
	case 772: return MIB_IF_TYPE_LOOPBACK;  /* ARPHRD_LOOPBACK */
	default: return MIB_IF_TYPE_OTHER;
	}
}

/* One record per interface with an IPv4 address (its first). */
int GetAdaptersInfo(unsigned char *buffer, int *size)
{
	struct ifaddrs *all, *entry;
	if (getifaddrs(&all) != 0)
		return ERROR_NO_DATA;
	int count = 0;
	for (entry = all; entry; entry = entry->ifa_next)
		if (entry->ifa_addr && entry->ifa_addr->sa_family == AF_INET) {
			struct ifaddrs *earlier = all;
			while (earlier != entry && !(earlier->ifa_addr && earlier->ifa_addr->sa_family == AF_INET
				&& strcmp(earlier->ifa_name, entry->ifa_name) == 0))
				earlier = earlier->ifa_next;
			if (earlier != entry)
				continue;
			if (buffer && *size >= (count + 1) * ADAPTER_RECORD_SIZE) {
				unsigned char *record = buffer + count * ADAPTER_RECORD_SIZE;
				memset(record + sizeof(void *), 0, ADAPTER_RECORD_SIZE - sizeof(void *));
				*(void **)record = NULL;
				if (count > 0)
					*(void **)(record - ADAPTER_RECORD_SIZE) = record;
				strncpy((char *)record + 8, entry->ifa_name, 259);
				strncpy((char *)record + 268, entry->ifa_name, 131);
				DWORD length = hardwareAddress(entry->ifa_name, record + 404);
				DWORD index = if_nametoindex(entry->ifa_name), type = interfaceType(entry->ifa_name);
				memcpy(record + 400, &length, 4);
				memcpy(record + 412, &index, 4);
				memcpy(record + 416, &type, 4);
				inet_ntop(AF_INET, &((struct sockaddr_in *)entry->ifa_addr)->sin_addr, (char *)record + 432, 16);
				if (entry->ifa_netmask)
					inet_ntop(AF_INET, &((struct sockaddr_in *)entry->ifa_netmask)->sin_addr, (char *)record + 448, 16);
			}
			count++;
		}
	freeifaddrs(all);
	if (count == 0)
		return ERROR_NO_DATA;
	if (buffer == NULL || *size < count * ADAPTER_RECORD_SIZE) {
		*size = count * ADAPTER_RECORD_SIZE;
		return ERROR_BUFFER_OVERFLOW;
	}
	return 0;
}

static int byIndex(const void *a, const void *b)
{
	return (int)((const MIB_IFROW *)a)->dwIndex - (int)((const MIB_IFROW *)b)->dwIndex;
}

/* dwNumEntries, then one MIB_IFROW per interface. */
DWORD GetIfTable(unsigned char *table, DWORD *size, BOOL order)
{
	struct if_nameindex *names = if_nameindex();
	if (names == NULL)
		return ERROR_NO_DATA;
	DWORD count = 0;
	while (names[count].if_index != 0)
		count++;
	DWORD needed = sizeof(DWORD) + count * sizeof(MIB_IFROW);
	if (table == NULL || *size < needed) {
		*size = needed;
		if_freenameindex(names);
		return ERROR_INSUFFICIENT_BUFFER;
	}
	memcpy(table, &count, sizeof count);
	MIB_IFROW *rows = (MIB_IFROW *)(table + sizeof(DWORD));
	for (DWORD i = 0; i < count; i++) {
		const char *name = names[i].if_name;
		MIB_IFROW *row = &rows[i];
		memset(row, 0, sizeof *row);
		for (size_t c = 0; c < 255 && name[c]; c++)
			row->wszName[c] = (unsigned char)name[c];
		row->dwIndex = names[i].if_index;
		row->dwType = interfaceType(name);
		row->dwMtu = (DWORD)sysNumber(name, "mtu", 10);
		row->dwSpeed = (DWORD)(sysNumber(name, "speed", 10) * 1000000ULL);
		row->dwPhysAddrLen = hardwareAddress(name, row->bPhysAddr);
		unsigned long long flags = sysNumber(name, "flags", 16);
		row->dwAdminStatus = (flags & IFF_UP) ? 1 : 2;
		row->dwOperStatus = !(flags & IFF_UP) ? 0 : (flags & IFF_RUNNING) ? 5 : 2;
		row->dwInOctets = (DWORD)sysNumber(name, "statistics/rx_bytes", 10);
		row->dwInUcastPkts = (DWORD)sysNumber(name, "statistics/rx_packets", 10);
		row->dwOutOctets = (DWORD)sysNumber(name, "statistics/tx_bytes", 10);
		row->dwOutUcastPkts = (DWORD)sysNumber(name, "statistics/tx_packets", 10);
		strncpy((char *)row->bDescr, name, sizeof row->bDescr - 1);
		row->dwDescrLen = (DWORD)strlen(name) + 1;
	}
	if_freenameindex(names);
	if (order)
		qsort(rows, count, sizeof *rows, byIndex);
	return 0;
}
