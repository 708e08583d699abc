/* Stand-in for Windows' user32 MessageBox, which the updater imports to show why an update
 * failed. Off Windows the project's build compiles this file as libuser32.dll.so beside the
 * updater. It writes the caption and the text to standard error and answers as if OK were
 * pressed. */
#include <stdint.h>
#include <stdio.h>

#define IDOK 1

/* Writes a NUL-terminated UTF-16 string to standard error as UTF-8. */
static void write_utf16(const uint16_t *text)
{
    for (; text != NULL && *text != 0; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c <= 0xDBFF && text[1] >= 0xDC00 && text[1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00);
            text++;
        }
        if (c < 0x80) {
            fputc((int)c, stderr);
        } else if (c < 0x800) {
            fputc(0xC0 | (c >> 6), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else if (c < 0x10000) {
            fputc(0xE0 | (c >> 12), stderr);
            fputc(0x80 | ((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else {
            fputc(0xF0 | (c >> 18), stderr);
            fputc(0x80 | ((c >> 12) & 0x3F), stderr);
            fputc(0x80 | ((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        }
    }
}

int MessageBox(void *window, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    (void)window;
    (void)type;
    write_utf16(caption);
    fputs(": ", stderr);
    write_utf16(text);
    fputc('\n', stderr);
    fflush(stderr);
    return IDOK;
}
