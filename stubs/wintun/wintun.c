/*
 * Stand-in for the Wintun driver library (wintun.dll) on Linux: the calls TunDevice imports, done over
 * /dev/net/tun. Built by the Shared project with gcc and embedded as the resource "wintun.dll".
 * An adapter name longer than 15 bytes (IFNAMSIZ - 1) is cut to 15 bytes, and the bytes Linux refuses in
 * an interface name ('/', ':', white space and 0xA0, which is inside many UTF-8 characters) become '_',
 * as the netsh stand-in does.
 * There is no read event: WintunGetReadWaitEvent answers NULL, so TunDevice polls.
 */
#include <errno.h>
#include <fcntl.h>
#include <linux/if.h>
#include <linux/if_tun.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <unistd.h>

typedef struct { int fd; char name[IFNAMSIZ]; } adapter_t;

/* UTF-16 (as .NET marshals CharSet.Unicode) to UTF-8, at most max bytes. */
static void utf16_to_utf8(const uint16_t *s, char *out, size_t max)
{
    size_t n = 0;
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        unsigned char b[4]; size_t k;
        if (c < 0x80) { b[0] = c; k = 1; }
        else if (c < 0x800) { b[0] = 0xC0 | (c >> 6); b[1] = 0x80 | (c & 0x3F); k = 2; }
        else if (c < 0x10000) { b[0] = 0xE0 | (c >> 12); b[1] = 0x80 | ((c >> 6) & 0x3F); b[2] = 0x80 | (c & 0x3F); k = 3; }
        else { b[0] = 0xF0 | (c >> 18); b[1] = 0x80 | ((c >> 12) & 0x3F); b[2] = 0x80 | ((c >> 6) & 0x3F); b[3] = 0x80 | (c & 0x3F); k = 4; }
        for (size_t i = 0; i < k && n < max; i++) out[n++] = b[i];
    }
    out[n] = 0;
}

void *WintunCreateAdapter(const uint16_t *name, const uint16_t *tunnelType, const void *guid)
{
    (void)tunnelType; (void)guid;
    adapter_t *a = calloc(1, sizeof *a);
    if (!a) return NULL;
    utf16_to_utf8(name, a->name, IFNAMSIZ - 1);
    for (char *p = a->name; *p; p++)
        if (strchr("/: \t\n\v\f\r\xa0", *p)) *p = '_';
    a->fd = open("/dev/net/tun", O_RDWR | O_NONBLOCK | O_CLOEXEC);
    if (a->fd < 0) { int e = errno; free(a); errno = e; return NULL; }
    struct ifreq ifr;
    memset(&ifr, 0, sizeof ifr);
    ifr.ifr_flags = IFF_TUN | IFF_NO_PI;
    memcpy(ifr.ifr_name, a->name, strlen(a->name));
    if (ioctl(a->fd, TUNSETIFF, &ifr) < 0) { int e = errno; close(a->fd); free(a); errno = e; return NULL; }
    return a;
}

/* The session is the adapter itself; starting it brings the link up. */
void *WintunStartSession(void *adapter, uint32_t capacity)
{
    (void)capacity;
    adapter_t *a = adapter;
    int s = socket(AF_INET, SOCK_DGRAM | SOCK_CLOEXEC, 0);
    if (s < 0) return NULL;
    struct ifreq ifr;
    memset(&ifr, 0, sizeof ifr);
    memcpy(ifr.ifr_name, a->name, strlen(a->name));
    int ok = ioctl(s, SIOCGIFFLAGS, &ifr) == 0;
    ifr.ifr_flags |= IFF_UP;
    ok = ok && ioctl(s, SIOCSIFFLAGS, &ifr) == 0;
    int e = errno;
    close(s);
    errno = e;
    return ok ? a : NULL;
}

void WintunEndSession(void *session) { (void)session; }

void *WintunGetReadWaitEvent(void *session) { (void)session; return NULL; }

/* A packet is [uint32 size][data]; callers see the data pointer. */
void *WintunReceivePacket(void *session, uint32_t *size)
{
    adapter_t *a = session;
    uint32_t *buf = malloc(sizeof(uint32_t) + 65536);
    if (!buf) return NULL;
    ssize_t n = read(a->fd, buf + 1, 65536);
    if (n <= 0) { int e = errno; free(buf); errno = n == 0 ? EAGAIN : e; return NULL; }
    buf[0] = (uint32_t)n;
    *size = (uint32_t)n;
    return buf + 1;
}

void WintunReleaseReceivePacket(void *session, void *packet) { (void)session; if (packet) free((uint32_t *)packet - 1); }

void *WintunAllocateSendPacket(void *session, uint32_t size)
{
    (void)session;
    uint32_t *buf = malloc(sizeof(uint32_t) + size);
    if (!buf) return NULL;
    buf[0] = size;
    return buf + 1;
}

void WintunSendPacket(void *session, void *packet)
{
    adapter_t *a = session;
    uint32_t *buf = (uint32_t *)packet - 1;
    ssize_t w = write(a->fd, packet, buf[0]);
    (void)w;
    free(buf);
}

void WintunCloseAdapter(void *adapter)
{
    adapter_t *a = adapter;
    if (!a) return;
    close(a->fd);
    free(a);
}

uint32_t WintunGetRunningDriverVersion(void) { return 0x000E; }
