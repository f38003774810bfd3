/*
 * Stand-in for the one kernel32.dll function that NativeConsole calls (Windows only). Under Mono
 * the process already writes to the terminal that started it, so "attaching" succeeds whenever
 * standard output is a terminal. Mono's own config maps kernel32.dll to the runtime itself, so the
 * library is built as libkernel32.so and preloaded into mono with LD_PRELOAD (see README).
 */
#include <unistd.h>

int AttachConsole(int processId)
{
    (void)processId;
    return isatty(STDOUT_FILENO);
}
