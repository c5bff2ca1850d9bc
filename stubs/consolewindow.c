/* Stand-in for the Windows console-window calls (kernel32 GetConsoleWindow, user32 ShowWindow),
   mapped by <dllmap> in src/App.config: there is no console window to hide here, so both do nothing. */
void *GetConsoleWindow(void) { return 0; }
int ShowWindow(void *hWnd, int nCmdShow) { return 0; }
