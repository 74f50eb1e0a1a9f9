/* Stand-in for the parts of user32.dll and kernel32.dll that HydroClips calls, for Mono on Linux. */
#include <stdint.h>
int SetProcessDPIAware(void) { return 1; }
int SetWindowDisplayAffinity(void *window, unsigned affinity) { return 1; }
int SetForegroundWindow(void *window) { return 1; }
void *GetModuleHandle(const char *name) { return (void *)1; }
