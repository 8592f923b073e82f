/* Stand-in Susie picture plug-in (API 00IN) for Linux: binary PPM (P6, 24 bits) and PGM
   (P5, 8 bits grey) with maxval 255, in file and memory form. */
#include <ctype.h>
#include "spi.h"

static const char *const info[] = {"00IN", "PPM/PGM plug-in (stand-in)",
	"*.ppm", "Portable pixmap", "*.pgm", "Portable graymap"};

typedef struct {
	int width, height, bytes; /* bytes a pixel: 3 or 1 */
	long offset; /* of the pixels */
	char text[1024]; /* the comment lines */
} Header;

int GetPluginInfo(int infono, char *buf, int buflen)
{
	return plugin_info(info, 6, infono, buf, buflen);
}

int IsSupported(char *filename, void *dw)
{
	const unsigned char *head = dw;
	return head[0] == 'P' && (head[1] == '6' || head[1] == '5') && isspace(head[2]);
}

/* 0, or 2 where the data are no P5/P6 picture with maxval 255. */
static int parse(const unsigned char *d, long n, Header *h)
{
	int value[3];
	long i = 2;
	size_t t = 0;
	if (n < 3 || !IsSupported(NULL, (void *)d)) return 2;
	h->bytes = d[1] == '6' ? 3 : 1;
	h->text[0] = 0;
	for (int k = 0; k < 3; k++) {
		for (;;) {
			while (i < n && isspace(d[i])) i++;
			if (i >= n || d[i] != '#') break;
			for (i++; i < n && d[i] == ' '; i++);
			if (t && t < sizeof h->text - 1) h->text[t++] = '\n';
			for (; i < n && d[i] != '\n'; i++)
				if (t < sizeof h->text - 1) h->text[t++] = d[i];
			h->text[t] = 0;
		}
		if (i >= n || !isdigit(d[i])) return 2;
		for (value[k] = 0; i < n && isdigit(d[i]); i++) value[k] = value[k] * 10 + d[i] - '0';
	}
	if (value[2] != 255 || i >= n || !isspace(d[i])) return 2;
	h->width = value[0];
	h->height = value[1];
	h->offset = i + 1;
	return 0;
}

int GetPictureInfo(char *buf, int len, unsigned flag, PictureInfo *pi)
{
	Header h;
	long n;
	unsigned char *d = read_input(buf, len, flag, &n);
	if (!d) return 6;
	int code = parse(d, n, &h);
	free(d);
	if (code) return code;
	memset(pi, 0, sizeof *pi);
	pi->width = h.width;
	pi->height = h.height;
	pi->colorDepth = h.bytes * 8;
	if (h.text[0] && (pi->hInfo = LocalAlloc(0, strlen(h.text) + 1))) strcpy(pi->hInfo, h.text);
	return 0;
}

/* The DIB of every step-th pixel of every step-th row. */
static int decode(char *buf, int len, unsigned flag, void **hBInfo, void **hBm, int step)
{
	Header h;
	long n;
	unsigned char *d = read_input(buf, len, flag, &n);
	if (!d) return 6;
	int code = parse(d, n, &h);
	if (!code && n - h.offset < (long)h.width * h.height * h.bytes) code = 3;
	if (code) {
		free(d);
		return code;
	}
	int32_t width = (h.width + step - 1) / step, height = (h.height + step - 1) / step;
	int32_t stride = (width * h.bytes + 3) & ~3, colors = h.bytes == 1 ? 256 : 0;
	unsigned char *bi = LocalAlloc(LMEM_ZEROINIT, 40 + colors * 4), *bits = LocalAlloc(LMEM_ZEROINIT, stride * height);
	if (!bi || !bits) {
		free(d);
		return 4;
	}
	int32_t head[10] = {40, width, height, 1 | h.bytes * 8 << 16, 0, stride * height, 0, 0, colors, 0};
	memcpy(bi, head, sizeof head);
	for (int i = 0; i < colors; i++) memset(bi + 40 + i * 4, i, 3);
	for (int y = 0; y < height; y++)
		for (int x = 0; x < width; x++) {
			const unsigned char *s = d + h.offset + ((long)y * step * h.width + x * step) * h.bytes;
			unsigned char *p = bits + (long)(height - 1 - y) * stride + x * h.bytes;
			for (int c = 0; c < h.bytes; c++) p[c] = s[h.bytes - 1 - c]; /* RGB to BGR */
		}
	free(d);
	*hBInfo = bi;
	*hBm = bits;
	return 0;
}

int GetPicture(char *buf, int len, unsigned flag, void **hBInfo, void **hBm, void *progress, int lData)
{
	return decode(buf, len, flag, hBInfo, hBm, 1);
}

int GetPreview(char *buf, int len, unsigned flag, void **hBInfo, void **hBm, void *progress, int lData)
{
	return decode(buf, len, flag, hBInfo, hBm, 2);
}

/* No window here: the dialog is named on standard error. */
int ConfigurationDlg(void *parent, int fnc)
{
	if (fnc != 0 && fnc != 1) return -1;
	fprintf(stderr, "ppm.spi: %s dialog\n", fnc ? "settings" : "about");
	return 0;
}
