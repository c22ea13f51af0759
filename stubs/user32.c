/* Stand-in for Windows' user32.dll: SetForegroundWindow, the one function RNFILauncher calls. No window manager here. */
int SetForegroundWindow(void *hWnd)
{
    return hWnd != 0;
}
