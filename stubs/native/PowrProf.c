/* Stand-in for Windows' PowrProf.dll: PowerGetActiveScheme and PowerReadFriendlyName. The active
   scheme follows cpu0's cpufreq governor under $STUB_SYSROOT/sys: performance is High performance,
   powersave is Power saver, anything else or none is Balanced. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
	uint32_t data1;
	uint16_t data2, data3;
	uint8_t data4[8];
} GUID;

static const struct
{
	GUID guid;
	const char *name;
	const char *governor;
} schemes[] = {
	{ { 0x381b4222, 0xf694, 0x41f0, { 0x96, 0x85, 0xff, 0x5b, 0xb2, 0x60, 0xdf, 0x2e } }, "Balanced", "" },
	{ { 0x8c5e7fda, 0xe8bf, 0x4a96, { 0x9a, 0x85, 0xa6, 0xe2, 0x3a, 0x8c, 0x63, 0x5c } }, "High performance", "performance" },
	{ { 0xa1841308, 0x3541, 0x4fab, { 0xbc, 0x81, 0xf7, 0x15, 0x56, 0xf2, 0x0b, 0x4a } }, "Power saver", "powersave" },
};

/* The GUID is allocated for the caller, as the real function does. */
uint32_t PowerGetActiveScheme(void *root, GUID **active)
{
	char path[4096], governor[64] = "";
	const char *sysroot = getenv("STUB_SYSROOT");
	FILE *file;
	size_t i;

	snprintf(path, sizeof path, "%s/sys/devices/system/cpu/cpu0/cpufreq/scaling_governor", sysroot ? sysroot : "");
	if ((file = fopen(path, "r")) != NULL)
	{
		if (fgets(governor, sizeof governor, file) == NULL)
		{
			governor[0] = 0;
		}
		fclose(file);
	}
	governor[strcspn(governor, "\r\n")] = 0;
	*active = malloc(sizeof(GUID));
	**active = schemes[0].guid;
	for (i = 1; i < sizeof schemes / sizeof schemes[0]; i++)
	{
		if (strcmp(governor, schemes[i].governor) == 0)
		{
			**active = schemes[i].guid;
		}
	}
	return 0;
}

/* Writes the scheme's name as UTF-16; with no buffer, only its size in bytes. */
uint32_t PowerReadFriendlyName(void *root, const GUID *scheme, const GUID *subgroup, const GUID *setting, uint8_t *buffer, uint32_t *size)
{
	size_t i, j, length;

	for (i = 0; i < sizeof schemes / sizeof schemes[0]; i++)
	{
		if (memcmp(scheme, &schemes[i].guid, sizeof(GUID)) != 0)
		{
			continue;
		}
		length = strlen(schemes[i].name) + 1;
		if (buffer == NULL || *size < length * 2)
		{
			*size = (uint32_t)(length * 2);
			return buffer == NULL ? 0 : 234; /* ERROR_MORE_DATA */
		}
		for (j = 0; j < length; j++)
		{
			uint16_t c = (uint8_t)schemes[i].name[j];
			memcpy(buffer + j * 2, &c, 2);
		}
		*size = (uint32_t)(length * 2);
		return 0;
	}
	return 2; /* ERROR_FILE_NOT_FOUND */
}
