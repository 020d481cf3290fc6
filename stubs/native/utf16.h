/* Part of the native stand-ins (stubs/native): UTF-16 text, as Windows' wide-character functions
   take it, turned into UTF-8. */
#include <stddef.h>
#include <stdint.h>

static void utf16_to_utf8(const uint16_t *text, char *out, size_t size)
{
	size_t n = 0;
	for (; *text && n + 5 < size; text++)
	{
		uint32_t c = *text;
		if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
		{
			c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
		}
		if (c < 0x80)
		{
			out[n++] = (char)c;
		}
		else if (c < 0x800)
		{
			out[n++] = (char)(0xC0 | c >> 6);
			out[n++] = (char)(0x80 | (c & 0x3F));
		}
		else if (c < 0x10000)
		{
			out[n++] = (char)(0xE0 | c >> 12);
			out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
			out[n++] = (char)(0x80 | (c & 0x3F));
		}
		else
		{
			out[n++] = (char)(0xF0 | c >> 18);
			out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
			out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
			out[n++] = (char)(0x80 | (c & 0x3F));
		}
	}
	out[n] = 0;
}
