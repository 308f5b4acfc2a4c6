/*
 * Stand-in for Utilities.dll and the wireless adapter behind it, for an OS that isn't Windows.
 * It checks a profile as an adapter does, keeps the one that it last accepted and the on or off
 * state of 802.11 LAN settings. Errors are also reported through errno, as Mono reads them.
 */
#include <ctype.h>
#include <errno.h>
#include <string.h>

typedef int BOOL;

#define ERROR_INVALID_PARAMETER 87

/* ZeroConfigSettings' _Authentication and _Encryption */
#define Authentication_WPAPSK 8
#define Authentication_WPA2PSK 40
#define Encryption_WEP 2

typedef struct {
	const char *AdapterID;
	const char *szSSID;
	int auth;
	int enc;
	const char *szNetworkKey;
	int ikeyIndex;
	BOOL bIEEE8021XEnabled;
} ProfileInfo;

static struct {
	char ssid[33], key[64];
	int auth, enc, keyIndex;
} profile;
static int profileApplied, lanSettingEnabled;

static int isHex(const char *text)
{
	for (; *text; text++)
		if (!isxdigit((unsigned char)*text))
			return 0;
	return 1;
}

static int validWEPKey(const char *key, int keyIndex)
{
	size_t length = strlen(key);
	return (length == 5 || length == 13 || ((length == 10 || length == 26) && isHex(key)))
		&& keyIndex >= 1 && keyIndex <= 4;
}

static BOOL report(int *status, int error)
{
	*status = errno = error;
	return error == 0;
}

BOOL applyZCProfile(ProfileInfo *info, int *status, int checkBox, int securityType)
{
	const char *ssid = info->szSSID ? info->szSSID : "";
	const char *key = info->szNetworkKey ? info->szNetworkKey : "";
	size_t keyLength = strlen(key);
	if (strlen(ssid) < 1 || strlen(ssid) > 32)
		return report(status, ERROR_INVALID_PARAMETER);
	if (info->enc == Encryption_WEP && !validWEPKey(key, info->ikeyIndex))
		return report(status, ERROR_INVALID_PARAMETER);
	if ((info->auth == Authentication_WPAPSK || info->auth == Authentication_WPA2PSK) && (keyLength < 8 || keyLength > 63))
		return report(status, ERROR_INVALID_PARAMETER);
	strcpy(profile.ssid, ssid);
	strncpy(profile.key, key, sizeof profile.key - 1);
	profile.auth = info->auth;
	profile.enc = info->enc;
	profile.keyIndex = info->ikeyIndex;
	profileApplied = 1;
	return report(status, 0);
}

BOOL enable802LANSetting(BOOL enable, int *status)
{
	lanSettingEnabled = enable;
	return report(status, 0);
}

BOOL setWLANSetting(void)
{
	errno = 0;
	return profileApplied;
}
