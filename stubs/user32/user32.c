/* Stand-in for Windows' user32 under Mono: only LockWindowUpdate, which the main window calls
   around a resize. Built as libuser32.so beside the program; it locks nothing and reports success. */
int LockWindowUpdate(void *pWindowHandle)
{
    (void)pWindowHandle;
    return 1;
}
