/*
 * Stand-in for Windows' kernel32.dll, for running GalriVio under Mono.
 * Only AttachConsole, the one function Program.Main calls, is here.
 * On Linux a process already writes to the console that started it,
 * so there is nothing to attach to and the call simply reports success.
 */
int AttachConsole(int dwProcessId)
{
    (void)dwProcessId;
    return 1;
}
