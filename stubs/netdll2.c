/*
 * Stand-in for the native library NETDLL2, which can't be had here: a small replacement written
 * from the callers in src/, not the real library. It links against libCHM_LIB3.so and shares its
 * state (the current encoding, the error objects). LLP listeners, clients and connections over
 * the machine's TCP sockets, one message loop for the process, the encoding list, and a licence
 * object that nothing can register.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <unistd.h>
#include "standin.h"

#define DEFAULT_HEADER "\x0b"
#define DEFAULT_TRAILER "\x1c\r"

/* The ids that AddListener registered on a listener or client; each event is raised once per id. */
typedef struct idlist { int n; void **ids; } idlist;

typedef struct listener listener;

typedef struct conn {
	int refs, fd, id, in_frame;
	listener *owner;
	sbuf in;
	uint32_t addr;
	char *addr_text, *host_name;
} conn;

struct listener {
	int refs, fd, port, nconns;
	char *host, *header, *trailer, *printable;
	conn **conns;
	idlist ids;
	listener *next;
};

enum { IDLE, CONNECTING, CONNECTED };

typedef struct client {
	int refs, fd, state, pending, in_frame;
	char *header, *trailer, *printable;
	sbuf in;
	idlist ids;
	struct client *next;
} client;

static pthread_mutex_t lock;
static int wake[2] = { -1, -1 }, stop_requested, running, next_conn_id;
static listener *listeners;
static client *clients;

static void (*on_listener_error)(void *, const char *, int);
static void (*on_connect)(void *, conn *);
static void (*on_disconnect)(void *, conn *);
static void (*on_conn_error)(void *, conn *, const char *, int);
static void (*on_message)(void *, conn *, const char *);
static void (*on_ignored)(void *, conn *, const char *);
static void (*on_client_connect)(void *);
static void (*on_client_closed)(void *);
static void (*on_client_message)(void *, const char *);
static void (*on_client_ignored)(void *, const char *);
static void (*on_client_error)(void *, const char *, int);

__attribute__((constructor)) static void init(void)
{
	pthread_mutexattr_t attr;
	pthread_mutexattr_init(&attr);
	pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
	pthread_mutex_init(&lock, &attr);
	if (pipe2(wake, O_NONBLOCK | O_CLOEXEC) != 0)
		wake[0] = wake[1] = -1;
}

#define LOCK() pthread_mutex_lock(&lock)
#define UNLOCK() pthread_mutex_unlock(&lock)

static void wake_loop(void)
{
	if (write(wake[1], "x", 1) < 0) {
		/* the pipe is full, so the loop wakes anyway */
	}
}

/* Ends a socket now, even while the loop's poll still holds it (a plain close waits for that).
 * A hard end skips the shutdown, so the close resets the connection. */
static void end_socket(int fd, int hard)
{
	struct linger lg = { 1, 0 };
	if (hard)
		setsockopt(fd, SOL_SOCKET, SO_LINGER, &lg, sizeof lg);
	else
		shutdown(fd, SHUT_RDWR);
	close(fd);
	wake_loop();
}

static void *os_error(int code)
{
	return chm_error(code, NULL, NULL, "%s", strerror(code));
}

static void ids_add(idlist *l, void *id)
{
	l->ids = realloc(l->ids, (l->n + 1) * sizeof *l->ids);
	l->ids[l->n++] = id;
}

static void ids_remove(idlist *l, void *id)
{
	int i;
	for (i = 0; i < l->n; i++)
		if (l->ids[i] == id) {
			memmove(&l->ids[i], &l->ids[i + 1], (l->n - i - 1) * sizeof *l->ids);
			l->n--;
			return;
		}
}

static int ids_has(const idlist *l, void *id)
{
	int i;
	for (i = 0; i < l->n; i++)
		if (l->ids[i] == id)
			return 1;
	return 0;
}

/* Calls cb once for each id of list, skipping ids removed by an earlier call. */
#define RAISE(list, cb, ...) do { \
	int n_ = (list)->n, i_; \
	void **ids_ = malloc((n_ + 1) * sizeof *ids_); \
	memcpy(ids_, (list)->ids, n_ * sizeof *ids_); \
	for (i_ = 0; i_ < n_; i_++) \
		if ((cb) && ids_has((list), ids_[i_])) \
			(cb)(ids_[i_], ##__VA_ARGS__); \
	free(ids_); \
} while (0)

