using System.Runtime.InteropServices;

namespace ParcheadorDRV3;

// ════════════════════════════════════════════════════════════════════════
// Llamadas a Windows para el aspecto de la ventana. Fuera de Windows (o en
// versiones sin esas funciones) no hacen nada y nunca fallan.
// ════════════════════════════════════════════════════════════════════════
internal static class Nativo {
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int atributo, ref int valor, int tam);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hwnd, string app, string lista);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);

    private static bool EnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    private static void Intentar(Action llamada) {
        if (!EnWindows) return;
        try { llamada(); } catch { /* Windows antiguo: se queda el aspecto clásico */ }
    }

    // Barra oscura, esquinas redondeadas (Windows 11) y borde del color dado.
    public static void VentanaModerna(Form f, Color borde) => Intentar(() => {
        int oscuro = 1, redondo = 2, color = ColorTranslator.ToWin32(borde);
        DwmSetWindowAttribute(f.Handle, 20, ref oscuro, 4);     // DWMWA_USE_IMMERSIVE_DARK_MODE
        DwmSetWindowAttribute(f.Handle, 33, ref redondo, 4);    // DWMWA_WINDOW_CORNER_PREFERENCE
        DwmSetWindowAttribute(f.Handle, 34, ref color, 4);      // DWMWA_BORDER_COLOR
    });

    public static void BarrasOscuras(Control c) =>
        Intentar(() => SetWindowTheme(c.Handle, "DarkMode_Explorer", null));

    // Mueve la ventana sin borde mientras se mantiene el botón izquierdo.
    public static void Arrastrar(Form f) => Intentar(() => {
        ReleaseCapture();
        SendMessage(f.Handle, 0xA1, (IntPtr)2, IntPtr.Zero);    // WM_NCLBUTTONDOWN, HTCAPTION
    });
}
