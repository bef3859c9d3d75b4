/* Stands in for the card device's native library (SPSecureAPI.dll) on machines without the
   device: only the three functions MD5Util calls, keeping whether the environment is open. */
#include <string.h>

static int bEnvOpen = 0;

/* Opens the environment; 0 on success. */
unsigned int SpcInitEnvEx(void)
{
    bEnvOpen = 1;
    return 0;
}

/* Closes the environment; 0 on success, an error code when it is not open. */
unsigned int SpcClearEnv(void)
{
    if (!bEnvOpen)
        return 1;
    bEnvOpen = 0;
    return 0;
}

/* Writes the module version; MD5Util passes a buffer of 16 characters. */
void SpcGetModuleVer(char *szVer)
{
    strcpy(szVer, "1.0.0");
}