/* Writes header + message + trailer to fd. */
static void *send_frame(int fd, const char *header, const char *message, const char *trailer)
{
	sbuf b = { 0 };
	size_t done = 0;
	sb_puts(&b, header);
	sb_puts(&b, message ? message : "");
	sb_puts(&b, trailer);
	while (done < b.n) {
		ssize_t n = send(fd, b.p + done, b.n - done, MSG_NOSIGNAL);
		if (n < 0 && errno == EINTR)
			continue;
		if (n < 0) {
			int code = errno;
			free(b.p);
			return os_error(code);
		}
		done += n;
	}
	free(b.p);
	return NULL;
}

static void consume(sbuf *b, size_t n)
{
	memmove(b->p, b->p + n, b->n - n);
	b->n -= n;
}

/* Hands each whole frame in the buffer to sink as a message, and bytes outside a frame as
 * ignored data; sink returns 0 when the reader has closed. */
static void deframe(sbuf *in, int *in_frame, const char *header, const char *trailer,
		    int (*sink)(void *, int, const char *), void *obj)
{
	size_t hl = strlen(header), tl = strlen(trailer), skip;
	char *pos, *text;
	int more = 1;
	while (more && in->n > 0) {
		if (!*in_frame) {
			pos = hl ? memmem(in->p, in->n, header, hl) : in->p;
			skip = pos ? (size_t)(pos - in->p) : in->n - (in->n < hl ? in->n : hl - 1);
			text = strndup(in->p, skip);
			consume(in, skip + (pos ? hl : 0));
			*in_frame = pos != NULL;
			if (skip)
				more = sink(obj, 0, text);
			free(text);
			if (!pos)
				return;
		} else {
			if (!tl || !(pos = memmem(in->p, in->n, trailer, tl)))
				return;
			text = strndup(in->p, pos - in->p);
			consume(in, pos - in->p + tl);
			*in_frame = 0;
			more = sink(obj, 1, text);
			free(text);
		}
	}
}

/* Bytes read into a buffer: >0 the count, 0 the peer closed, <0 -errno. */
static int read_into(int fd, sbuf *in)
{
	char buf[4096];
	ssize_t n;
	do
		n = recv(fd, buf, sizeof buf, 0);
	while (n < 0 && errno == EINTR);
	if (n > 0)
		sb_putn(in, buf, n);
	return n < 0 ? -errno : (int)n;
}

/* CR, LF or CRLF become newline, any other byte below 0x20 becomes ?, and max > 0 cuts. */
static char *printable(char **slot, const char *in, const char *newline, int max)
{
	sbuf b = { 0 };
	for (; in && *in; in++) {
		if (*in == '\r' || *in == '\n') {
			sb_puts(&b, newline ? newline : "");
			if (in[0] == '\r' && in[1] == '\n')
				in++;
		} else {
			sb_putc(&b, (unsigned char)*in < 0x20 ? '?' : *in);
		}
	}
	sb_done(&b);
	if (max > 0 && b.n > (size_t)max)
		b.p[max] = '\0';
	free(*slot);
	return *slot = b.p;
}

/* ---- the message loop ---- */

static void conn_release(conn *c);
static void conn_drop(conn *c, int hard);
static void client_close(client *c, int hard);
static void client_release(client *c);
static void listener_release(listener *l);

static int conn_sink(void *obj, int is_message, const char *text)
{
	conn *c = obj;
	if (c->owner && is_message)
		RAISE(&c->owner->ids, on_message, c, text);
	else if (c->owner)
		RAISE(&c->owner->ids, on_ignored, c, text);
	return c->fd >= 0;
}

static int client_sink(void *obj, int is_message, const char *text)
{
	client *c = obj;
	if (is_message)
		RAISE(&c->ids, on_client_message, text);
	else
		RAISE(&c->ids, on_client_ignored, text);
	return c->state == CONNECTED;
}

