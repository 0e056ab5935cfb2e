/*
 * Provides a borderless WinForms window that installs or removes the translation in a chosen game
 * folder and shows progress and a final verdict. At Load, the folder comes from Elegir or from
 * DetectarJuego. Ejecutar checks the folder and the game process, calls Empezar, runs the Motor
 * action on a worker thread, then queues Terminar on the UI thread. Motor reports through Log,
 * which fills the visible list and, during a run, collects messages that move the progress bar and
 * that Terminar searches by text to choose the result. SinVentana skips the UI entirely and writes
 * every Log line to a file.
 */
using Microsoft.Win32;
using System.Diagnostics;

namespace ParcheadorDRV3;

/// <summary>Interfaz moderna del instalador: cabecera con cuadros, estado visual del proceso y resultado destacado.</summary>
internal sealed class Ventana : Form
{
    const string AppIdSteam = "567640";

    readonly EtiquetaRuta ruta = new() { ForeColor = Tema.Texto, Font = Tema.Fuente("Segoe UI", 10.5f), Vacio = "Carpeta sin elegir" };
    readonly ToolTip ayuda = new();
    readonly BotonPlano instalar = new() { Text = "INSTALAR TRADUCCIÓN", Glifo = "\uE896",
        Font = Tema.Fuente("Bahnschrift SemiBold", 13f), Radio = 9f };
    readonly BotonPlano desinstalar = new() { Text = "Desinstalar", Glifo = "\uE7A7",
        Estilo = BotonPlano.Estilos.Contorno, Font = Tema.Fuente("Segoe UI Semibold", 10f), Radio = 9f };
    readonly BotonPlano buscar = new() { Text = "Buscar...", Glifo = "\uE721",
        Estilo = BotonPlano.Estilos.Contorno, Font = Tema.Fuente("Segoe UI Semibold", 9.5f) };
    readonly EtiquetaIcono estadoRuta = new() { Font = Tema.Fuente("Segoe UI", 8.75f) };
    readonly EtiquetaIcono paso = new() { Font = Tema.Fuente("Segoe UI", 8.75f), ForeColor = Tema.TextoSuave };
    readonly BarraProgreso barra = new();
    readonly ListaEstado registro = new();
    readonly PanelResultado resultado = new() { Visible = false };

    /// <summary>
    /// Folder holding the translation data; Motor.HayDatos, Motor.NumeroCpk and Motor.Instalar all
    /// read from it.
    /// </summary>
    readonly string baseDir = AppContext.BaseDirectory;
    /// <summary>
    /// Only the messages of the current run: Empezar clears it, Log fills it while ejecutando is
    /// true, and Terminar inspects it.
    /// </summary>
    readonly List<Mensaje> mensajesTarea = new();
    /// <summary>
    /// detectada is what Load found, so ActualizarRuta says "detected automatically" only while the
    /// path still matches it case-insensitively; elegidaFuera must be set through Elegir before
    /// Load.
    /// </summary>
    string? detectada, elegidaFuera;
    /// <summary>
    /// ejecutando is true from Empezar until Terminar; instalando selects install-specific progress
    /// and verdicts.
    /// </summary>
    bool ejecutando, instalando;
    int pasoActual, pasosTotales;            // CPK a traducir en la instalación en curso, para la barra
    string? archivoLog;                      // modo sin ventana: el proceso se escribe en este archivo

