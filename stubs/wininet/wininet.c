/*
 * Stand-in for wininet.dll on Linux and other non-Windows hosts: the one call the program makes,
 * InternetGetConnectedState. It answers connected while a network interface other than loopback
 * is up, and reports that connection as a LAN one. The build compiles it to libwininet.so beside
 * the TalleRix assembly, where Mono finds it for [DllImport("wininet.dll")].
 */
#include <ifaddrs.h>
#include <net/if.h>
#include <stddef.h>
#include <stdint.h>

#define INTERNET_CONNECTION_LAN 0x02

int32_t InternetGetConnectedState(uint32_t *flags, uint32_t reserved)
{
    struct ifaddrs *list, *ifa;
    int32_t connected = 0;

    (void)reserved;
    if (getifaddrs(&list) == 0) {
        for (ifa = list; ifa != NULL; ifa = ifa->ifa_next) {
            if ((ifa->ifa_flags & IFF_UP) && !(ifa->ifa_flags & IFF_LOOPBACK)) {
                connected = 1;
                break;
            }
        }
        freeifaddrs(list);
    }
    if (flags != NULL)
        *flags = connected ? INTERNET_CONNECTION_LAN : 0;
    return connected;
}