static void accept_client(listener *l)
{
	struct sockaddr_in addr;
	socklen_t len = sizeof addr;
	char host[NI_MAXHOST];
	conn *c;
	int fd = accept4(l->fd, (struct sockaddr *)&addr, &len, SOCK_CLOEXEC);
	if (fd < 0) {
		if (errno != EAGAIN && errno != EWOULDBLOCK && errno != EINTR)
			RAISE(&l->ids, on_listener_error, strerror(errno), errno);
		return;
	}
	c = calloc(1, sizeof *c);
	c->fd = fd;
	c->id = ++next_conn_id;
	c->refs = 1;
	c->owner = l;
	c->addr = addr.sin_addr.s_addr;
	c->addr_text = chm_strdup(inet_ntop(AF_INET, &addr.sin_addr, host, sizeof host));
	if (getnameinfo((struct sockaddr *)&addr, len, host, sizeof host, NULL, 0, 0) != 0)
		strcpy(host, c->addr_text);
	c->host_name = chm_strdup(host);
	l->conns = realloc(l->conns, (l->nconns + 1) * sizeof *l->conns);
	l->conns[l->nconns++] = c;
	RAISE(&l->ids, on_connect, c);
}

static void read_conn(conn *c)
{
	int n = read_into(c->fd, &c->in);
	if (n > 0) {
		deframe(&c->in, &c->in_frame, c->owner ? c->owner->header : DEFAULT_HEADER,
			c->owner ? c->owner->trailer : DEFAULT_TRAILER, conn_sink, c);
		return;
	}
	if (n < 0 && c->owner)
		RAISE(&c->owner->ids, on_conn_error, c, strerror(-n), -n);
	conn_drop(c, 0);
}

static void serve_client(client *c)
{
	int err = c->pending, n;
	socklen_t len = sizeof err;
	if (c->state == CONNECTING) {
		if (!err)
			getsockopt(c->fd, SOL_SOCKET, SO_ERROR, &err, &len);
		if (err) {
			close(c->fd);
			c->fd = -1;
			c->state = IDLE;
			c->pending = 0;
			RAISE(&c->ids, on_client_error, strerror(err), err);
		} else {
			c->state = CONNECTED;
			fcntl(c->fd, F_SETFL, fcntl(c->fd, F_GETFL) & ~O_NONBLOCK);
			RAISE(&c->ids, on_client_connect);
		}
		return;
	}
	if ((n = read_into(c->fd, &c->in)) > 0) {
		deframe(&c->in, &c->in_frame, c->header, c->trailer, client_sink, c);
		return;
	}
	if (n < 0)
		RAISE(&c->ids, on_client_error, strerror(-n), -n);
	client_close(c, 0);
}

enum { KIND_LISTENER, KIND_CONN, KIND_CLIENT };

/* Whether obj, watched with fd before the poll, is still there with that fd. */
static int still_watched(void *obj, int kind, int fd)
{
	listener *l;
	client *c;
	int i;
	for (l = listeners; l; l = l->next) {
		if (kind == KIND_LISTENER && obj == l)
			return l->fd == fd;
		for (i = 0; kind == KIND_CONN && i < l->nconns; i++)
			if (obj == l->conns[i])
				return l->conns[i]->fd == fd;
	}
	for (c = clients; c; c = c->next)
		if (kind == KIND_CLIENT && obj == c)
			return c->fd == fd;
	return 0;
}

