/*
 * Stand-in for the installers in the scan and fax packages (IXVEVO-DQEX5.exe,
 * IXVEVO-UFDInstall.exe) and for the scan software's DeviceSetup.exe, which can't be had here.
 * The build makes all three from this file. Started directly, it is the very process that the
 * installs wait for by name: it works for about 2 s, then exits 0, or 87 (Windows'
 * ERROR_INVALID_PARAMETER) when the device address it is given (-DevIpAddress=VALUE or
 * /DevIpAddress VALUE) is not an IPv4 address.
 */
#include <arpa/inet.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    const char *address = NULL;
    struct in_addr parsed;

    for (int i = 1; i < argc; i++)
    {
        if (strncmp(argv[i], "-DevIpAddress=", 14) == 0)
        {
            address = argv[i] + 14;
        }
        else if (strcmp(argv[i], "/DevIpAddress") == 0)
        {
            address = i + 1 < argc ? argv[i + 1] : "";
        }
    }

    sleep(2);
    return address != NULL && inet_pton(AF_INET, address, &parsed) != 1 ? 87 : 0;
}
