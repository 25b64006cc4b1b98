/* Stand-in for Windows' wininet.dll, which this machine lacks: IESettings.Refresh calls
   InternetSetOption to make WinINet reload the proxy settings. There is no WinINet here, so it
   only names the option on stderr and reports success. */
#include <stdio.h>

int InternetSetOption(void *hInternet, int dwOption, void *lpBuffer, int dwBufferLength)
{
    fprintf(stderr, "wininet stand-in: InternetSetOption %d\n", dwOption);
    return 1;
}