static void *run_loop(void)
{
	LOCK();
	if (stop_requested && !running) {
		stop_requested = 0;
		UNLOCK();
		return NULL;
	}
	running++;
	while (!stop_requested) {
		int count = 1, n = 1, i;
		listener *l;
		client *c;
		struct pollfd *fds;
		void **objs;
		int *kinds;
		char drain[64];
		for (l = listeners; l; l = l->next)
			count += 1 + l->nconns;
		for (c = clients; c; c = c->next)
			count++;
		fds = calloc(count, sizeof *fds);
		objs = calloc(count, sizeof *objs);
		kinds = calloc(count, sizeof *kinds);
		fds[0].fd = wake[0];
		fds[0].events = POLLIN;
#define WATCH(o, k, f, ev) do { fds[n].fd = (f); fds[n].events = (ev); objs[n] = (o); kinds[n++] = (k); } while (0)
		for (l = listeners; l; l = l->next) {
			if (l->fd >= 0)
				WATCH(l, KIND_LISTENER, l->fd, POLLIN);
			for (i = 0; i < l->nconns; i++)
				WATCH(l->conns[i], KIND_CONN, l->conns[i]->fd, POLLIN);
		}
		for (c = clients; c; c = c->next)
			if (c->fd >= 0)
				WATCH(c, KIND_CLIENT, c->fd, c->state == CONNECTING ? POLLOUT : POLLIN);
		UNLOCK();
		poll(fds, n, -1);
		LOCK();
		while (read(wake[0], drain, sizeof drain) > 0)
			;
		/* Each object is held while it is served, since a callback may release it. */
		for (i = 1; i < n && !stop_requested; i++) {
			if (!fds[i].revents || !still_watched(objs[i], kinds[i], fds[i].fd))
				continue;
			if (kinds[i] == KIND_LISTENER) {
				l = objs[i];
				l->refs++;
				accept_client(l);
				listener_release(l);
			} else if (kinds[i] == KIND_CONN) {
				conn *cn = objs[i];
				l = cn->owner;
				cn->refs++;
				l->refs++;
				read_conn(cn);
				conn_release(cn);
				listener_release(l);
			} else {
				c = objs[i];
				c->refs++;
				serve_client(c);
				client_release(c);
			}
		}
		free(fds);
		free(objs);
		free(kinds);
	}
	if (--running == 0)
		stop_requested = 0;
	UNLOCK();
	return NULL;
}

static void *stop_loop(void)
{
	LOCK();
	stop_requested = 1;
	wake_loop();
	UNLOCK();
	return NULL;
}

/* ---- connections ---- */

static void conn_release(conn *c)
{
	if (--c->refs > 0)
		return;
	if (c->fd >= 0)
		close(c->fd);
	free(c->in.p);
	free(c->addr_text);
	free(c->host_name);
	free(c);
}

/* Ends a connection: closes it, takes it off its listener and raises the disconnect event. */
static void conn_drop(conn *c, int hard)
{
	listener *l = c->owner;
	int i;
	if (c->fd < 0)
		return;
	end_socket(c->fd, hard);
	c->fd = -1;
	if (!l)
		return;
	c->refs++;
	for (i = 0; i < l->nconns; i++)
		if (l->conns[i] == c) {
			memmove(&l->conns[i], &l->conns[i + 1], (l->nconns - i - 1) * sizeof *l->conns);
			l->nconns--;
			c->refs--;
			break;
		}
	RAISE(&l->ids, on_disconnect, c);
	conn_release(c);
}

void *CHMconnectionCreate(conn **h)
{
	LOCK();
	*h = calloc(1, sizeof **h);
	(*h)->fd = -1;
	(*h)->id = ++next_conn_id;
	(*h)->addr_text = chm_strdup("");
	(*h)->host_name = chm_strdup("");
	UNLOCK();
	return NULL;
}

void *CHMconnectionAddRef(conn *c)
{
	CHECK_HANDLE(c);
	LOCK();
	c->refs++;
	UNLOCK();
	return NULL;
}

void *CHMconnectionRelease(conn *c)
{
	CHECK_HANDLE(c);
	LOCK();
	conn_release(c);
	UNLOCK();
	return NULL;
}

void *CHMconnectionGetId(conn *c, int *id) { CHECK_HANDLE(c); *id = c->id; return NULL; }
void *CHMconnectionGetRemoteIpAddress(conn *c, int *a) { CHECK_HANDLE(c); *a = (int)c->addr; return NULL; }
void *CHMconnectionGetRemoteIpAddressAsString(conn *c, char **a) { CHECK_HANDLE(c); *a = c->addr_text; return NULL; }
void *CHMconnectionGetRemoteHostName(conn *c, char **h) { CHECK_HANDLE(c); *h = c->host_name; return NULL; }

void *CHMconnectionSendMessage(conn *c, const char *message)
{
	void *err;
	CHECK_HANDLE(c);
	LOCK();
	if (c->fd < 0)
		err = chm_error(CHM_ACCESS_DENIED, NULL, NULL, "Access denied: the connection is not connected");
	else
		err = send_frame(c->fd, c->owner ? c->owner->header : DEFAULT_HEADER, message,
				 c->owner ? c->owner->trailer : DEFAULT_TRAILER);
	UNLOCK();
	return err;
}

