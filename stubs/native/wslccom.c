/* Stand-in for WSLCCOM.dll's CSSimpleHttpPost (Windows only), the HTTP helper in front of the licence
   server that 021 calls: a real HTTP/1.0 POST over a plain socket to an http:// URL. Built into
   libsecuritystubs.so. Return values are 021's ErrorCode numbers. */
#include <errno.h>
#include <netdb.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <sys/socket.h>
#include <sys/time.h>

enum { SUCCESS = 0, INVALID_REQUEST_DATA = -1, INTERNAL_ERROR = -2, FAILED_TO_CONNECT_SERVER = -5,
       FAILED_TO_POST_SOAP_MESSAGE = -9 };

static int send_all(int s, const char *p, size_t n)
{
    while (n > 0) {
        ssize_t k = send(s, p, n, MSG_NOSIGNAL);
        if (k < 0 && errno == EINTR) continue;
        if (k <= 0) return -1;
        p += k; n -= (size_t)k;
    }
    return 0;
}

/* A connect cut short by a signal (Mono's runtime sends them) goes on by itself: wait for it. */
static int connected(int s)
{
    struct pollfd pfd = { s, POLLOUT, 0 };
    int err = 0, r;
    socklen_t len = sizeof err;
    while ((r = poll(&pfd, 1, 30000)) < 0 && errno == EINTR) ;
    return r == 1 && getsockopt(s, SOL_SOCKET, SO_ERROR, &err, &len) == 0 && err == 0;
}

static int connect_to(const char *host, const char *port)
{
    struct addrinfo hints, *res, *a;
    struct timeval tv = { 30, 0 };
    int s = -1;
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &res) != 0) return -1;
    for (a = res; a; a = a->ai_next) {
        s = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (s < 0) continue;
        setsockopt(s, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
        setsockopt(s, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
        if (connect(s, a->ai_addr, a->ai_addrlen) == 0 || (errno == EINTR && connected(s))) break;
        close(s);
        s = -1;
    }
    freeaddrinfo(res);
    return s;
}

/* On return *respLen holds the reply body's byte count and *respTypeLen the length of its content
   type, each cut to the caller's buffer (the body cut gives INTERNAL_ERROR). A reply whose status
   is neither 2xx nor 500 (a SOAP fault) gives FAILED_TO_POST_SOAP_MESSAGE with its body. */
int CSSimpleHttpPost(const unsigned char *req, int reqLen, const char *reqType, const char *url,
                     unsigned char *resp, int *respLen, char *respType, int *respTypeLen)
{
    char host[256], port[16] = "80", head[1024];
    const char *p, *path, *colon, *end;
    char *buf = NULL, *body, *line, *ctype = NULL;
    size_t len = 0, cap = 0;
    int s, status = 0, rc = SUCCESS, n, typeCap = *respTypeLen, bodyCap = *respLen;

    *respLen = 0;
    *respTypeLen = 0;
    if (typeCap > 0) respType[0] = 0;
    if (!req || reqLen < 0 || !url || strncasecmp(url, "http://", 7) != 0) return INVALID_REQUEST_DATA;
    p = url + 7;
    path = p + strcspn(p, "/?");
    colon = memchr(p, ':', (size_t)(path - p));
    end = colon ? colon : path;
    if (end == p || (size_t)(end - p) >= sizeof host) return INVALID_REQUEST_DATA;
    memcpy(host, p, (size_t)(end - p));
    host[end - p] = 0;
    if (colon) {
        size_t plen = (size_t)(path - colon - 1);
        if (plen == 0 || plen >= sizeof port) return INVALID_REQUEST_DATA;
        memcpy(port, colon + 1, plen);
        port[plen] = 0;
    }

    if ((s = connect_to(host, port)) < 0) return FAILED_TO_CONNECT_SERVER;
    n = snprintf(head, sizeof head, "POST %s%s HTTP/1.0\r\nHost: %.*s\r\nContent-Type: %s\r\n"
                 "Content-Length: %d\r\nConnection: close\r\n\r\n", *path == '/' ? "" : "/", path,
                 (int)(path - url - 7), url + 7, reqType ? reqType : "text/xml", reqLen);
    if (n <= 0 || n >= (int)sizeof head || send_all(s, head, (size_t)n) < 0 ||
        send_all(s, (const char *)req, (size_t)reqLen) < 0) {
        close(s);
        return FAILED_TO_POST_SOAP_MESSAGE;
    }
    for (;;) {
        ssize_t k;
        if (len + 4097 > cap) {
            char *more = realloc(buf, cap = cap * 2 + 8192);
            if (!more) { free(buf); close(s); return INTERNAL_ERROR; }
            buf = more;
        }
        k = recv(s, buf + len, cap - len - 1, 0);
        if (k < 0 && errno == EINTR) continue;
        if (k < 0) { rc = FAILED_TO_POST_SOAP_MESSAGE; break; }
        if (k == 0) break;
        len += (size_t)k;
    }
    close(s);
    if (buf) buf[len] = 0;
    if (rc != SUCCESS || !buf || !(body = strstr(buf, "\r\n\r\n")) || sscanf(buf, "HTTP/%*s %d", &status) != 1) {
        free(buf);
        return FAILED_TO_POST_SOAP_MESSAGE;
    }
    *body = 0;
    body += 4;
    for (line = strstr(buf, "\r\n"); line; line = strstr(line, "\r\n")) {
        line += 2;
        if (strncasecmp(line, "Content-Type:", 13) == 0) {
            ctype = line + 13 + strspn(line + 13, " \t");
            ctype[strcspn(ctype, "\r")] = 0;
            break;
        }
    }
    if (ctype && typeCap > 0) {
        n = (int)strlen(ctype);
        if (n > typeCap - 1) n = typeCap - 1;
        memcpy(respType, ctype, (size_t)n);
        respType[n] = 0;
        *respTypeLen = n;
    }
    len -= (size_t)(body - buf);
    if (len > (size_t)bodyCap) { len = (size_t)bodyCap; rc = INTERNAL_ERROR; }
    memcpy(resp, body, len);
    *respLen = (int)len;
    if (rc == SUCCESS && !(status / 100 == 2 || status == 500)) rc = FAILED_TO_POST_SOAP_MESSAGE;
    free(buf);
    return rc;
}
