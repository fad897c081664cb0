/*
 * Stand-in for the Windows WININET library on this machine: libWININET.so, found by Mono for
 * DllImport("WININET"). Only InternetGetConnectedState is exported. It really looks at the
 * network interfaces: a non-loopback interface that is up and running counts as a LAN
 * connection (flag INTERNET_CONNECTION_LAN 0x2, return 1); otherwise it returns 0.
 */
#include <ifaddrs.h>
#include <net/if.h>
#include <stddef.h>

#define INTERNET_CONNECTION_LAN 0x2

int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list, *ifa;
    int connected = 0;
    (void)reserved;
    if (flags)
        *flags = 0;
    if (getifaddrs(&list) != 0)
        return 0;
    for (ifa = list; ifa != NULL; ifa = ifa->ifa_next)
    {
        if ((ifa->ifa_flags & IFF_UP) && (ifa->ifa_flags & IFF_RUNNING) && !(ifa->ifa_flags & IFF_LOOPBACK))
            connected = 1;
    }
    freeifaddrs(list);
    if (connected && flags)
        *flags = INTERNET_CONNECTION_LAN;
    return connected;
}