void *CHMconnectionClose(conn *c)
{
	CHECK_HANDLE(c);
	LOCK();
	conn_drop(c, 0);
	UNLOCK();
	return NULL;
}

void *CHMconnectionHardClose(conn *c)
{
	CHECK_HANDLE(c);
	LOCK();
	conn_drop(c, 1);
	UNLOCK();
	return NULL;
}

/* ---- listeners ---- */

static void listener_release(listener *l)
{
	listener **p;
	int i;
	if (--l->refs > 0)
		return;
	for (p = &listeners; *p; p = &(*p)->next)
		if (*p == l) {
			*p = l->next;
			break;
		}
	if (l->fd >= 0)
		end_socket(l->fd, 0);
	for (i = 0; i < l->nconns; i++) {
		if (l->conns[i]->fd >= 0)
			end_socket(l->conns[i]->fd, 0);
		l->conns[i]->fd = -1;
		l->conns[i]->owner = NULL;
		conn_release(l->conns[i]);
	}
	free(l->conns);
	free(l->ids.ids);
	free(l->host);
	free(l->header);
	free(l->trailer);
	free(l->printable);
	free(l);
}

void *CHMlistenerCreate(listener **h)
{
	listener *l = calloc(1, sizeof *l);
	l->fd = -1;
	l->host = chm_strdup("");
	l->header = chm_strdup(DEFAULT_HEADER);
	l->trailer = chm_strdup(DEFAULT_TRAILER);
	LOCK();
	l->next = listeners;
	listeners = l;
	UNLOCK();
	*h = l;
	return NULL;
}

void *CHMlistenerAddRef(listener *l)
{
	CHECK_HANDLE(l);
	LOCK();
	l->refs++;
	UNLOCK();
	return NULL;
}

void *CHMlistenerRelease(listener *l)
{
	CHECK_HANDLE(l);
	LOCK();
	listener_release(l);
	UNLOCK();
	return NULL;
}

void *CHMlistenerAddListener(listener *l, void *id)
{
	CHECK_HANDLE(l);
	LOCK();
	ids_add(&l->ids, id);
	UNLOCK();
	return NULL;
}

void *CHMlistenerRemoveListener(listener *l, void *id)
{
	CHECK_HANDLE(l);
	LOCK();
	ids_remove(&l->ids, id);
	UNLOCK();
	return NULL;
}

void *CHMlistenerSetListenerErrorCallback(void *cb) { on_listener_error = cb; return NULL; }
void *CHMlistenerSetConnectCallback(void *cb) { on_connect = cb; return NULL; }
void *CHMlistenerSetDisconnectCallback(void *cb) { on_disconnect = cb; return NULL; }
void *CHMlistenerSetConnectionErrorCallback(void *cb) { on_conn_error = cb; return NULL; }
void *CHMlistenerSetMessageCallback(void *cb) { on_message = cb; return NULL; }
void *CHMlistenerSetIgnoredDataCallback(void *cb) { on_ignored = cb; return NULL; }

void *CHMlistenerRunMessageLoop(void) { return run_loop(); }
void *CHMlistenerStopMessageLoop(listener *l) { CHECK_HANDLE(l); return stop_loop(); }

