/*
 * Stand-in for the two Windows calls that Program.Main makes before it opens the window:
 * GetConsoleWindow (kernel32.dll) and ShowWindow (user32.dll). Windows is the host that this
 * machine lacks; here there is no console window to hide, so both do nothing and return 0.
 * Built with `cc -shared -fPIC -Wl,-soname,libuser32.so` and handed to mono with LD_PRELOAD.
 */
void *GetConsoleWindow(void)
{
    return 0;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
    return 0;
}
