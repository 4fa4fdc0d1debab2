/* Stand-in for Windows' SIO_RCVALL raw socket, for running getSession on Linux.
 * Preloaded into Mono with LD_PRELOAD, it turns AllReceiver's socket(AF_INET, SOCK_RAW, 0),
 * bind to a local IPv4 address and ioctl(SIO_RCVALL) into a Linux packet socket bound to
 * that address's interface in promiscuous mode, which hands over each IPv4 packet the
 * interface receives, IP header first. Every other call goes to libc. Needs root.
 * Build: gcc -shared -fPIC -o stubs/rcvall.so stubs/rcvall.c -ldl */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <dlfcn.h>
#include <errno.h>
#include <ifaddrs.h>
#include <linux/if_ether.h>
#include <linux/if_packet.h>
#include <net/if.h>
#include <netinet/in.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>

#define SIO_RCVALL 0x98000001u
#define RCVALL_ON 1

static int is_capture(int fd)
{
    int domain = 0;
    socklen_t len = sizeof domain;
    return getsockopt(fd, SOL_SOCKET, SO_DOMAIN, &domain, &len) == 0 && domain == AF_PACKET;
}

int socket(int domain, int type, int protocol)
{
    static int (*next)(int, int, int);
    if (!next)
        next = (int (*)(int, int, int))dlsym(RTLD_NEXT, "socket");
    /* Protocol 0 receives nothing until bind names the interface and ETH_P_IP. */
    if (domain == AF_INET && (type & ~(SOCK_NONBLOCK | SOCK_CLOEXEC)) == SOCK_RAW && protocol == 0)
        return next(AF_PACKET, SOCK_DGRAM | (type & (SOCK_NONBLOCK | SOCK_CLOEXEC)), 0);
    return next(domain, type, protocol);
}

int bind(int fd, const struct sockaddr *addr, socklen_t addrlen)
{
    static int (*next)(int, const struct sockaddr *, socklen_t);
    struct sockaddr_ll ll = { .sll_family = AF_PACKET, .sll_protocol = htons(ETH_P_IP) };
    struct ifaddrs *all, *ifa;
    if (!next)
        next = (int (*)(int, const struct sockaddr *, socklen_t))dlsym(RTLD_NEXT, "bind");
    if (addr == NULL || addr->sa_family != AF_INET || !is_capture(fd))
        return next(fd, addr, addrlen);
    if (getifaddrs(&all) == -1)
        return -1;
    for (ifa = all; ifa != NULL && ll.sll_ifindex == 0; ifa = ifa->ifa_next)
        if (ifa->ifa_addr != NULL && ifa->ifa_addr->sa_family == AF_INET
            && ((struct sockaddr_in *)ifa->ifa_addr)->sin_addr.s_addr == ((const struct sockaddr_in *)addr)->sin_addr.s_addr)
            ll.sll_ifindex = if_nametoindex(ifa->ifa_name);
    freeifaddrs(all);
    if (ll.sll_ifindex == 0) {
        errno = EADDRNOTAVAIL;
        return -1;
    }
    return next(fd, (struct sockaddr *)&ll, sizeof ll);
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next)(int, unsigned long, ...);
    struct sockaddr_ll ll;
    socklen_t len = sizeof ll;
    struct packet_mreq mr = { .mr_type = PACKET_MR_PROMISC };
    va_list ap;
    void *arg;
    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!next)
        next = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    /* Mono hands over a copy of IOControl's input, and copies it back as the output. */
    if ((unsigned int)request != SIO_RCVALL || arg == NULL || *(int *)arg != RCVALL_ON || !is_capture(fd))
        return next(fd, request, arg);
    if (getsockname(fd, (struct sockaddr *)&ll, &len) == -1)
        return -1;
    mr.mr_ifindex = ll.sll_ifindex;
    if (setsockopt(fd, SOL_PACKET, PACKET_ADD_MEMBERSHIP, &mr, sizeof mr) == -1)
        return -1;
    memset(arg, 0, 4);
    return 0;
}
