/*
 * Stand-in for the maker's native VantageRpcClient.dll, which can't be had here: the entry points
 * that RpcClient.cs imports, calling a server of the VantageRpcServer.dll stand-in over the socket
 * that rpcwire.h describes.
 */
#include "rpcwire.h"

#define RPC_S_SERVER_UNAVAILABLE 1722
#define RPC_S_CALL_FAILED 1726

typedef void (*result_fn)(const uint8_t *data, int size);
typedef int (*progress_fn)(const uint8_t *data, int size);
typedef int (*heartbeat_fn)(void);

static int call(char type, const uint8_t *request, int length, result_fn result, progress_fn progress,
                heartbeat_fn heartbeat, const uint16_t *endpoint)
{
    struct sockaddr_un addr;
    socklen_t addr_length = endpoint_address(endpoint, &addr);
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (connect(fd, (struct sockaddr *)&addr, addr_length)) {
        close(fd);
        return RPC_S_SERVER_UNAVAILABLE;
    }
    int status = send_frame(fd, type, request, length) ? RPC_S_CALL_FAILED : -1;
    while (status < 0) {
        char frame;
        uint8_t *data;
        int32_t size;
        if (recv_frame(fd, &frame, &data, &size)) {
            status = RPC_S_CALL_FAILED;
            break;
        }
        if (frame == FRAME_RESULT) {
            result(data, size);
        } else if (frame == FRAME_END) {
            status = 0;
        } else {
            int answer = frame == FRAME_HEARTBEAT ? (heartbeat ? heartbeat() : 0) : progress(data, size);
            if (send_frame(fd, FRAME_CALLBACK_RESULT, &answer, sizeof answer))
                status = RPC_S_CALL_FAILED;
        }
        free(data);
    }
    close(fd);
    return status;
}

int MakeRpcRequest(const uint8_t *request, int length, result_fn result, progress_fn progress,
                   const uint16_t *endpoint)
{
    return call(FRAME_TEXT_REQUEST, request, length, result, progress, NULL, endpoint);
}

int MakeRawRpcRequest(const uint8_t *request, int length, result_fn result, progress_fn progress,
                      heartbeat_fn heartbeat, const uint16_t *endpoint)
{
    return call(FRAME_RAW_REQUEST, request, length, result, progress, heartbeat, endpoint);
}
