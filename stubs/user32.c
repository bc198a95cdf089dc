/*
 * Stand-in for the Windows host's user32.dll (RedrawWindow only), built as libuser32.so so that
 * Mono finds the launcher's DllImport on Linux. Repainting is done by Windows Forms itself here,
 * so the call only reports success.
 */
int RedrawWindow(void *window, void *updateRect, void *updateRegion, unsigned int flags)
{
    return 1;
}
