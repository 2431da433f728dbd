/*
 * Stand-in for Windows' wininet.dll, off Windows: only InternetGetConnectedState, which
 * HWNetUtil and InstallProcess import. Mono loads it as libwininet.so beside the assemblies.
 * TRUE when a network interface other than loopback is up, FALSE otherwise.
 */
#include <ifaddrs.h>
#include <net/if.h>

#define INTERNET_CONNECTION_LAN 0x02

int InternetGetConnectedState(int *connectionDescription, int reserved)
{
    struct ifaddrs *all, *item;
    int up = 0;
    if (getifaddrs(&all) != 0)
        return 0;
    for (item = all; item != 0; item = item->ifa_next)
        if ((item->ifa_flags & IFF_UP) && !(item->ifa_flags & IFF_LOOPBACK))
            up = 1;
    freeifaddrs(all);
    if (connectionDescription != 0)
        *connectionDescription = up ? INTERNET_CONNECTION_LAN : 0;
    return up;
}
