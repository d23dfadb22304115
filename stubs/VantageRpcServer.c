/*
 * Stand-in for the maker's native VantageRpcServer.dll, which can't be had here: the entry points
 * that Interops/RpcServerHelper.cs imports, serving an endpoint over the socket that rpcwire.h
 * describes, each client on its own thread.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdbool.h>
#include "rpcwire.h"

#define ERROR_INVALID_HANDLE 6
#define BINDING_DISCONNECTED 2 /* RpcCallbackResult.BindingDisconnected */

typedef void (*response_fn)(const uint8_t *data, int size, intptr_t id);
typedef void (*request_fn)(const uint8_t *request, int size, int64_t client, uint32_t pid,
                           response_fn respond, intptr_t id);

struct server {
    struct server *next;
    struct sockaddr_un addr;
    socklen_t length;
    int fd;
    pthread_t thread;
    request_fn on_request, on_raw_request;
};

/* One connected client; while its request runs, its address is the pClient and the id. */
struct client {
    struct client *next;
    int fd;
    char type;
    request_fn on_request, on_raw_request;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct server *servers;
static struct client *running;

static void set_running(struct client *c, bool on)
{
    pthread_mutex_lock(&lock);
    if (on) {
        c->next = running;
        running = c;
    } else {
        struct client **p = &running;
        while (*p != c)
            p = &(*p)->next;
        *p = c->next;
    }
    pthread_mutex_unlock(&lock);
}

static void respond(const uint8_t *data, int size, intptr_t id)
{
    send_frame(((struct client *)id)->fd, FRAME_RESULT, data, size);
}

static void *serve_client(void *arg)
{
    struct client *c = arg;
    uint8_t *request;
    int32_t size;
    if (recv_frame(c->fd, &c->type, &request, &size) == 0) {
        struct ucred peer = { 0 };
        socklen_t length = sizeof peer;
        getsockopt(c->fd, SOL_SOCKET, SO_PEERCRED, &peer, &length);
        set_running(c, true);
        (c->type == FRAME_RAW_REQUEST ? c->on_raw_request : c->on_request)(
            request, size, (int64_t)(intptr_t)c, peer.pid, respond, (intptr_t)c);
        set_running(c, false);
        send_frame(c->fd, FRAME_END, NULL, 0);
        free(request);
    }
    close(c->fd);
    free(c);
    return NULL;
}

static void *accept_clients(void *arg)
{
    struct server *s = arg;
    for (;;) {
        int fd = accept4(s->fd, NULL, NULL, SOCK_CLOEXEC);
        if (fd < 0 && errno == EINTR)
            continue;
        if (fd < 0)
            return NULL; /* StopRpcServer shut the socket down */
        struct client *c = calloc(1, sizeof *c);
        c->fd = fd;
        c->on_request = s->on_request;
        c->on_raw_request = s->on_raw_request;
        pthread_t thread;
        pthread_create(&thread, NULL, serve_client, c);
        pthread_detach(thread);
    }
}

bool StartRpcServer(const uint16_t *endpoint, request_fn on_request, request_fn on_raw_request)
{
    struct server *s = calloc(1, sizeof *s);
    s->length = endpoint_address(endpoint, &s->addr);
    s->on_request = on_request;
    s->on_raw_request = on_raw_request;
    s->fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    /* bind fails when the endpoint is served already, by this process or another */
    if (bind(s->fd, (struct sockaddr *)&s->addr, s->length) || listen(s->fd, SOMAXCONN)) {
        close(s->fd);
        free(s);
        return false;
    }
    pthread_mutex_lock(&lock);
    s->next = servers;
    servers = s;
    pthread_mutex_unlock(&lock);
    pthread_create(&s->thread, NULL, accept_clients, s);
    return true;
}

void StopRpcServer(const uint16_t *endpoint)
{
    struct sockaddr_un addr;
    socklen_t length = endpoint_address(endpoint, &addr);
    pthread_mutex_lock(&lock);
    struct server **p = &servers;
    while (*p && ((*p)->length != length || memcmp(&(*p)->addr, &addr, length)))
        p = &(*p)->next;
    struct server *s = *p;
    if (s)
        *p = s->next;
    pthread_mutex_unlock(&lock);
    if (!s)
        return;
    /* Requests that are running go on; the endpoint is free once this returns. */
    shutdown(s->fd, SHUT_RDWR);
    pthread_join(s->thread, NULL);
    close(s->fd);
    free(s);
}

/* Sends a frame to a running request's client and returns what its callback answered. */
static int call_client(int64_t client, char type, const void *data, int size)
{
    pthread_mutex_lock(&lock);
    struct client *c = running;
    while (c && (int64_t)(intptr_t)c != client)
        c = c->next;
    pthread_mutex_unlock(&lock);
    if (!c)
        return ERROR_INVALID_HANDLE;
    if (type == FRAME_HEARTBEAT && c->type == FRAME_TEXT_REQUEST) {
        /* A text client has no heartbeat callback: it gets the progress payload "HeartBeat". */
        type = FRAME_PROGRESS;
        data = "HeartBeat";
        size = 9;
    }
    char answer_type;
    uint8_t *answer;
    int32_t answer_size;
    int result = BINDING_DISCONNECTED;
    if (send_frame(c->fd, type, data, size) || recv_frame(c->fd, &answer_type, &answer, &answer_size))
        return result;
    if (answer_type == FRAME_CALLBACK_RESULT && answer_size == sizeof result)
        memcpy(&result, answer, sizeof result);
    free(answer);
    return result;
}

int InvokeRpcCallback(const uint8_t *data, int size, int64_t client)
{
    return call_client(client, FRAME_PROGRESS, data, size);
}

int InvokeHeartBeat(int64_t client)
{
    return call_client(client, FRAME_HEARTBEAT, NULL, 0);
}
