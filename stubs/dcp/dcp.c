/*
 * Stand-in for the native DCP device library (DCP.dll), which cannot be had here; Mono loads it
 * as libDCP.so for the wrapper's DllImport("DCP.dll"). It is not the real device protocol stack:
 * it listens on real sockets at the configured addresses and port and serves a small HTTP
 * protocol in place of the real one, so that curl can play the sending cardiograph:
 *   POST /<operation>  parameters as header fields, the test or file data as the body;
 *   GET /              the device's metadata and transport addresses.
 * The README documents the protocol. Only the functions that the wrapper calls are here.
 */
#include <arpa/inet.h>
#include <ctype.h>
#include <errno.h>
#include <ifaddrs.h>
#include <netdb.h>
#include <netinet/in.h>
#include <netpacket/packet.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

/* DcpStatus and DpwsError values, as the wrapper numbers them. */
enum { OK = 0, NoDeviceInstance = 2, InvalidArgument = 3, DpwsCallFailed = 4,
       DeviceInstanceAlreadyExists = 6, ServerStopped = 7, NoSuchService = 8, BadSoapFault = 11 };
enum { DpwsNoNetworkInterface = -3, DpwsSocketInitFailed = -13 };
enum { FilterName = 0, FilterMacAddress = 1 };
enum { RootObject = -1, DeviceObject = 2 };

/* The structs as the wrapper marshals them. */
typedef struct { char *name; int major, minor, subminor; } DcpFormatType;
typedef struct {
    char *patientId, *authority; int *personNameUse; char *prefix; int numberOfGivenNames;
    char *givenName1, *givenName2, *givenName3, *familyName, *suffix;
    long long testDateTime; int *testType; char *subType, *testId;
} DcpPatientTestInfo;
typedef struct { void *data; int dataSize; } DcpBinaryData;
typedef struct { char *trackingCode; int trackingCodeType; } DcpSendTestReply;
typedef struct { int testTrackerIdType; char *id; int testIsComplete; } DcpSendMultifileTestFileReply;
typedef struct { void *networkInterface; int includeLoopback; int ipProtocol; int addressesCount; char **addresses; } DcpIpAddressFilter;
typedef struct { char *value; char *cultureName; } DcpLocalizedString;

typedef int (*RequestToSendTestsCB)(void *, unsigned short, unsigned, unsigned, DcpFormatType *, DcpPatientTestInfo *);
typedef int (*SendTestCB)(void *, unsigned short, DcpFormatType *, DcpPatientTestInfo *, const char *, int, int,
                          DcpBinaryData *, DcpSendTestReply *);
typedef int (*RequestToSendMultifileTestCB)(void *, unsigned short, unsigned, unsigned, int, int, DcpPatientTestInfo *, char **);
typedef int (*RequestToSendMultifileTestFileCB)(void *, unsigned short, const char *, unsigned, unsigned, DcpFormatType *, char **);
typedef int (*SendMultifileTestFileCB)(void *, unsigned short, const char *, const char *, const char *, unsigned, int,
                                       DcpFormatType *, DcpBinaryData *, DcpSendMultifileTestFileReply *);
typedef int (*CancelSendMultifileTestCB)(void *, unsigned short, const char *, char **);

/* The wrapper registers each callback once per process, so they outlast reset and shutdown. */
static RequestToSendTestsCB requestToSendTestsCB;
static SendTestCB sendTestCB;
static RequestToSendMultifileTestCB requestToSendMultifileTestCB;
static RequestToSendMultifileTestFileCB requestToSendMultifileTestFileCB;
static SendMultifileTestFileCB sendMultifileTestFileCB;
static CancelSendMultifileTestCB cancelSendMultifileTestCB;

#define MAX_ADDRS 16
#define MAX_ATTRS 64
#define MAX_STATES 64
#define CONTEXT_MAGIC 0x44435031u

typedef struct {
    void *context;
    struct sockaddr_storage addrs[MAX_ADDRS];
    int addrCount;
    int listenFds[MAX_ADDRS], listenCount;
    char *transport[MAX_ADDRS];
    int transportCount;
    int serviceAdded, started;
    int acceptTimeout, receiveTimeout;
    int conn;
    int rootInts[MAX_ATTRS], deviceInts[MAX_ATTRS];
    char *strs[MAX_ATTRS];
    DcpLocalizedString localized[MAX_ATTRS];
    int error, dpwsError;
    char dpwsErrorMsg[256];
    int hasFault, faultOrigin;
    char *faultReason, *faultSubcode, *faultDetail;
} State;

