/* Stand-in for Windows' user32.dll, which Mono does not have. Built as libuser32.so, beside the
   program or on LD_LIBRARY_PATH, where Mono looks for DllImport("user32.dll"). It holds only the
   functions that the starter's jobs reach through Native, with plain answers: there are no
   Windows windows here, so a window is never minimised and every request is done. */

int AllowSetForegroundWindow(int processId) { (void)processId; return 1; }

int IsIconic(void *hWnd) { (void)hWnd; return 0; }

int ShowWindow(void *hWnd, int cmd) { (void)hWnd; (void)cmd; return 1; }

int SetForegroundWindow(void *hWnd) { (void)hWnd; return 1; }
