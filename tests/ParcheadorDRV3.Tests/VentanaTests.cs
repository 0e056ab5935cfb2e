/*
 * The tests build a game folder with Escenario, open Ventana while a chosen current directory is
 * in effect, then find controls by walking the control tree and check their text. Clicks are
 * simulated by calling protected Control handlers through reflection. Install and uninstall are
 * awaited by pumping messages until the result panel shows. The close test sets a private flag by
 * reflection and answers the modal question from a timer.
 */
using System.Reflection;
using ParcheadorDRV3;
using static ParcheadorDRV3.Tests.Escenario;

namespace ParcheadorDRV3.Tests;

public class VentanaTests
{
    static readonly (string, byte[])[] Juego = { ("b.dat", Texto("bbbb", 100)) };

    /// <summary>
    /// Depth-first pre-order: each child comes before its own descendants, and the root itself is
    /// left out.
    /// </summary>
    static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(h => Todos(h).Prepend(h));

    /// <summary>
    /// Single throws on zero or several matches, so each lookup also asserts that the control is
    /// unique.
    /// </summary>
    static T Uno<T>(Ventana v) => Todos(v).OfType<T>().Single();

    /// <summary>
    /// Takes the first EtiquetaIcono in tree order as the folder status label, so it depends on the
    /// order in which controls are added.
    /// </summary>
    static string EstadoRuta(Ventana v) => Todos(v).OfType<EtiquetaIcono>().First().Text;

    /// <summary>
    /// OnClick and OnMouseClick are protected, so reflection raises the event without real input; a
    /// wrong method name throws on the null-forgiven lookup.
    /// </summary>
    static void Llamar(Control c, string metodo, EventArgs e) =>
        typeof(Control).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { e });

    // Abre la ventana como Program.Main, con o sin carpeta elegida, desde la carpeta actual dada.
    static Ventana Abrir(string actual, string elegida = null)
    {
        // The old directory is restored in finally, so a failing constructor cannot leave later
        // tests in the wrong folder.
        var antes = Environment.CurrentDirectory;
        Environment.CurrentDirectory = actual;
        try
        {
            var v = new Ventana();
            // Elegir runs only when NormalizarJuego returns a folder; the caller may pass the path
            // of the executable.
            if (elegida is not null && Motor.NormalizarJuego(elegida) is { } juego) v.Elegir(juego);
            v.Show();
            return v;
        }
        finally { Environment.CurrentDirectory = antes; }
    }

    [Fact]
    public void SinArgumento_EncuentraElJuegoDesdeSuCarpeta()
    {
        using var e = new Escenario(Juego);
        using var v = Abrir(e.Juego);
        Assert.Equal(e.Juego, Uno<EtiquetaRuta>(v).Text);
        Assert.Equal("Juego detectado automáticamente", EstadoRuta(v));
        Assert.Equal("Todo preparado", Uno<PanelResultado>(v).Titulo);
    }

    [Fact]
    public void ConArgumento_EsaCarpetaGanaALaDeteccion()
    {
        using var detectado = new Escenario(Juego);
        using var e = new Escenario(Juego);
        // The current directory holds a different valid game, so seeing e.Juego proves the chosen
        // folder wins over detection.
        using var v = Abrir(detectado.Juego, Path.Combine(e.Juego, "Dangan3Win.exe"));
        Assert.Equal(e.Juego, Uno<EtiquetaRuta>(v).Text);
        Assert.Equal("Todo preparado", Uno<PanelResultado>(v).Titulo);
    }

    [Fact]
    public void CarpetaElegida_DiceSiEsLaDelJuego()
    {
        using var e = new Escenario(Juego);
        using var v = Abrir(e.BaseDir);
        var ruta = Uno<EtiquetaRuta>(v);
        // The status is read right after Text is set, so the label must update synchronously.
        ruta.Text = e.BaseDir;
        Assert.Equal("Esta carpeta no parece la del juego (falta Dangan3Win.exe).", EstadoRuta(v));
        ruta.Text = e.Juego;
        Assert.Equal("Carpeta del juego correcta", EstadoRuta(v));
    }

    [Fact]
    public void InstalarYDesinstalar_DesdeLaVentana_MuestranElResultado()
    {
        // Async continuations from the buttons then run on this thread whenever
        // Application.DoEvents pumps.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Its base is the test binary folder, which is why the finally deletes datos and
        // huellas.txt there.
        using var e = new Escenario(AppContext.BaseDirectory, Juego);
        try
        {
            e.Datos(("b.dat", Texto("B", 10)));
            using var v = Abrir(e.Juego);
            var resultado = Uno<PanelResultado>(v);
            var botones = Todos(v).OfType<BotonPlano>().ToArray();
            string Pulsar(string texto)
            {
                Llamar(botones.Single(b => b.Text == texto), "OnClick", EventArgs.Empty);
                // Polls for up to 60 seconds; on timeout the current title is returned and the
                // assert fails.
                var fin = DateTime.Now.AddSeconds(60);
                while (!resultado.Visible && DateTime.Now < fin) Application.DoEvents();
                return resultado.Titulo;
            }

            Assert.Equal("¡Listo! Ya puedes jugar en español", Pulsar("INSTALAR TRADUCCIÓN"));
            Assert.Equal(1f, Uno<BarraProgreso>(v).Valor);
            Assert.Equal(Texto("B", 10), Leer(e.Cpk, "b.dat").Take(10));
            Assert.Equal("Traducción desinstalada", Pulsar("Desinstalar"));
            Assert.Equal(e.Original, File.ReadAllBytes(e.Cpk));
        }
        finally
        {
            Directory.Delete(Path.Combine(e.BaseDir, "datos"), true);
            File.Delete(Path.Combine(e.BaseDir, "huellas.txt"));
        }
    }

    [Fact]
    public void BarraTitulo_CierraLaVentana_PreguntandoSiSeEstanCopiandoArchivos()
    {
        using var e = new Escenario(Juego);
        var v = Abrir(e.Juego);
        var barra = Uno<BarraTitulo>(v);
        // The click lands 10 px from the right edge and 10 px down, on the close area of the title
        // bar.
        var cerrar = new MouseEventArgs(MouseButtons.Left, 1, barra.Width - 10, 10, 0);
        var ejecutando = typeof(Ventana).GetField("ejecutando", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Simulates a copy in progress, so closing must ask first.
        ejecutando.SetValue(v, true);
        string pregunta = null;
        // La pregunta es modal: el reloj la contesta «No» desde dentro de su bucle.
        using var reloj = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
        reloj.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != v).ToArray())
            {
                // Records the dialog caption plus the text of every control; the expected answer
                // buttons are Yes and No.
                pregunta = f.Text + ": " + string.Join(" ", Todos(f).Select(c => c.Text));
                f.DialogResult = DialogResult.No;
            }
        };

        Llamar(barra, "OnMouseClick", cerrar);

        Assert.Equal(v.Text + ": Yes No", pregunta);
        Assert.False(v.IsDisposed);
        // With the flag cleared, the same click closes and disposes the window without asking.
        ejecutando.SetValue(v, false);
        Llamar(barra, "OnMouseClick", cerrar);
        Assert.True(v.IsDisposed);
    }
}