/* The context memory that the wrapper allocates holds only this; the state lives here. */
typedef struct { unsigned magic; int index; } Context;
static State *states[MAX_STATES];

static State *state_of(void *context)
{
    Context *c = context;
    if (c == NULL || c->magic != CONTEXT_MAGIC || c->index < 0 || c->index >= MAX_STATES)
        return NULL;
    return states[c->index] != NULL && states[c->index]->context == context ? states[c->index] : NULL;
}

static void set_str(char **target, const char *value)
{
    free(*target);
    *target = value != NULL ? strdup(value) : NULL;
}

static void clear_fault(State *s)
{
    s->hasFault = 0;
    set_str(&s->faultReason, NULL);
    set_str(&s->faultSubcode, NULL);
    set_str(&s->faultDetail, NULL);
}

static void close_sockets(State *s)
{
    int i;
    if (s->conn >= 0)
        close(s->conn);
    s->conn = -1;
    for (i = 0; i < s->listenCount; i++)
        close(s->listenFds[i]);
    s->listenCount = 0;
}

static void release(int index)
{
    State *s = states[index];
    int i;
    if (s == NULL)
        return;
    close_sockets(s);
    clear_fault(s);
    for (i = 0; i < MAX_ATTRS; i++) {
        free(s->strs[i]);
        free(s->localized[i].value);
        free(s->localized[i].cultureName);
    }
    for (i = 0; i < s->transportCount; i++)
        free(s->transport[i]);
    free(s);
    states[index] = NULL;
}

int dcpStructSize(void)
{
    return (int)sizeof(Context);
}

static State *new_state(void *context)
{
    Context *c = context;
    State *s;
    int i;
    if (state_of(context) != NULL)
        release(c->index);
    for (i = 0; i < MAX_STATES && states[i] != NULL; i++)
        ;
    if (i == MAX_STATES || (s = calloc(1, sizeof *s)) == NULL)
        return NULL;
    s->context = context;
    s->conn = -1;
    s->acceptTimeout = 10;
    s->receiveTimeout = 3;
    c->magic = CONTEXT_MAGIC;
    c->index = i;
    return states[i] = s;
}

int dcpInit(void *context, int codePage)
{
    (void)codePage;
    return new_state(context) != NULL ? OK : InvalidArgument;
}

static int add_addr(State *s, const struct sockaddr *sa)
{
    if (s->addrCount == MAX_ADDRS)
        return 0;
    memcpy(&s->addrs[s->addrCount++], sa, sa->sa_family == AF_INET ? sizeof(struct sockaddr_in) : sizeof(struct sockaddr_in6));
    return 1;
}

static int protocol_allows(int ipProtocol, int family)
{
    return family == AF_INET ? ipProtocol != 2 : family == AF_INET6 ? ipProtocol != 1 : 0;
}

/* Lowercase hex digits of a MAC address, separators dropped. */
static void mac_digits(const char *in, char *out)
{
    for (; *in; in++)
        if (isxdigit((unsigned char)*in))
            *out++ = (char)tolower((unsigned char)*in);
    *out = '\0';
}

/* Adds the addresses of the adapter named, or with the MAC address given. */
static int add_interface_addrs(State *s, int filterType, const char *name, int ipProtocol)
{
    struct ifaddrs *list, *ifa;
    char wanted[64], ifname[64] = "", mac[64];
    int added = 0;
    if (getifaddrs(&list) != 0)
        return 0;
    if (filterType == FilterName) {
        snprintf(ifname, sizeof ifname, "%s", name);
    } else {
        mac_digits(name, wanted);
        for (ifa = list; ifa != NULL; ifa = ifa->ifa_next) {
            struct sockaddr_ll *ll = (struct sockaddr_ll *)ifa->ifa_addr;
            int i;
            if (ll == NULL || ll->sll_family != AF_PACKET || ll->sll_halen != 6)
                continue;
            for (i = 0; i < 6; i++)
                sprintf(mac + 2 * i, "%02x", ll->sll_addr[i]);
            if (strcmp(mac, wanted) == 0) {
                snprintf(ifname, sizeof ifname, "%s", ifa->ifa_name);
                break;
            }
        }
    }
    for (ifa = list; ifa != NULL; ifa = ifa->ifa_next)
        if (ifa->ifa_addr != NULL && strcmp(ifa->ifa_name, ifname) == 0 && protocol_allows(ipProtocol, ifa->ifa_addr->sa_family))
            added += add_addr(s, ifa->ifa_addr);
    freeifaddrs(list);
    return added;
}

