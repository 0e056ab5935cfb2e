using System;
using System.Windows.Forms;

namespace ParcheadorDRV3;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // This must run before the first form is created.
        ApplicationConfiguration.Initialize();
        var app = new Ventana();
        // Modo silencioso: --instalar/--desinstalar seguido de dos argumentos.
        if (args.Length == 3 && args[0] is "--instalar" or "--desinstalar")
        {
            // The or-pattern applies only to args[0], so both flags require exactly three
            // arguments.
            app.SinVentana(args[0] == "--instalar", args[1], args[2]);
            return;
        }
        // Si el primer argumento es un juego reconocido, queda elegido en la ventana.
        if (args.Length >= 1 && Motor.NormalizarJuego(args[0]) is { } juego)
            app.Elegir(juego);
        Application.Run(app);
    }
}
