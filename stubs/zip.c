/* Stand-in Susie archive plug-in (API 00AM) for Linux: ZIP archives with stored or deflated
   entries (inflated with zlib), in file and memory form. */
#include <strings.h>
#include <zlib.h>
#include "spi.h"

static const char *const info[] = {"00AM", "ZIP plug-in (stand-in)", "*.zip", "ZIP archive"};

static unsigned get16(const unsigned char *p) { return p[0] | p[1] << 8; }

static uint32_t get32(const unsigned char *p) { return get16(p) | (uint32_t)get16(p + 2) << 16; }

/* The length of the folder part of an entry's name, up to and with its last '/'. */
static int path_length(const char *name, int length)
{
	while (length && name[length - 1] != '/') length--;
	return length;
}

int GetPluginInfo(int infono, char *buf, int buflen)
{
	return plugin_info(info, 4, infono, buf, buflen);
}

int IsSupported(char *filename, void *dw)
{
	return memcmp(dw, "PK\3\4", 4) == 0;
}

/* The file entries of the central directory, ended by a record whose method[0] is 0, in
   LocalAlloc'd memory; NULL where the data are no zip. */
static fileInfo *list(const unsigned char *d, long n)
{
	long end = n - 22;
	while (end >= 0 && get32(d + end) != 0x06054b50) end--;
	if (end < 0 || !IsSupported(NULL, (void *)d)) return NULL;
	unsigned count = get16(d + end + 10);
	long p = get32(d + end + 16);
	fileInfo *entries = LocalAlloc(LMEM_ZEROINIT, (count + 1) * sizeof(fileInfo)), *f = entries;
	for (unsigned i = 0; entries && i < count && p + 46 <= end && get32(d + p) == 0x02014b50; i++) {
		const unsigned char *c = d + p;
		const char *name = (const char *)c + 46;
		int nameLength = get16(c + 28), pathLength = path_length(name, nameLength);
		if (nameLength > pathLength && nameLength < 200 && p + 46 + nameLength <= end) {
			unsigned method = get16(c + 10);
			strcpy((char *)f->method, method == 0 ? "Store" : method == 8 ? "Deflate" : "Unknown");
			f->position = get32(c + 42);
			f->compsize = get32(c + 20);
			f->filesize = get32(c + 24);
			f->crc = get32(c + 16);
			memcpy(f->path, name, pathLength);
			memcpy(f->filename, name + pathLength, nameLength - pathLength);
			f++;
		}
		p += 46 + nameLength + get16(c + 30) + get16(c + 32);
	}
	return entries;
}

int GetArchiveInfo(char *buf, int len, unsigned flag, void **hInf)
{
	long n;
	unsigned char *d = read_input(buf, len, flag, &n);
	if (!d) return 6;
	*hInf = list(d, n);
	free(d);
	return *hInf ? 0 : 2;
}

int GetFileInfo(char *buf, int len, char *filename, unsigned flag, fileInfo *info)
{
	long n;
	unsigned char *d = read_input(buf, len, flag, &n);
	if (!d) return 6;
	fileInfo *entries = list(d, n);
	free(d);
	if (!entries) return 2;
	int code = 8;
	for (fileInfo *f = entries; code && f->method[0]; f++) {
		char whole[400];
		snprintf(whole, sizeof whole, "%s%s", f->path, f->filename);
		if (((flag & 0x80) ? strcasecmp : strcmp)(whole, filename) == 0) {
			*info = *f;
			code = 0;
		}
	}
	LocalFree(entries);
	return code;
}

/* The entry whose local header starts d: to memory (*(void **)dest) or into the folder dest. */
static int extract(const unsigned char *d, long n, char *dest, unsigned output)
{
	if (n < 30 || get32(d) != 0x04034b50) return 2;
	unsigned method = get16(d + 8), nameLength = get16(d + 26);
	uint32_t compsize = get32(d + 18), size = get32(d + 22);
	long start = 30 + nameLength + get16(d + 28);
	if (method != 0 && method != 8) return 2;
	if (start + (long)compsize > n) return 3;
	unsigned char *out = LocalAlloc(0, size);
	if (!out) return 4;
	int ok = compsize == size;
	if (method == 0 && ok) {
		memcpy(out, d + start, size);
	} else if (method == 8) {
		z_stream z = {.next_in = (unsigned char *)d + start, .avail_in = compsize, .next_out = out, .avail_out = size};
		ok = inflateInit2(&z, -MAX_WBITS) == Z_OK && inflate(&z, Z_FINISH) == Z_STREAM_END && z.total_out == size;
		inflateEnd(&z);
	}
	if (!ok) {
		LocalFree(out);
		return 3;
	}
	if (output == 1) {
		*(void **)dest = out;
		return 0;
	}
	const char *name = (const char *)d + 30;
	int pathLength = path_length(name, nameLength);
	char path[4096];
	snprintf(path, sizeof path, "%s/%.*s", dest, (int)nameLength - pathLength, name + pathLength);
	FILE *f = fopen(path, "wb");
	ok = f && fwrite(out, 1, size, f) == size;
	if (f && fclose(f)) ok = 0;
	LocalFree(out);
	return ok ? 0 : 9;
}

int GetFile(char *src, int len, char *dest, unsigned flag, void *progress, int lData)
{
	long n;
	unsigned char *d = read_input(src, len, flag, &n);
	if (!d) return 6;
	int code = extract(d, n, dest, flag >> 8 & 7);
	free(d);
	return code;
}