static int add_numeric_addr(State *s, const char *text)
{
    struct addrinfo hints = { .ai_flags = AI_NUMERICHOST, .ai_socktype = SOCK_STREAM }, *res;
    int added;
    if (text == NULL || getaddrinfo(text, NULL, &hints, &res) != 0)
        return 0;
    added = add_addr(s, res->ai_addr);
    freeaddrinfo(res);
    return added;
}

int dcpInitEx(void *context, DcpIpAddressFilter *filter, int codePage)
{
    State *s = new_state(context);
    int i;
    (void)codePage;
    if (s == NULL || filter == NULL)
        return InvalidArgument;
    if (filter->networkInterface != NULL) {
        unsigned char type = *(unsigned char *)filter->networkInterface;
        const char *name = *(char **)((char *)filter->networkInterface + sizeof(void *));
        if ((type != FilterName && type != FilterMacAddress) || name == NULL
            || !add_interface_addrs(s, type, name, filter->ipProtocol)) {
            s->error = DpwsCallFailed;
            s->dpwsError = DpwsNoNetworkInterface;
            snprintf(s->dpwsErrorMsg, sizeof s->dpwsErrorMsg, "no usable network interface for '%s'", name ? name : "");
            return DpwsCallFailed;
        }
    }
    for (i = 0; i < filter->addressesCount; i++)
        if (!add_numeric_addr(s, filter->addresses[i]))
            return InvalidArgument;
    return OK;
}

static void add_transport(State *s, const struct sockaddr *sa, int port)
{
    char host[INET6_ADDRSTRLEN], url[INET6_ADDRSTRLEN + 32];
    if (s->transportCount == MAX_ADDRS)
        return;
    if (sa->sa_family == AF_INET) {
        inet_ntop(AF_INET, &((struct sockaddr_in *)sa)->sin_addr, host, sizeof host);
        snprintf(url, sizeof url, "http://%s:%d/", host, port);
    } else {
        inet_ntop(AF_INET6, &((struct sockaddr_in6 *)sa)->sin6_addr, host, sizeof host);
        snprintf(url, sizeof url, "http://[%s]:%d/", host, port);
    }
    s->transport[s->transportCount++] = strdup(url);
}

int dcpCreateDevice(void *context, int port)
{
    State *s = state_of(context);
    int i, one = 1;
    if (s == NULL)
        return NoDeviceInstance;
    if (s->listenCount > 0)
        return DeviceInstanceAlreadyExists;
    if (s->addrCount == 0) {
        /* No filter: every interface. */
        struct sockaddr_in any = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_ANY) };
        add_addr(s, (struct sockaddr *)&any);
    }
    for (i = 0; i < s->addrCount; i++) {
        struct sockaddr *sa = (struct sockaddr *)&s->addrs[i];
        socklen_t len = sa->sa_family == AF_INET ? sizeof(struct sockaddr_in) : sizeof(struct sockaddr_in6);
        int fd = socket(sa->sa_family, SOCK_STREAM, 0);
        if (sa->sa_family == AF_INET)
            ((struct sockaddr_in *)sa)->sin_port = htons((unsigned short)port);
        else
            ((struct sockaddr_in6 *)sa)->sin6_port = htons((unsigned short)port);
        if (fd >= 0)
            setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
        if (fd < 0 || bind(fd, sa, len) != 0 || listen(fd, 16) != 0) {
            snprintf(s->dpwsErrorMsg, sizeof s->dpwsErrorMsg, "cannot listen on port %d: %s", port, strerror(errno));
            if (fd >= 0)
                close(fd);
            close_sockets(s);
            s->error = DpwsCallFailed;
            s->dpwsError = DpwsSocketInitFailed;
            return DpwsCallFailed;
        }
        s->listenFds[s->listenCount++] = fd;
    }
    for (i = 0; i < s->addrCount; i++) {
        struct sockaddr_in *sin = (struct sockaddr_in *)&s->addrs[i];
        if (sin->sin_family == AF_INET && sin->sin_addr.s_addr == htonl(INADDR_ANY)) {
            struct ifaddrs *list, *ifa;
            if (getifaddrs(&list) != 0)
                continue;
            for (ifa = list; ifa != NULL; ifa = ifa->ifa_next)
                if (ifa->ifa_addr != NULL && ifa->ifa_addr->sa_family == AF_INET)
                    add_transport(s, ifa->ifa_addr, port);
            freeifaddrs(list);
        } else {
            add_transport(s, (struct sockaddr *)sin, port);
        }
    }
    return OK;
}

