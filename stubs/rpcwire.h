/*
 * Stand-in, not the maker's code: the frames that the VantageRpcServer.dll and VantageRpcClient.dll
 * stand-ins exchange. A server listens on a Unix-domain socket in Linux's abstract namespace, named
 * after the endpoint, so it serves this machine only. A frame is a type byte, an int32 size and
 * that many bytes.
 */
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

enum {
    FRAME_TEXT_REQUEST = 'T',   /* client -> server: the request */
    FRAME_RAW_REQUEST = 'R',
    FRAME_PROGRESS = 'P',       /* server -> client: answered by FRAME_CALLBACK_RESULT */
    FRAME_HEARTBEAT = 'H',
    FRAME_CALLBACK_RESULT = 'C',/* client -> server: the callback's int result */
    FRAME_RESULT = 'A',         /* server -> client: the response */
    FRAME_END = 'E'             /* server -> client: the request callback has returned */
};

/* Fills in the socket address "\0VantageRpc.<endpoint in UTF-8>" and returns its length. */
static socklen_t endpoint_address(const uint16_t *endpoint, struct sockaddr_un *addr)
{
    static const char prefix[] = "VantageRpc.";
    memset(addr, 0, sizeof *addr);
    addr->sun_family = AF_UNIX;
    memcpy(addr->sun_path + 1, prefix, sizeof prefix - 1);
    char *p = addr->sun_path + sizeof prefix;
    char *end = addr->sun_path + sizeof addr->sun_path - 3;
    for (; *endpoint && p < end; endpoint++) {
        unsigned c = *endpoint;
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    return offsetof(struct sockaddr_un, sun_path) + (p - addr->sun_path);
}

static int io_all(int fd, void *buf, size_t n, int sending)
{
    for (char *p = buf; n;) {
        ssize_t done = sending ? send(fd, p, n, MSG_NOSIGNAL) : recv(fd, p, n, 0);
        if (done < 0 && errno == EINTR)
            continue;
        if (done <= 0)
            return -1;
        p += done;
        n -= done;
    }
    return 0;
}

static int send_frame(int fd, char type, const void *data, int32_t size)
{
    char head[5] = { type };
    memcpy(head + 1, &size, sizeof size);
    return io_all(fd, head, sizeof head, 1) || io_all(fd, (void *)data, size, 1) ? -1 : 0;
}

/* Reads one frame into *data, which the caller frees; never NULL, even for an empty frame. */
static int recv_frame(int fd, char *type, uint8_t **data, int32_t *size)
{
    char head[5];
    if (io_all(fd, head, sizeof head, 0))
        return -1;
    *type = head[0];
    memcpy(size, head + 1, sizeof *size);
    if (*size < 0 || !(*data = malloc(*size + 1)))
        return -1;
    if (io_all(fd, *data, *size, 0) == 0)
        return 0;
    free(*data);
    return -1;
}
