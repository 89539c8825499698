/* Stand-in for the two user32 entry points the window calls to start dragging it
 * (LauncherWindow.OnMouseDown). Mono has no user32; built as libuser32.so beside the exe, where
 * Mono looks first, it lets the click go on without dragging: nothing more. */
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, int w, int l) { return 0; }