int dcpAddSendTestService(void *context)
{
    State *s = state_of(context);
    if (s == NULL)
        return NoDeviceInstance;
    s->serviceAdded = 1;
    return OK;
}

int dcpStartServer(void *context)
{
    State *s = state_of(context);
    if (s == NULL || s->listenCount == 0)
        return NoDeviceInstance;
    s->started = 1;
    return OK;
}

int dcpStopServerNoWait(void *context)
{
    State *s = state_of(context);
    if (s == NULL)
        return NoDeviceInstance;
    close_sockets(s);
    s->started = 0;
    return OK;
}

int dcpStopServer(void *context, int delayMs)
{
    if (delayMs > 0)
        usleep((useconds_t)delayMs * 1000);
    return dcpStopServerNoWait(context);
}

int dcpShutdown(void)
{
    int i;
    for (i = 0; i < MAX_STATES; i++)
        release(i);
    return OK;
}

int dcpReset(void *context)
{
    State *s = state_of(context);
    if (s == NULL)
        return NoDeviceInstance;
    if (s->conn >= 0)
        close(s->conn);
    s->conn = -1;
    clear_fault(s);
    return OK;
}

void dcpSetAcceptTimeout(void *context, int timeout)
{
    State *s = state_of(context);
    if (s != NULL)
        s->acceptTimeout = timeout;
}

void dcpSetReceiveTimeout(void *context, int timeout)
{
    State *s = state_of(context);
    if (s != NULL)
        s->receiveTimeout = timeout;
}

static int attr_ok(State *s, int attr)
{
    return s != NULL && attr >= 0 && attr < MAX_ATTRS;
}

int dcpSetInt(void *context, int object, int attr, int value)
{
    State *s = state_of(context);
    if (!attr_ok(s, attr))
        return InvalidArgument;
    (object == RootObject ? s->rootInts : s->deviceInts)[attr] = value;
    return OK;
}

int dcpGetInt(void *context, int object, int attr)
{
    State *s = state_of(context);
    return attr_ok(s, attr) ? (object == RootObject ? s->rootInts : s->deviceInts)[attr] : 0;
}

int dcpSetStr(void *context, int object, int attr, const char *value)
{
    State *s = state_of(context);
    (void)object;
    if (!attr_ok(s, attr))
        return InvalidArgument;
    set_str(&s->strs[attr], value);
    return OK;
}

const char *dcpGetStr(void *context, int object, int attr)
{
    State *s = state_of(context);
    (void)object;
    return attr_ok(s, attr) ? s->strs[attr] : NULL;
}

int dcpSetPtr(void *context, int object, int attr, const DcpLocalizedString *value)
{
    State *s = state_of(context);
    (void)object;
    if (!attr_ok(s, attr))
        return InvalidArgument;
    set_str(&s->localized[attr].value, value != NULL ? value->value : NULL);
    set_str(&s->localized[attr].cultureName, value != NULL ? value->cultureName : NULL);
    return OK;
}

const DcpLocalizedString *dcpGetPtr(void *context, int object, int attr)
{
    State *s = state_of(context);
    (void)object;
    return attr_ok(s, attr) && s->localized[attr].value != NULL ? &s->localized[attr] : NULL;
}

int dcpGetError(void *context)
{
    State *s = state_of(context);
    return s != NULL ? s->error : NoDeviceInstance;
}

