/* What the stand-in plug-ins share: the Susie API's records, LocalAlloc from the kernel32
   stand-in, GetPluginInfo's table and the input of a call. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define LMEM_ZEROINIT 0x40
void *LocalAlloc(unsigned flags, size_t bytes);
void *LocalFree(void *mem);

#pragma pack(push, 1)
typedef struct {
	int32_t left, top, width, height;
	uint16_t x_density, y_density;
	int16_t colorDepth;
	void *hInfo;
} PictureInfo;

typedef struct {
	unsigned char method[8];
	uint32_t position, compsize, filesize;
	int32_t timestamp;
	char path[200], filename[200];
	uint32_t crc;
} fileInfo;
#pragma pack(pop)

/* info[0] the API, info[1] the about text, then pattern and format name pairs. */
static int plugin_info(const char *const *info, int count, int infono, char *buf, int buflen)
{
	if (infono < 0 || infono >= count || buflen <= 0) return 0;
	int n = snprintf(buf, buflen, "%s", info[infono]);
	return n < buflen ? n : buflen - 1;
}

/* flag & 7 = 1: buf holds len bytes; 0: buf names a file whose data start at offset len.
   Returns a copy of the data (size in *size) that the caller frees, or NULL. */
static unsigned char *read_input(const char *buf, long len, unsigned flag, long *size)
{
	unsigned char *data;
	if (flag & 7) {
		if ((data = malloc(len + 1))) memcpy(data, buf, len);
		*size = len;
		return data;
	}
	FILE *f = fopen(buf, "rb");
	if (!f) return NULL;
	fseek(f, 0, SEEK_END);
	*size = ftell(f) - len;
	if (*size < 0) *size = 0;
	fseek(f, len, SEEK_SET);
	if ((data = malloc(*size + 1))) *size = fread(data, 1, *size, f);
	fclose(f);
	return data;
}
