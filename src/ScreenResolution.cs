/*
 * Returns the primary display's width and height in pixels by calling the Win32 GetSystemMetrics
 * function with indices 0 and 1.
 */
using System.Runtime.InteropServices;

public static class ScreenResolution
{
    const int SM_CXSCREEN = 0;
    const int SM_CYSCREEN = 1;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    public static (int Width, int Height) GetPrimaryScreenPixelSize()
    {
        int width = GetSystemMetrics(SM_CXSCREEN);
        int height = GetSystemMetrics(SM_CYSCREEN);
        return (width, height);
    }
}