int dcpGetDPWSError(void *context)
{
    State *s = state_of(context);
    return s != NULL ? s->dpwsError : 0;
}

const char *dcpGetDPWSErrorMsg(void *context)
{
    State *s = state_of(context);
    return s != NULL ? s->dpwsErrorMsg : NULL;
}

int dcpFault(void *context, int origin, const char *reason, const char *subcode, const char *detail)
{
    State *s = state_of(context);
    if (s == NULL)
        return NoDeviceInstance;
    s->hasFault = 1;
    s->faultOrigin = origin;
    set_str(&s->faultReason, reason);
    set_str(&s->faultSubcode, subcode);
    set_str(&s->faultDetail, detail);
    return OK;
}

short dcpGetDefaultServicePort(void *context)
{
    (void)context;
    return 1; /* the one service: send-test */
}

char **dcpGetTransportAddresses(void *context, short servicePortHandle, int *numberOfAddresses)
{
    State *s = state_of(context);
    (void)servicePortHandle;
    *numberOfAddresses = s != NULL ? s->transportCount : 0;
    return s != NULL ? s->transport : NULL;
}

void dcpSetRequestToSendTestsCB(void *c, RequestToSendTestsCB cb) { (void)c; requestToSendTestsCB = cb; }
void dcpSetSendTestCB(void *c, SendTestCB cb) { (void)c; sendTestCB = cb; }
void dcpSetRequestToSendMultifileTestCB(void *c, RequestToSendMultifileTestCB cb) { (void)c; requestToSendMultifileTestCB = cb; }
void dcpSetRequestToSendMultifileTestFileCB(void *c, RequestToSendMultifileTestFileCB cb) { (void)c; requestToSendMultifileTestFileCB = cb; }
void dcpSetSendMultifileTestFileCB(void *c, SendMultifileTestFileCB cb) { (void)c; sendMultifileTestFileCB = cb; }
void dcpSetCancelSendMultifileTestCB(void *c, CancelSendMultifileTestCB cb) { (void)c; cancelSendMultifileTestCB = cb; }

int dcpAccept(void *context)
{
    State *s = state_of(context);
    struct pollfd fds[MAX_ADDRS];
    int i;
    if (s == NULL)
        return NoDeviceInstance;
    if (!s->started || s->listenCount == 0)
        return ServerStopped;
    for (i = 0; i < s->listenCount; i++) {
        fds[i].fd = s->listenFds[i];
        fds[i].events = POLLIN;
    }
    if (poll(fds, (nfds_t)s->listenCount, s->acceptTimeout * 1000) <= 0)
        return OK; /* no connection within the timeout */
    for (i = 0; i < s->listenCount; i++)
        if (fds[i].revents & POLLIN) {
            while ((s->conn = accept(s->listenFds[i], NULL, NULL)) < 0 && errno == EINTR)
                ;
            break;
        }
    return OK;
}

/* ---- the HTTP protocol ---- */

#define MAX_HEADER 16384
#define MAX_FIELDS 64

typedef struct {
    char head[MAX_HEADER];
    char *method, *path;
    char *names[MAX_FIELDS], *values[MAX_FIELDS];
    int fieldCount;
    char *body;
    long bodySize;
} Request;

static const char *field(Request *r, const char *name)
{
    int i;
    for (i = 0; i < r->fieldCount; i++)
        if (strcasecmp(r->names[i], name) == 0)
            return r->values[i];
    return NULL;
}

static long field_num(Request *r, const char *name, long def)
{
    const char *v = field(r, name);
    return v != NULL && *v ? strtol(v, NULL, 10) : def;
}

static int field_bool(Request *r, const char *name)
{
    const char *v = field(r, name);
    return v != NULL && (strcasecmp(v, "1") == 0 || strcasecmp(v, "true") == 0 || strcasecmp(v, "yes") == 0);
}

/* Mono's runtime signals its threads (for the GC, say), so calls are retried on EINTR. */
static ssize_t recv_some(int fd, char *buffer, size_t size)
{
    ssize_t n;
    while ((n = recv(fd, buffer, size, 0)) < 0 && errno == EINTR)
        ;
    return n;
}

static void send_all(int fd, const char *data, size_t size)
{
    while (size > 0) {
        ssize_t n = send(fd, data, size, MSG_NOSIGNAL);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            return;
        data += n;
        size -= (size_t)n;
    }
}