    public Ventana()
    {
        Text = "Danganronpa V3: Killing Harmony - Traducción al español";
        SuspendLayout();
        // The bounds below are in 96-DPI units and are scaled by the Dpi mode; bounds changed
        // later at runtime go through Escalar.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Tema.Fondo;
        ForeColor = Tema.Texto;
        Font = Tema.Fuente("Segoe UI", 9f);
        ClientSize = new Size(760, 700);
        // The icon is skipped when the resource is not found.
        using (var icono = Tema.Recurso("icono.ico")) if (icono is not null) Icon = new Icon(icono);

        var barraTitulo = new BarraTitulo { Bounds = new Rectangle(0, 0, 760, 34), Icono = Tema.Imagen("icono64.png") };
        var cabecera = new Imagen { Bounds = new Rectangle(0, 34, 760, 210), Foto = Tema.Imagen("cabecera.png") };
        // With no native title bar, left-dragging the header image moves the window.
        cabecera.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) Nativo.Arrastrar(this); };

        var tituloCarpeta = Seccion("CARPETA DEL JUEGO", y: 262);
        var carpeta = new Tarjeta { Bounds = new Rectangle(28, 284, 704, 64) };
        carpeta.Controls.Add(new Insignia { Glifo = "\uED25", Bounds = new Rectangle(14, 14, 36, 36) });
        ruta.Bounds = new Rectangle(64, 11, 486, 24);
        estadoRuta.Bounds = new Rectangle(64, 36, 490, 18);
        buscar.Bounds = new Rectangle(566, 14, 124, 36);
        carpeta.Controls.AddRange([ruta, estadoRuta, buscar]);

        instalar.Bounds = new Rectangle(28, 366, 518, 56);
        desinstalar.Bounds = new Rectangle(558, 366, 174, 56);

        var tituloEstado = Seccion("ESTADO", y: 440);
        paso.Bounds = new Rectangle(380, 440, 352, 16);
        barra.Bounds = new Rectangle(28, 462, 704, 7);
        var panelEstado = new Tarjeta { Bounds = new Rectangle(28, 480, 704, 168) };
        resultado.Bounds = new Rectangle(10, 10, 684, 60);
        // resultado and registro share the panel; these bounds let registro fill it when resultado
        // is hidden.
        registro.Bounds = new Rectangle(14, 12, 676, 146);
        panelEstado.Controls.AddRange([resultado, registro]);

        var creditos = new Creditos { Bounds = new Rectangle(0, 660, 760, 40), Avatar = Tema.Imagen("avatar.png") };

        Controls.AddRange([barraTitulo, cabecera, tituloCarpeta, carpeta, instalar, desinstalar,
                           tituloEstado, paso, barra, panelEstado, creditos]);
        ResumeLayout(false);

        buscar.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = "Carpeta del juego (la que contiene Dangan3Win.exe)",
                UseDescriptionForTitle = true
            };
            if (Directory.Exists(ruta.Text)) dlg.InitialDirectory = ruta.Text;
            // NormalizarJuego may turn the chosen path into the game folder; when it returns null
            // the raw choice is kept, and TextChanged has ActualizarRuta judge it.
            if (dlg.ShowDialog(this) == DialogResult.OK) ruta.Text = Motor.NormalizarJuego(dlg.SelectedPath) ?? dlg.SelectedPath;
        };
        // Ejecutar disables both buttons while it runs, so the Enabled checks stop a second run
        // from starting during one.
        instalar.Click += async (_, _) => { if (instalar.Enabled) await Ejecutar(Instalar, esInstalar: true); };
        desinstalar.Click += async (_, _) => { if (desinstalar.Enabled) await Ejecutar(Desinstalar, esInstalar: false); };
        ruta.TextChanged += (_, _) => { ActualizarRuta(); ayuda.SetToolTip(ruta, ruta.Text); };

        registro.Bounds = new Rectangle(14, 80, 676, 78);      // deja sitio al panel de resultado
        // Al cargar, y no aquí, para que la carpeta de Elegir ya esté puesta.
        Load += (_, _) =>
        {
            // An externally chosen folder skips detection; if neither gives a path, the field
            // stays empty and the warning result is shown.
            detectada = elegidaFuera ?? DetectarJuego();
            ruta.Text = detectada ?? "";
            ActualizarRuta();
            if (ruta.Text.Length > 0)
            {
                resultado.Mostrar(TipoMensaje.Info, "Todo preparado", "Pulsa «Instalar traducción». Tarda unos minutos; no hace falta hacer nada más.");
            }
            else
            {
                resultado.Mostrar(TipoMensaje.Aviso, "Elige la carpeta del juego",
                    "No lo he encontrado en Steam. Pulsa «Buscar...» y elige la carpeta que contiene Dangan3Win.exe.");
            }
            // These texts are worded so Clasificar colours them ("Juego encontrado" as Ok, "No
            // encontré" as Error, "Cierra el juego" as Aviso); with ejecutando false they stay out
            // of mensajesTarea.
            Log(ruta.Text.Length > 0 ? "Juego encontrado automáticamente." : "No encontré el juego: pulsa \"Buscar...\".");
            Log("Cierra el juego antes de instalar o desinstalar.");
        };
    }

    static Label Seccion(string texto, int y) => new()
    {
        Text = texto, AutoSize = true, Font = Tema.Fuente("Bahnschrift SemiBold", 9f),
        Location = new Point(27, y), ForeColor = Tema.TextoSuave, BackColor = Tema.Fondo
    };

    protected override CreateParams CreateParams
    {
        get
        {
            var p = base.CreateParams;
            p.ClassStyle |= 0x20000;          // sombra de la ventana
            p.Style |= 0xA0000;               // menú de sistema y minimizar desde la barra de tareas
            return p;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Nativo.VentanaModerna(this, Tema.Borde);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ActiveControl = null;   // el rótulo de la carpeta no se auto-selecciona al abrir
        PonerPaso(null, "Listo para instalar");
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Tema.Borde);
        e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close during a run asks for confirmation, with No as the default; any answer
        // other than Yes cancels the close.
        if (ejecutando && e.CloseReason == CloseReason.UserClosing &&
            MessageBox.Show(this,
                "Todavía se están copiando archivos. Si cierras ahora, el juego puede quedar a medias.\n\n¿Cerrar de todos modos?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            e.Cancel = true;
        base.OnFormClosing(e);
    }

    /// <summary>Indicador de bajo el campo de ruta: ¿esa carpeta vale o no? Con marca, aspa o aviso.</summary>
    void ActualizarRuta()
    {
        // Sets glyph, icon colour and text together; the text colour is Tema.Mezcla of the icon
        // colour with white at 0.30.
        void Estado(string glifo, Color color, string texto)
        {
            estadoRuta.Glifo = glifo;
            estadoRuta.ColorIcono = color;
            estadoRuta.ForeColor = Tema.Mezcla(color, Color.White, 0.30f);
            estadoRuta.Text = texto;
            estadoRuta.Invalidate();
        }
        // Trimmed, so a path of only spaces is treated as empty.
        string r = ruta.Text.Trim();
        if (r.Length == 0) Estado("\uE7BA", Tema.Ambar, "No se ha encontrado el juego. Pulsa «Buscar...» y elige su carpeta.");
        else if (Motor.EsJuego(r)) Estado("\uE73E", Tema.Verde, detectada?.Equals(r, StringComparison.OrdinalIgnoreCase) == true ? "Juego detectado automáticamente" : "Carpeta del juego correcta");
        else Estado("\uE711", Tema.Rojo, "Esta carpeta no parece la del juego (falta Dangan3Win.exe).");
    }

    /// <summary>Pónelo a la derecha de las etiquetas superiores y la barra queda cerrada por ambos lados.</summary>
    void PonerPaso(string? glifo, string texto)
    {
        paso.Glifo = glifo;
        paso.Text = texto;
        float k = Tema.Escala(this);
        // Width is the measured text plus 4 units, or 26 to leave room for a glyph, scaled by k;
        // e.g. 100 px of text with a glyph at k=1.25 gives 100+32=132.
        int ancho = TextRenderer.MeasureText(texto, paso.Font).Width + (int)((glifo is null ? 4 : 26) * k);
        paso.Width = ancho;
        // Right-aligning to the bar keeps the label ending flush with it whatever the text length.
        paso.Left = barra.Right - ancho;
        paso.Invalidate();
    }

    /// <summary>Carpeta elegida desde fuera: ese juego gana a la detección automática.</summary>
    public void Elegir(string carpeta) => elegidaFuera = carpeta;

    /// <summary>Sin ventana, escribiendo el proceso en un archivo y sin esperar a nadie.</summary>
    public void SinVentana(bool instalar, string juego, string log)
    {
        archivoLog = log;
        // Truncates any earlier log. From here on, Log appends and returns before touching a
        // control, so no window state changes.
        File.WriteAllText(log, "");
        try { if (instalar) Instalar(juego); else Desinstalar(juego); }
        catch (Exception ex) { Log("ERROR: " + ex); }
    }

    void Log(string texto)
    {
        if (archivoLog is not null) { File.AppendAllText(archivoLog, texto + Environment.NewLine); return; }

        // Motor calls Log from the worker thread started in Ejecutar; BeginInvoke re-enters on the
        // UI thread in posting order.
        if (InvokeRequired) { BeginInvoke(() => Log(texto)); return; }

        var m = new Mensaje(Clasificar(texto), texto.Trim());
        registro.Agregar(m);
        // Messages logged outside a run, such as those at start-up, stay out of
        // mensajesTarea, so Terminar judges only the current run.
        if (!ejecutando) return;
        mensajesTarea.Add(m);

        // Progress is counted only when installing with a known CPK total; otherwise the bar stays
        // indeterminate.
        if (instalando && pasosTotales > 0)
        {
            if (texto.StartsWith("Parcheando "))
            {
                pasoActual++;
                // A "Parcheando " line marks the start of a file and the closing line marks its
                // end; with 4 files, the second start gives 0.25 and "Parcheando 2 de 4...", and
                // its end gives 0.5.
                barra.Valor = (pasoActual - 1f) / pasosTotales;
                // Math.Min keeps the label from passing the total if more lines arrive than CPKs
                // were counted.
                PonerPaso(null, $"Parcheando {Math.Min(pasoActual, pasosTotales)} de {pasosTotales}...");
            }
            else if (texto.EndsWith("archivos traducidos."))
                barra.Valor = (float)pasoActual / pasosTotales;
        }
    }

    /// <summary>
    /// Checks run in order: two leading spaces always mean Detalle, then Error, Aviso and Ok
    /// prefixes, so "Restaurado lo posible" is an Aviso before the broader "Restaurado" Ok rule can
    /// match.
    /// </summary>
    static TipoMensaje Clasificar(string t) =>
        t.StartsWith("  ") ? TipoMensaje.Detalle :
        t.StartsWith("ERROR") || t.StartsWith("Falló") || t.StartsWith("Falta") ||
        t.StartsWith("No existe") || t.StartsWith("No encontré") || t.Contains("no es la versión original") ? TipoMensaje.Error :
        t.Contains("Verificar integridad") || t.StartsWith("Cierra el juego") || t.StartsWith("Si Steam") ||
        t.StartsWith("Textos y vídeos devueltos") || t.StartsWith("Restaurado lo posible") ? TipoMensaje.Aviso :
        t.Contains("instalada") || t.StartsWith("Restaurado") || t.StartsWith("Juego devuelto") || t.StartsWith("Juego encontrado") ? TipoMensaje.Ok :
        TipoMensaje.Info;

    void Aviso(string texto)
    {
        // Goes straight to the list, not through Log, so it never enters mensajesTarea; it is used
        // only before a run starts.
        registro.Agregar(new Mensaje(TipoMensaje.Error, texto));
        MessageBox.Show(this, texto, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    async Task Ejecutar(Action<string> accion, bool esInstalar)
    {
        string juego = ruta.Text.Trim();
        // Both checks run on the UI thread before any state changes, so a rejected attempt leaves
        // the bar and result as they were.
        if (!Motor.EsJuego(juego)) { Aviso("Esa carpeta no parece la del juego (falta Dangan3Win.exe o data\\win)."); return; }
        if (Process.GetProcessesByName("Dangan3Win").Length > 0) { Aviso("El juego está abierto. Ciérralo y vuelve a intentarlo."); return; }

        Empezar(esInstalar);
        instalar.Enabled = desinstalar.Enabled = false;
        // After the await, the catch runs on the UI thread with ejecutando still true, so the
        // "ERROR" line is recorded and classified as Error for Terminar.
        try { await Task.Run(() => accion(juego)); }
        catch (Exception ex) { Log("ERROR: " + ex.Message); }
        finally { instalar.Enabled = desinstalar.Enabled = true; BeginInvoke(Terminar); }
    }

    /// <summary>Estado inicial de la barra y el registro antes de lanzar el trabajo.</summary>
    void Empezar(bool esInstalar)
    {
        ejecutando = true;
        instalando = esInstalar;
        mensajesTarea.Clear();
        pasoActual = 0;
        // Zero when uninstalling or when no data is found; zero turns off step counting in Log.
        pasosTotales = esInstalar && Motor.HayDatos(baseDir) ? Motor.NumeroCpk(baseDir) : 0;
        buscar.Enabled = false;
        resultado.Visible = false;
        // The raw 96-DPI rectangle must be scaled, because the form has already been scaled at
        // runtime.
        registro.Bounds = Escalar(new Rectangle(14, 12, 676, 146));    // vuelve a ocupar todo el panel
        registro.Items.Clear();
        registro.Agregar(new Mensaje(TipoMensaje.Info,
            esInstalar ? "Instalando la traducción. No cierres esta ventana." : "Quitando la traducción..."));
        barra.Relleno = Tema.Rosa;
        barra.Valor = 0;
        barra.Indeterminada = pasosTotales == 0;       // también al desinstalar, hasta saber cuántos hay
        barra.Activa = true;
        PonerPaso(null, esInstalar ? "Preparando..." : "Restaurando archivos...");
    }

    void Terminar()
    {
        ejecutando = false;
        buscar.Enabled = true;
        barra.Activa = false;

        var fallo = mensajesTarea.FirstOrDefault(m => m.Tipo == TipoMensaje.Error);
        bool Hay(string t) => mensajesTarea.Any(m => m.Texto.Contains(t));
        // Priority: an install containing "Traducción instalada" counts as success even if error
        // lines exist; otherwise the first error wins; then the uninstall outcomes are checked in
        // order; anything else falls back to a neutral "Proceso terminado".
        var (tipo, titulo, cuerpo) = instalando && Hay("Traducción instalada")
                ? (TipoMensaje.Ok, "¡Listo! Ya puedes jugar en español",
                   "Abre Danganronpa V3 desde Steam. Si Steam actualiza el juego, vuelve a instalar la traducción.")
              : fallo is not null
                ? (TipoMensaje.Error, instalando ? "No se ha podido instalar la traducción" : "No se ha podido desinstalar", fallo.Texto)
              : !instalando && Hay("versión original")
                ? (TipoMensaje.Ok, "Traducción desinstalada", "El juego vuelve a estar en inglés, como recién instalado.")
              : !instalando && Hay("Textos y vídeos devueltos")
                ? (TipoMensaje.Aviso, "Desinstalada: falta un último paso",
                   "En Steam usa «Verificar integridad de los archivos» para recuperar las imágenes originales.")
              : !instalando && Hay("No había nada")
                ? (TipoMensaje.Info, "No había nada que desinstalar", "La traducción no estaba instalada en esta carpeta.")
              : (TipoMensaje.Info, "Proceso terminado", "Revisa los mensajes de abajo.");

        barra.Indeterminada = false;
        barra.Relleno = tipo switch { TipoMensaje.Ok => Tema.Verde, TipoMensaje.Error => Tema.Rojo, TipoMensaje.Aviso => Tema.Ambar, _ => Tema.Rosa };
        // On error the bar keeps the progress it reached, with at least 0.04 so a coloured sliver
        // stays visible; any other outcome fills it.
        barra.Valor = tipo == TipoMensaje.Error ? Math.Max(barra.Valor, 0.04f) : 1;
        PonerPaso(tipo == TipoMensaje.Error ? "\uE711" : "\uE73E", tipo == TipoMensaje.Error ? "Interrumpido" : "Completado");
        paso.ColorIcono = barra.Relleno;
        resultado.Mostrar(tipo, titulo, cuerpo);
        registro.Bounds = Escalar(new Rectangle(14, 80, 676, 78));     // deja sitio al panel de resultado
        // Scrolls so the last message is visible in the reduced list.
        registro.TopIndex = Math.Max(0, registro.Items.Count - 1);
    }

    Rectangle Escalar(Rectangle r)
    {
        float k = Tema.Escala(this);
        // Each coordinate is multiplied and truncated; at k=1.5, (14,80,676,78) becomes
        // (21,120,1014,117).
        return new Rectangle((int)(r.X * k), (int)(r.Y * k), (int)(r.Width * k), (int)(r.Height * k));
    }

    /// <summary>
    /// Log is passed as Motor's reporting callback, so Motor's lines drive both the list and the
    /// progress bar.
    /// </summary>
    void Instalar(string juego) => Motor.Instalar(juego, baseDir, Log);

    void Desinstalar(string juego) => Motor.Desinstalar(juego, Log);

    static string? DetectarJuego()
    {
        // The executable's folder and the working directory are tried first, so a copy run from
        // inside the game folder finds it at once.
        foreach (var aquí in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
            if (Motor.NormalizarJuego(aquí) is { } encontrada) return encontrada;

        var raices = new List<string>();
        // Steam's install path comes from the current user's registry key; its libraryfolders.vdf
        // lists any extra library folders.
        if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is string steam && !string.IsNullOrEmpty(steam))
        {
            raices.Add(steam);
            string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
                foreach (var linea in File.ReadAllLines(vdf))   // líneas "path" de cada biblioteca
                {
                    var t = linea.Trim();
                    // A line such as "path" "D:\\Games" splits on quotes so that index 3 is
                    // D:\\Games; replacing doubled backslashes gives D:\Games.
                    if (t.StartsWith("\"path\"")) raices.Add(t.Split('"')[3].Replace("\\\\", "\\"));
                }
        }
        // Common folder names on every ready drive are added as fallbacks after the Steam roots.
        foreach (var disco in DriveInfo.GetDrives().Where(d => d.IsReady))
            foreach (var carpeta in new[] { "SteamLibrary", "Steam", @"Program Files (x86)\Steam", @"Program Files\Steam", "Games" })
                raices.Add(Path.Combine(disco.RootDirectory.FullName, carpeta));

        // Duplicates are removed case-insensitively; each root is tried as a Steam library and as
        // a direct parent, and the first folder that EsJuego accepts wins.
        foreach (var raiz in raices.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string c1 = Path.Combine(raiz, "steamapps", "common", Motor.CarpetaJuego), c2 = Path.Combine(raiz, Motor.CarpetaJuego);
            if (Motor.EsJuego(c1)) return c1;
            if (Motor.EsJuego(c2)) return c2;
        }
        return null;
    }
}

/// <summary>
/// Clasificar chooses among these from a message's text; Detalle marks indented lines.
/// </summary>
enum TipoMensaje { Info, Ok, Aviso, Error, Detalle }
