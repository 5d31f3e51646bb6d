/* Stand-in for the Windows host's user32.dll and kernel32.dll, which are not here: only the
   functions that setup calls, built as libuser32.so and libkernel32.so for Mono's DllImport. */
#include <X11/Xlib.h>
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <uchar.h>

#define SPI_SETSCREENSAVETIMEOUT 0x000F
#define SPI_SETSCREENSAVEACTIVE 0x0011
#define MOVEFILE_DELAY_UNTIL_REBOOT 0x4

/* The X server's own screen saver stands in for Windows': the timeout is set on it, and
   "not active" turns it off. */
int SystemParametersInfo(unsigned action, unsigned param, void *pv, unsigned winIni) {
    int timeout, interval, blanking, exposures;
    Display *d = XOpenDisplay(NULL);
    if (!d) return 0;
    XGetScreenSaver(d, &timeout, &interval, &blanking, &exposures);
    if (action == SPI_SETSCREENSAVETIMEOUT) timeout = (int)param;
    else if (action == SPI_SETSCREENSAVEACTIVE && param == 0) timeout = 0;
    XSetScreenSaver(d, timeout, interval, blanking, exposures);
    XCloseDisplay(d);
    return action == SPI_SETSCREENSAVETIMEOUT || action == SPI_SETSCREENSAVEACTIVE;
}

int SetProcessDPIAware(void) { return 1; }

/* Mono hands the strings over as UTF-16. */
static char *utf8(const char16_t *w) {
    size_t n = 0;
    while (w[n]) n++;
    size_t inl = 2 * n, outl = 3 * n;
    char *in = (char *)w, *s = calloc(outl + 1, 1), *out = s;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &inl, &out, &outl);
    iconv_close(cd);
    return s;
}

/* With a target, a rename. With none and MOVEFILE_DELAY_UNTIL_REBOOT, the file goes now:
   this host lets an open file be removed. */
int MoveFileEx(const char16_t *from, const char16_t *to, int flags) {
    char *f = utf8(from), *t = to ? utf8(to) : NULL;
    int ok = t ? rename(f, t) == 0 : (flags & MOVEFILE_DELAY_UNTIL_REBOOT) && remove(f) == 0;
    free(f);
    free(t);
    return ok;
}