static void answer(State *s, int code, const char *text, const char *body)
{
    char head[256];
    snprintf(head, sizeof head, "HTTP/1.1 %d %s\r\nContent-Type: text/plain\r\nContent-Length: %zu\r\nConnection: close\r\n\r\n",
             code, text, strlen(body));
    send_all(s->conn, head, strlen(head));
    send_all(s->conn, body, strlen(body));
}

/* Reads the request line, the header fields and the body; 0 when it cannot be read. */
static int read_request(State *s, Request *r)
{
    size_t used = 0;
    char *end = NULL, *line, *next;
    struct timeval tv = { .tv_sec = s->receiveTimeout };
    const char *length, *expect, *version;
    setsockopt(s->conn, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    while (end == NULL) {
        ssize_t n;
        if (used == MAX_HEADER - 1 || (n = recv_some(s->conn, r->head + used, MAX_HEADER - 1 - used)) <= 0)
            return 0;
        used += (size_t)n;
        r->head[used] = '\0';
        end = strstr(r->head, "\r\n\r\n");
    }
    *end = '\0';
    line = strstr(r->head, "\r\n");
    if (line != NULL)
        *line = '\0';
    r->method = strtok_r(r->head, " ", &next);
    r->path = strtok_r(NULL, " ", &next);
    version = strtok_r(NULL, " ", &next);
    if (r->method == NULL || r->path == NULL || version == NULL || strncmp(version, "HTTP/", 5) != 0)
        return 0;
    if (line != NULL)
        *line = '\r';
    while (line != NULL && r->fieldCount < MAX_FIELDS) {
        char *colon, *value;
        line += 2;
        next = strstr(line, "\r\n");
        if (next != NULL)
            *next = '\0';
        if ((colon = strchr(line, ':')) == NULL)
            return 0;
        *colon = '\0';
        for (value = colon + 1; *value == ' ' || *value == '\t'; value++)
            ;
        r->names[r->fieldCount] = line;
        r->values[r->fieldCount++] = value;
        line = next;
    }
    length = field(r, "Content-Length");
    r->bodySize = length != NULL ? strtol(length, NULL, 10) : 0;
    if (r->bodySize < 0 || (r->body = malloc((size_t)r->bodySize + 1)) == NULL)
        return 0;
    expect = field(r, "Expect");
    if (expect != NULL && strcasecmp(expect, "100-continue") == 0)
        send_all(s->conn, "HTTP/1.1 100 Continue\r\n\r\n", 25);
    /* Body bytes that came with the header. */
    used -= (size_t)(end + 4 - r->head);
    if ((long)used > r->bodySize)
        used = (size_t)r->bodySize;
    memcpy(r->body, end + 4, used);
    while ((long)used < r->bodySize) {
        ssize_t n = recv_some(s->conn, r->body + used, (size_t)r->bodySize - used);
        if (n <= 0)
            return 0;
        used += (size_t)n;
    }
    r->body[r->bodySize] = '\0';
    return 1;
}

static void format_type(Request *r, DcpFormatType *f)
{
    const char *version = field(r, "Format-Version");
    f->name = (char *)field(r, "Format");
    f->major = 0;
    f->minor = f->subminor = -1;
    if (version != NULL)
        sscanf(version, "%d.%d.%d", &f->major, &f->minor, &f->subminor);
}

static void patient_test_info(Request *r, DcpPatientTestInfo *p, char *givenNames, int *nameUse, int *testType)
{
    const char *given = field(r, "Given-Names");
    char *names[3] = { NULL, NULL, NULL }, *next;
    int n = 0;
    memset(p, 0, sizeof *p);
    p->patientId = (char *)field(r, "Patient-Id");
    p->authority = (char *)field(r, "Authority");
    p->prefix = (char *)field(r, "Name-Prefix");
    p->familyName = (char *)field(r, "Family-Name");
    p->suffix = (char *)field(r, "Name-Suffix");
    p->subType = (char *)field(r, "Sub-Type");
    p->testId = (char *)field(r, "Test-Id");
    p->testDateTime = field(r, "Test-Date-Time") != NULL ? strtoll(field(r, "Test-Date-Time"), NULL, 10) : -1;
    if (field(r, "Person-Name-Use") != NULL) {
        *nameUse = (int)field_num(r, "Person-Name-Use", 0);
        p->personNameUse = nameUse;
    }
    if (field(r, "Test-Type") != NULL) {
        *testType = (int)field_num(r, "Test-Type", 0);
        p->testType = testType;
    }
    if (given != NULL) {
        snprintf(givenNames, 256, "%s", given);
        for (names[0] = strtok_r(givenNames, ",", &next); names[n] != NULL && n < 2; names[++n] = strtok_r(NULL, ",", &next))
            ;
        n = names[n] != NULL ? n + 1 : n;
    }
    p->numberOfGivenNames = n;
    p->givenName1 = names[0];
    p->givenName2 = names[1];
    p->givenName3 = names[2];
}

static void metadata(State *s, char *body, size_t size)
{
    static const struct { const char *name; int attr, kind; } attrs[] = {
        { "FriendlyName", 29, 2 }, { "Manufacturer", 22, 2 }, { "ModelName", 18, 2 },
        { "ModelNumber", 19, 1 }, { "SerialNumber", 31, 1 }, { "FirmwareVersion", 30, 1 },
        { "DeviceId", 27, 1 }, { "BootSequence", 3, 0 }, { "MetadataVersion", 26, 0 },
        { "ManufacturerUrl", 23, 1 }, { "ModelUrl", 20, 1 }, { "PresentationUrl", 21, 1 },
    };
    size_t used = 0, i;
    for (i = 0; i < sizeof attrs / sizeof attrs[0]; i++) {
        const char *text = attrs[i].kind == 2 ? s->localized[attrs[i].attr].value : s->strs[attrs[i].attr];
        if (attrs[i].kind == 0)
            used += (size_t)snprintf(body + used, size - used, "%s: %d\n", attrs[i].name,
                                     attrs[i].attr == 3 ? s->rootInts[3] : s->deviceInts[attrs[i].attr]);
        else
            used += (size_t)snprintf(body + used, size - used, "%s: %s\n", attrs[i].name, text != NULL ? text : "");
    }
    for (i = 0; i < (size_t)s->transportCount; i++)
        used += (size_t)snprintf(body + used, size - used, "TransportAddress: %s\n", s->transport[i]);
}

static const char *tracking_code_types[] = { "FileName", "QueueID", "TestUid" };
static const char *tracker_id_types[] = { "", "FileName", "PreProcessId", "UniqueTestId" };

static const char *name_of(const char **names, int count, int value)
{
    return value >= 0 && value < count ? names[value] : "";
}

/* Calls the operation's callback; fills the answer's body and returns the callback's status. */
static int call_operation(State *s, Request *r, const char *op, char *body, size_t size)
{
    unsigned short site = (unsigned short)field_num(r, "Site", 0);
    const char *id = field(r, "Test-Unique-Id");
    DcpFormatType format;
    DcpPatientTestInfo info;
    DcpBinaryData data = { r->body, (int)r->bodySize };
    char givenNames[256], *out = NULL;
    int nameUse, testType, status;

    format_type(r, &format);
    patient_test_info(r, &info, givenNames, &nameUse, &testType);
    if (strcmp(op, "RequestToSendTests") == 0 && requestToSendTestsCB != NULL) {
        status = requestToSendTestsCB(s->context, site, (unsigned)field_num(r, "Number-Of-Tests", 1),
                                      (unsigned)field_num(r, "Size", r->bodySize), &format, &info);
        snprintf(body, size, "Result: OK\n");
    } else if (strcmp(op, "SendTest") == 0 && sendTestCB != NULL) {
        DcpSendTestReply reply = { NULL, 0 };
        status = sendTestCB(s->context, site, &format, &info, field(r, "File-Name"), (int)field_num(r, "Priority", 0),
                            field_bool(r, "Ignore-Duplicate"), &data, &reply);
        snprintf(body, size, "TrackingCode: %s\nTrackingCodeType: %s\n", reply.trackingCode ? reply.trackingCode : "",
                 name_of(tracking_code_types, 3, reply.trackingCodeType));
        free(reply.trackingCode);
    } else if (strcmp(op, "RequestToSendMultifileTest") == 0 && requestToSendMultifileTestCB != NULL) {
        status = requestToSendMultifileTestCB(s->context, site, (unsigned)field_num(r, "Number-Of-Tests", 1),
                                              (unsigned)field_num(r, "Size", 0), (int)field_num(r, "Priority", 0),
                                              field_bool(r, "Ignore-Duplicate"), &info, &out);
    } else if (strcmp(op, "RequestToSendMultifileTestFile") == 0 && requestToSendMultifileTestFileCB != NULL) {
        status = requestToSendMultifileTestFileCB(s->context, site, id, (unsigned)field_num(r, "Size", 0),
                                                  (unsigned)field_num(r, "File-Number", 0), &format, &out);
    } else if (strcmp(op, "SendMultifileTestFile") == 0 && sendMultifileTestFileCB != NULL) {
        DcpSendMultifileTestFileReply reply = { 0, NULL, 0 };
        status = sendMultifileTestFileCB(s->context, site, id, field(r, "File-Name"), field(r, "File-Title"),
                                         (unsigned)field_num(r, "File-Number", 0), field_bool(r, "Last-File"),
                                         &format, &data, &reply);
        snprintf(body, size, "TestTrackerIdType: %s\nID: %s\nTestIsComplete: %s\n",
                 name_of(tracker_id_types, 4, reply.testTrackerIdType), reply.id ? reply.id : "",
                 reply.testIsComplete ? "true" : "false");
        free(reply.id);
    } else if (strcmp(op, "CancelSendMultifileTest") == 0 && cancelSendMultifileTestCB != NULL) {
        status = cancelSendMultifileTestCB(s->context, site, id, &out);
    } else {
        return -1;
    }
    if (out != NULL) {
        snprintf(body, size, "TestUniqueId: %s\n", out);
        free(out);
    }
    return status;
}

int dcpServe(void *context)
{
    static const char *operations[] = { "RequestToSendTests", "SendTest", "RequestToSendMultifileTest",
                                        "RequestToSendMultifileTestFile", "SendMultifileTestFile",
                                        "CancelSendMultifileTest" };
    State *s = state_of(context);
    Request *r;
    char body[4096] = "";
    int result = OK, status, known = 0;
    size_t i;
    if (s == NULL)
        return NoDeviceInstance;
    if (s->conn < 0)
        return OK; /* nothing pending */
    if ((r = calloc(1, sizeof *r)) == NULL || !read_request(s, r)) {
        answer(s, 400, "Bad Request", "Fault: Sender\nReason: the request cannot be read\n");
        result = BadSoapFault;
    } else if (strcmp(r->method, "GET") == 0 && strcmp(r->path, "/") == 0) {
        metadata(s, body, sizeof body);
        answer(s, 200, "OK", body);
    } else {
        for (i = 0; i < sizeof operations / sizeof operations[0]; i++)
            known |= strcmp(r->path + 1, operations[i]) == 0;
        if (strcmp(r->method, "POST") != 0 || !known || !s->serviceAdded) {
            answer(s, 404, "Not Found", "Fault: Sender\nReason: no such operation\n");
            result = NoSuchService;
        } else if ((status = call_operation(s, r, r->path + 1, body, sizeof body)) < 0) {
            snprintf(body, sizeof body, "Fault: Receiver\nReason: %s not implemented.\n", r->path + 1);
            answer(s, 501, "Not Implemented", body);
        } else if (s->hasFault) {
            snprintf(body, sizeof body, "Fault: %s\nSubcode: %s\nReason: %s\nDetail: %s\n",
                     s->faultOrigin == 0 ? "Sender" : "Receiver", s->faultSubcode ? s->faultSubcode : "",
                     s->faultReason ? s->faultReason : "", s->faultDetail ? s->faultDetail : "");
            answer(s, s->faultOrigin == 0 ? 200 : 500, s->faultOrigin == 0 ? "OK" : "Internal Server Error", body);
        } else if (status != OK) {
            snprintf(body, sizeof body, "Fault: Receiver\nReason: the operation failed with status %d\n", status);
            answer(s, 500, "Internal Server Error", body);
        } else {
            answer(s, 200, "OK", body);
        }
    }
    if (r != NULL)
        free(r->body);
    free(r);
    close(s->conn);
    s->conn = -1;
    return result;
}