void *CHMlistenerStartListen(listener *l, int port)
{
	struct sockaddr_in addr = { 0 };
	socklen_t len = sizeof addr;
	struct addrinfo hints = { 0 }, *found;
	int one = 1, code;
	CHECK_HANDLE(l);
	LOCK();
	if (l->fd >= 0) {
		UNLOCK();
		return chm_error(CHM_ACCESS_DENIED, NULL, NULL, "Access denied: already listening on port %d", l->port);
	}
	addr.sin_family = AF_INET;
	addr.sin_port = htons(port);
	hints.ai_family = AF_INET;
	if (*l->host && getaddrinfo(l->host, NULL, &hints, &found) == 0) {
		addr.sin_addr = ((struct sockaddr_in *)found->ai_addr)->sin_addr;
		freeaddrinfo(found);
	} else if (*l->host) {
		UNLOCK();
		return chm_error(CHM_ACCESS_DENIED, "Name", l->host, "Access denied: unknown host %s", l->host);
	}
	l->fd = socket(AF_INET, SOCK_STREAM | SOCK_NONBLOCK | SOCK_CLOEXEC, 0);
	setsockopt(l->fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
	if (bind(l->fd, (struct sockaddr *)&addr, sizeof addr) != 0 || listen(l->fd, 16) != 0) {
		code = errno;
		close(l->fd);
		l->fd = -1;
		UNLOCK();
		return os_error(code);
	}
	getsockname(l->fd, (struct sockaddr *)&addr, &len);
	l->port = ntohs(addr.sin_port);
	wake_loop();
	UNLOCK();
	return NULL;
}

void *CHMlistenerStopListen(listener *l)
{
	CHECK_HANDLE(l);
	LOCK();
	if (l->fd >= 0)
		end_socket(l->fd, 0);
	l->fd = -1;
	UNLOCK();
	return NULL;
}

void *CHMlistenerCloseAll(listener *l)
{
	CHECK_HANDLE(l);
	LOCK();
	while (l->nconns > 0)
		conn_drop(l->conns[0], 0);
	UNLOCK();
	return NULL;
}

void *CHMlistenerCountOfConnection(listener *l, int *count)
{
	CHECK_HANDLE(l);
	*count = l->nconns;
	return NULL;
}

void *CHMlistenerGetConnection(listener *l, int index, conn **c)
{
	void *err = NULL;
	CHECK_HANDLE(l);
	LOCK();
	if (index < 0 || index >= l->nconns)
		err = chm_bad_index("connection", index);
	else
		*c = l->conns[index];
	UNLOCK();
	return err;
}

void *CHMlistenerGetPort(listener *l, int *port) { CHECK_HANDLE(l); *port = l->port; return NULL; }
void *CHMlistenerGetIsListening(listener *l, char *yes) { CHECK_HANDLE(l); *yes = l->fd >= 0; return NULL; }
void *CHMlistenerGetHost(listener *l, char **v) { CHECK_HANDLE(l); *v = l->host; return NULL; }
void *CHMlistenerSetHost(listener *l, const char *v) { CHECK_HANDLE(l); chm_keep(&l->host, v); return NULL; }
void *CHMlistenerGetHeaderBlock(listener *l, char **v) { CHECK_HANDLE(l); *v = l->header; return NULL; }
void *CHMlistenerSetHeaderBlock(listener *l, const char *v) { CHECK_HANDLE(l); chm_keep(&l->header, v); return NULL; }
void *CHMlistenerGetTrailerBlock(listener *l, char **v) { CHECK_HANDLE(l); *v = l->trailer; return NULL; }
void *CHMlistenerSetTrailerBlock(listener *l, const char *v) { CHECK_HANDLE(l); chm_keep(&l->trailer, v); return NULL; }

void *CHMlistenerMakePrintable(listener *l, const char *in, const char *newline, int max, char **out)
{
	CHECK_HANDLE(l);
	*out = printable(&l->printable, in, newline, max);
	return NULL;
}

/* ---- clients ---- */

static void client_release(client *c)
{
	client **p;
	if (--c->refs > 0)
		return;
	for (p = &clients; *p; p = &(*p)->next)
		if (*p == c) {
			*p = c->next;
			break;
		}
	if (c->fd >= 0)
		end_socket(c->fd, 0);
	free(c->in.p);
	free(c->ids.ids);
	free(c->header);
	free(c->trailer);
	free(c->printable);
	free(c);
}

static void client_close(client *c, int hard)
{
	if (c->fd < 0)
		return;
	end_socket(c->fd, hard);
	c->fd = -1;
	c->state = IDLE;
	c->in.n = 0;
	c->in_frame = 0;
	RAISE(&c->ids, on_client_closed);
}

void *CHMclientCreate(client **h)
{
	client *c = calloc(1, sizeof *c);
	c->fd = -1;
	c->header = chm_strdup(DEFAULT_HEADER);
	c->trailer = chm_strdup(DEFAULT_TRAILER);
	LOCK();
	c->next = clients;
	clients = c;
	UNLOCK();
	*h = c;
	return NULL;
}

void *CHMclientAddRef(client *c)
{
	CHECK_HANDLE(c);
	LOCK();
	c->refs++;
	UNLOCK();
	return NULL;
}

void *CHMclientRelease(client *c)
{
	CHECK_HANDLE(c);
	LOCK();
	client_release(c);
	UNLOCK();
	return NULL;
}

void *CHMclientAddListener(client *c, void *id)
{
	CHECK_HANDLE(c);
	LOCK();
	ids_add(&c->ids, id);
	UNLOCK();
	return NULL;
}

void *CHMclientRemoveListener(client *c, void *id)
{
	CHECK_HANDLE(c);
	LOCK();
	ids_remove(&c->ids, id);
	UNLOCK();
	return NULL;
}

void *CHMclientSetConnectCallback(void *cb) { on_client_connect = cb; return NULL; }
void *CHMclientSetClosedCallback(void *cb) { on_client_closed = cb; return NULL; }
void *CHMclientSetMessageCallback(void *cb) { on_client_message = cb; return NULL; }
void *CHMclientSetIgnoredDataCallback(void *cb) { on_client_ignored = cb; return NULL; }
void *CHMclientSetErrorCallback(void *cb) { on_client_error = cb; return NULL; }

void *CHMclientRunMessageLoop(void) { return run_loop(); }
void *CHMclientStopMessageLoop(client *c) { CHECK_HANDLE(c); return stop_loop(); }

void *CHMclientConnect(client *c, const char *host, int port)
{
	struct addrinfo hints = { 0 }, *found;
	struct sockaddr_in addr;
	int rc;
	CHECK_HANDLE(c);
	LOCK();
	if (c->state != IDLE) {
		UNLOCK();
		return chm_error(CHM_ACCESS_DENIED, NULL, NULL, "Access denied: the client is already connected");
	}
	hints.ai_family = AF_INET;
	hints.ai_socktype = SOCK_STREAM;
	if ((rc = getaddrinfo(host && *host ? host : "127.0.0.1", NULL, &hints, &found)) != 0) {
		UNLOCK();
		return chm_error(CHM_ACCESS_DENIED, "Name", host, "Unknown host %s: %s", host, gai_strerror(rc));
	}
	addr = *(struct sockaddr_in *)found->ai_addr;
	freeaddrinfo(found);
	addr.sin_port = htons(port);
	c->fd = socket(AF_INET, SOCK_STREAM | SOCK_NONBLOCK | SOCK_CLOEXEC, 0);
	c->state = CONNECTING;
	c->pending = 0;
	if (connect(c->fd, (struct sockaddr *)&addr, sizeof addr) != 0 && errno != EINPROGRESS)
		c->pending = errno;
	wake_loop();
	UNLOCK();
	return NULL;
}

void *CHMclientClose(client *c)
{
	CHECK_HANDLE(c);
	LOCK();
	client_close(c, 0);
	UNLOCK();
	return NULL;
}

void *CHMclientHardClose(client *c)
{
	CHECK_HANDLE(c);
	LOCK();
	client_close(c, 1);
	UNLOCK();
	return NULL;
}

void *CHMclientSendMessage(client *c, const char *message)
{
	void *err;
	CHECK_HANDLE(c);
	LOCK();
	if (c->state != CONNECTED)
		err = chm_error(CHM_ACCESS_DENIED, NULL, NULL, "Access denied: the client is not connected");
	else
		err = send_frame(c->fd, c->header, message, c->trailer);
	UNLOCK();
	return err;
}

void *CHMclientGetIsConnected(client *c, char *yes) { CHECK_HANDLE(c); *yes = c->state == CONNECTED; return NULL; }
void *CHMclientGetHeaderBlock(client *c, char **v) { CHECK_HANDLE(c); *v = c->header; return NULL; }
void *CHMclientSetHeaderBlock(client *c, const char *v) { CHECK_HANDLE(c); chm_keep(&c->header, v); return NULL; }
void *CHMclientGetTrailerBlock(client *c, char **v) { CHECK_HANDLE(c); *v = c->trailer; return NULL; }
void *CHMclientSetTrailerBlock(client *c, const char *v) { CHECK_HANDLE(c); chm_keep(&c->trailer, v); return NULL; }

void *CHMclientMakePrintable(client *c, const char *in, const char *newline, int max, char **out)
{
	CHECK_HANDLE(c);
	*out = printable(&c->printable, in, newline, max);
	return NULL;
}

/* ---- encoding ---- */

typedef struct encoding { int refs; } encoding;

void *CHMchameleonEncodingCreate(encoding **h) { *h = calloc(1, sizeof **h); return NULL; }
void *CHMchameleonEncodingAddRef(encoding *h) { CHECK_HANDLE(h); h->refs++; return NULL; }

void *CHMchameleonEncodingRelease(encoding *h)
{
	CHECK_HANDLE(h);
	if (--h->refs <= 0)
		free(h);
	return NULL;
}

void *CHMchameleonEncodingGetCurrentTranslationLocale(const char **name)
{
	*name = chm_locale_names[chm_get_locale()];
	return NULL;
}

void *CHMchameleonEncodingSetCurrentTranslationLocale(const char *name)
{
	int i;
	for (i = 0; i < CHM_LOCALES; i++)
		if (name && strcasecmp(name, chm_locale_names[i]) == 0) {
			chm_set_locale(i);
			return NULL;
		}
	return chm_error(CHM_ACCESS_DENIED, "Name", name, "Access denied: unknown translation locale %s", name ? name : "");
}

void *CHMchameleonEncodingCountOfTranslationLocale(int *count)
{
	*count = CHM_LOCALES;
	return NULL;
}

void *CHMchameleonEncodingTranslationLocale(int index, const char **name)
{
	if (index < 0 || index >= CHM_LOCALES)
		return chm_bad_index("translation locale", index);
	*name = chm_locale_names[index];
	return NULL;
}

/* ---- licence: no licence server exists here, and nothing grants a licence ---- */

typedef struct licence { int refs; char *proxy, *machine_id; } licence;

static void *refused(void)
{
	return chm_error(CHM_ACCESS_DENIED, NULL, NULL, "The registration was refused: no licence server can be reached");
}

void *CHMlicenseCreate(licence **h)
{
	*h = calloc(1, sizeof **h);
	(*h)->proxy = chm_strdup("");
	return NULL;
}

void *CHMlicenseAddRef(licence *h) { CHECK_HANDLE(h); h->refs++; return NULL; }

void *CHMlicenseRelease(licence *h)
{
	CHECK_HANDLE(h);
	if (--h->refs <= 0) {
		free(h->proxy);
		free(h->machine_id);
		free(h);
	}
	return NULL;
}

void *CHMlicenseGetIsLicensed(licence *h, char *yes) { CHECK_HANDLE(h); *yes = 0; return NULL; }
void *CHMlicenseGetProxy(licence *h, char **v) { CHECK_HANDLE(h); *v = h->proxy; return NULL; }
void *CHMlicenseSetProxy(licence *h, const char *v) { CHECK_HANDLE(h); chm_keep(&h->proxy, v); return NULL; }

void *CHMlicenseGetMachineId(licence *h, char **id)
{
	char text[256] = "";
	FILE *f;
	CHECK_HANDLE(h);
	if ((f = fopen("/etc/machine-id", "r"))) {
		if (!fgets(text, sizeof text, f))
			text[0] = '\0';
		fclose(f);
	}
	text[strcspn(text, "\r\n")] = '\0';
	if (!*text)
		gethostname(text, sizeof text - 1);
	*id = chm_keep(&h->machine_id, text);
	return NULL;
}

void *CHMlicenseFetchRegistrationCode(licence *h, const char *machine, const char *email,
				      const char *password, const char *description, char **code)
{
	*code = NULL;
	return refused();
}

void *CHMlicenseFetchTrialRegistrationCode(licence *h, double *expiry, const char *machine, const char *email,
					   const char *password, const char *description, char **code)
{
	*expiry = 0;
	*code = NULL;
	return refused();
}

void *CHMlicenseGetRegistrationCode(licence *h, double *expiry, const char *type, const char *machine,
				    const char *email, const char *password, const char *description, char **code)
{
	*expiry = 0;
	*code = NULL;
	return refused();
}

void *CHMlicenseRegisterHost(licence *h, const char *code) { return refused(); }
void *CHMlicenseRegisterTrialHost(licence *h, const char *code, double expiry) { return refused(); }
