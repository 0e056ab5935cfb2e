using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ParcheadorDRV3;

// ════════════════════════════════════════════════════════════════════════
// Mensaje: una línea de lo que la ventana va contando.
// ════════════════════════════════════════════════════════════════════════
internal sealed record Mensaje(TipoMensaje Tipo, string Texto) {
    /// <summary>
    /// The ListBox shows and reports each item through ToString.
    /// </summary>
    public override string ToString() => Texto;

    // Icono y color que pinta cada mensaje según qué está pasando.
    public static (string Icono, Color Color) Estilo(TipoMensaje t) => t switch {
        TipoMensaje.Ok      => ("\uE73E", Tema.Verde),
        TipoMensaje.Aviso   => ("\uE7BA", Tema.Ambar),
        TipoMensaje.Error   => ("\uE711", Tema.Rojo),
        TipoMensaje.Detalle => (null,     Tema.TextoTenue),
        _                   => ("\uE915", Tema.Rosa),
    };
}

// ════════════════════════════════════════════════════════════════════════
// Lista de mensajes del instalador.
//
// Es un ListBox que pinta a mano cada mensaje en su propia línea, con su
// icono y su color, y que ajusta la altura de cada línea a su texto.
// ════════════════════════════════════════════════════════════════════════
internal sealed class ListaEstado : ListBox {
    /// <summary>
    /// Measuring and drawing use the same flags, so each row's measured height matches the wrapped
    /// text that is drawn in it.
    /// </summary>
    private const TextFormatFlags Flujo =
        TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;

    private readonly Font fuente   = Tema.Fuente("Segoe UI", 9.5f);
    private readonly Font fuenteDetalle = Tema.Fuente("Segoe UI", 8.5f);
    private readonly Font iconos   = Tema.Iconos(9f);

    public ListaEstado() {
        DrawMode            = DrawMode.OwnerDrawVariable;
        BorderStyle         = BorderStyle.None;
        BackColor           = Tema.Tarjeta;
        ForeColor           = Tema.Texto;
        IntegralHeight      = false;
        SelectionMode       = SelectionMode.None;
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        Nativo.BarrasOscuras(this);
    }

    private float F => Tema.Escala(this);

    // Sangría del texto, escalada: los detalles van algo más adentro.
    private int Sangria(Mensaje m) => (int)((m.Tipo == TipoMensaje.Detalle ? 30 : 26) * F);

    /// <summary>
    /// The scrollbar width is always subtracted, so text wraps the same whether or not the bar is
    /// showing. For example, at scale 1 with a 400 px client and a 17 px bar, a normal line is 400
    /// - 17 - 26 - 6 = 351 px wide.
    /// </summary>
    private int AnchoTexto(Mensaje m) =>
        ClientSize.Width - SystemInformation.VerticalScrollBarWidth - Sangria(m) - (int)(6 * F);

    public void Agregar(Mensaje m) {
        Items.Add(m);
        // Scrolling to the last line after each add keeps the newest message in view.
        TopIndex = Math.Max(0, Items.Count - 1);      // siempre a la última línea
    }

    protected override void OnMeasureItem(MeasureItemEventArgs e) {
        if (e.Index < 0 || e.Index >= Items.Count) return;
        var m = (Mensaje)Items[e.Index];
        var f = m.Tipo == TipoMensaje.Detalle ? fuenteDetalle : fuente;
        int h = TextRenderer.MeasureText(m.Texto, f,
                new Size(Math.Max(50, AnchoTexto(m)), 0), Flujo).Height;
        // Owner-drawn ListBox rows cannot be taller than 255 pixels, so a very long message is
        // clipped rather than given more room.
        e.ItemHeight = Math.Min(255, h + (int)((m.Tipo == TipoMensaje.Detalle ? 3 : 7) * F));
    }

    protected override void OnDrawItem(DrawItemEventArgs e) {
        // The background is filled before the index check, so a row with no valid item is still
        // cleared.
        using (var fondo = new SolidBrush(BackColor)) e.Graphics.FillRectangle(fondo, e.Bounds);
        if (e.Index < 0 || e.Index >= Items.Count) return;
        var m = (Mensaje)Items[e.Index];
        var (icono, color) = Mensaje.Estilo(m.Tipo);
        int y = e.Bounds.Y + (int)(3 * F);

        // Detalle has no icon, because Estilo returns null for it; it is only indented further.
        if (icono is not null)
            TextRenderer.DrawText(e.Graphics, icono, iconos,
                new Rectangle(e.Bounds.X + (int)(4 * F), y + (int)(2 * F),
                              (int)(18 * F), (int)(16 * F)),
                color, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter);

        // Errors use the plain text colour rather than red, while other types use their own colour
        // lightened toward white.
        var textoColor = m.Tipo == TipoMensaje.Error ? Tema.Texto
                       : m.Tipo == TipoMensaje.Detalle ? Tema.TextoSuave
                       : Tema.Mezcla(color, Color.White, .35f);
        var texto = new Rectangle(e.Bounds.X + Sangria(m), y,
                                  AnchoTexto(m), e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics, m.Texto,
            m.Tipo == TipoMensaje.Detalle ? fuenteDetalle : fuente,
            texto, textoColor, Flujo);
    }

    protected override void Dispose(bool d) {
        // The control owns these fonts, so it releases them itself.
        if (d) { fuente.Dispose(); fuenteDetalle.Dispose(); iconos.Dispose(); }
        base.Dispose(d);
    }
}

// ════════════════════════════════════════════════════════════════════════
// Banda grande que anuncia el resultado final, con icono y color.
// ════════════════════════════════════════════════════════════════════════
internal sealed class PanelResultado : Lienzo {
    public TipoMensaje Tipo   { get; set; } = TipoMensaje.Ok;
    public string Titulo      { get; set; } = "";
    public string Detalle     { get; set; } = "";

    public void Mostrar(TipoMensaje tipo, string titulo, string detalle) {
        Tipo = tipo; Titulo = titulo; Detalle = detalle;
        Visible = true;                      // visible ya estaba así: re-anunciarlo
                                             // (caso: volver a instalar) no repintaba
        Invalidate();                                 // y el texto nuevo no salía
    }

    protected override void Pintar(Graphics g) {
        var (icono, color) = Tipo switch {
            TipoMensaje.Ok    => ("\uE73E", Tema.Verde),
            TipoMensaje.Aviso => ("\uE7BA", Tema.Ambar),
            TipoMensaje.Error => ("\uE711", Tema.Rojo),
            _                 => ("\uE946", Tema.Rosa),
        };

        // The half-pixel inset keeps the one-pixel border crisp and inside the control.
        using (var p = Tema.Redondeado(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), 8 * F)) {
            using (var fondo = new SolidBrush(Tema.Mezcla(Tema.Tarjeta, color, .12f))) g.FillPath(fondo, p);
            using (var lin = new Pen(Tema.Mezcla(Tema.Tarjeta, color, .45f))) g.DrawPath(lin, p);
        }

        int tam = (int)(34 * F), sangria = (int)(14 * F);
        var circulo = new Rectangle(sangria, (Height - tam) / 2, tam, tam);
        using (var f = new SolidBrush(color)) g.FillEllipse(f, circulo);
        // The icon font is created for each paint and disposed right after.
        using (var ic = Tema.Iconos(13f))
            Texto(g, icono, ic, Tema.Mezcla(color, Color.Black, .75f),
                  new Rectangle(circulo.X, circulo.Y + 1, tam, tam),
                  TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        int x  = circulo.Right + (int)(14 * F);
        int ax = Width - x - (int)(12 * F);
        using (var grande = Tema.Fuente("Bahnschrift SemiBold", 13f))
        using (var chica  = Tema.Fuente("Segoe UI", 9f)) {
            // The title sits at the bottom of the upper half and the detail at the top of the
            // lower half. For example, with Height 60 at scale 1, the title box is 0–32 and the
            // detail box is 34–60.
            int mitad = Height / 2;
            Texto(g, Titulo, grande, Color.White,
                  new Rectangle(x, 0, ax, mitad + (int)(2 * F)),
                  TextFormatFlags.NoPadding | TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
            Texto(g, Detalle, chica, Tema.TextoSuave,
                  new Rectangle(x, mitad + (int)(4 * F), ax, mitad - (int)(4 * F)),
                  TextFormatFlags.NoPadding | TextFormatFlags.Top | TextFormatFlags.EndEllipsis);
        }
    }
}

// ════════════════════════════════════════════════════════════════════════
// Los créditos: el avatar del traductor con un anillo, su nombre y una nota
// de proyecto no oficial a la derecha.
// ════════════════════════════════════════════════════════════════════════
internal sealed class Creditos : Lienzo {
    public Image Avatar { get; set; }

    public Creditos() => BackColor = Tema.FondoBarra;

    protected override void Pintar(Graphics g) {
        g.Clear(BackColor);
        using (var l = new Pen(Color.FromArgb(32, 32, 40))) g.DrawLine(l, 0, 0, Width, 0);

        int tam = (int)(24 * F), x = (int)(28 * F);
        int y   = (Height - tam) / 2;
        // Without an avatar, neither image nor ring is drawn, but the text still starts after the
        // avatar slot.
        if (Avatar is not null) {
            g.DrawImage(Avatar, new Rectangle(x, y, tam, tam));
            using (var anillo = new Pen(Tema.Rosa, 1.5f * F))
                g.DrawEllipse(anillo, x - 1, y - 1, tam + 1, tam + 1);
        }

        using (var normal   = Tema.Fuente("Segoe UI", 8.75f))
        using (var destacado = Tema.Fuente("Segoe UI Semibold", 8.75f)) {
            int rx = x + tam + (int)(10 * F);
            // The prefix is measured so the name starts right where it ends. The 2 extra pixels
            // keep the last glyph from being clipped.
            int an = TextRenderer.MeasureText(g, "Traducción por ", normal,
                                              Size.Empty, TextFormatFlags.NoPadding).Width;
            Texto(g, "Traducción por ", normal, Tema.TextoSuave,
                  new Rectangle(rx, 0, an + 2, Height), TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
            Texto(g, "Pelvavik", destacado, Tema.Texto,
                  new Rectangle(rx + an, 0, 200, Height), TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
            Texto(g, "Proyecto fan no oficial", normal, Tema.TextoTenue,
                  new Rectangle(0, 0, Width - x, Height),
                  TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
        }
    }
}

// ════════════════════════════════════════════════════════════════════════
// Etiqueta de ruta: normaliza la ruta con GetFullPath, pone en mayúscula la
// letra de disco y recorta el texto por el medio si no cabe.
// ════════════════════════════════════════════════════════════════════════
internal sealed class EtiquetaRuta : Lienzo {
    public string Vacio { get; set; } = "";

    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void Pintar(Graphics g) {
        bool vacio = string.IsNullOrEmpty(Text);
        string ruta = Text;
        // If GetFullPath throws, the text is shown as typed.
        try { if (!vacio) ruta = System.IO.Path.GetFullPath(Text); } catch { /* ruta rara */ }
        // Las rutas de Windows van en mayúscula la letra de disco: GetFullPath
        // deja lo que escribimos y queda raro.
        if (ruta.Length > 1 && ruta[1] == ':') ruta = char.ToUpperInvariant(ruta[0]) + ruta[1..];
        Texto(g, vacio ? Vacio : ruta, Font, vacio ? Tema.TextoTenue : ForeColor,
              ClientRectangle, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.PathEllipsis);
    }
}
// ════════════════════════════════════════════════════════════════════════
// Lo que hace el parcheo: busca el juego y instala o desinstala la traducción.
// ════════════════════════════════════════════════════════════════════════
internal static class Motor {
    public const string CarpetaJuego = "Danganronpa V3 Killing Harmony";
    public const string Ejecutable   = "Dangan3Win.exe";

    // A partir de una ruta (la que arrastras sobre el .exe, el acceso directo
    // del escritorio, ...) dice cuál es la carpeta del juego; null si no lo es.
    public static string NormalizarJuego(string ruta) {
        if (string.IsNullOrWhiteSpace(ruta)) return null;
        // Dragged or pasted paths may arrive wrapped in quotes.
        var p = ruta.Trim().Trim('"');
        try { p = Path.GetFullPath(p); } catch { return null; }
        // This checks the path, its parent and its grandparent. An exe path matches at its parent,
        // and a data\win path matches two levels up. GetDirectoryName returns null at the root,
        // which ends the loop.
        for (int i = 0; i < 3 && p is not null; i++, p = Path.GetDirectoryName(p))
            if (EsJuego(p)) return p;
        return null;
    }

    public static bool EsJuego(string dir) =>
        Directory.Exists(dir)
        && Directory.Exists(Path.Combine(dir, "data", "win"))
        && ExisteSinMayus(dir, Ejecutable);

    private static bool ExisteSinMayus(string dir, string nombre) {
        if (File.Exists(Path.Combine(dir, nombre))) return true;
        try {
            // If listing the folder fails, for example from lack of access, the file counts as
            // absent.
            return Directory.EnumerateFiles(dir).Any(f =>
                   string.Equals(Path.GetFileName(f), nombre, StringComparison.OrdinalIgnoreCase));
        } catch { return false; }
    }

    private static string BuscarCpk(string win, string nombre) {
        string ruta = Path.Combine(win, nombre);
        if (File.Exists(ruta)) return ruta;
        foreach (var f in Directory.EnumerateFiles(win))
            if (string.Equals(Path.GetFileName(f), nombre, StringComparison.OrdinalIgnoreCase)) return f;
        // When no match is found, the joined path is still returned, so the caller's File.Exists
        // reports it as missing.
        return ruta;
    }

    // Hay traducción empaquetada en esta carpeta: datos.ppk o datos\.
    public static bool HayDatos(string baseDir) =>
        File.Exists(Path.Combine(baseDir, Ppk.Nombre)) || Directory.Exists(Path.Combine(baseDir, "datos"));

    // Número de CPK de la traducción empaquetada (huellas.txt: una línea por archivo).
    public static int NumeroCpk(string baseDir) => LeerHuellas(baseDir).Count;

    // Instala desde datos.ppk, extraído a una carpeta temporal que se borra
    // al terminar; si no está, desde la carpeta datos\.
    public static void Instalar(string juego, string baseDir, Action<string> log) {
        string ppk = Path.Combine(baseDir, Ppk.Nombre);
        if (!File.Exists(ppk)) { InstalarDesde(juego, baseDir, Path.Combine(baseDir, "datos"), log); return; }
        // Each run gets its own temporary folder, so an earlier leftover is never reused.
        string tmp = Path.Combine(Path.GetTempPath(), "pg-" + Guid.NewGuid().ToString("N"));
        try {
            log("Preparando los datos de la traducción...");
            try {
                Ppk.Extraer(ppk, tmp);
            } catch (Exception e) {
                log("Falló la lectura de datos.ppk (" + e.Message + "). Descarga el parche de nuevo.");
                // Returning here still runs the finally block, so the temporary folder is removed.
                return;
            }
            InstalarDesde(juego, baseDir, tmp, log);
        } finally {
            // A failed cleanup is ignored; it must not turn a finished install into an error.
            try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { /* quedará en Temp */ }
        }
    }

    private static void InstalarDesde(string juego, string baseDir, string datos, Action<string> log) {
        if (!Directory.Exists(datos)) { log("Falta el archivo 'datos.ppk' junto al instalador."); return; }
        string win   = Path.Combine(juego, "data", "win");
        string respaldo = Path.Combine(juego, "respaldo-traduccion");

        // Primero se comprueba todo; el juego solo se toca si no falla nada.
        var huellasJuego = LeerHuellas(baseDir);
        var pendientes = new List<(string Nombre, string Cpk, string Origen, string Respaldo)>();
        foreach (var dir in Directory.GetDirectories(datos)) {
            // The name is lowercased so the backup folder and the fingerprint lookup use one
            // spelling.
            string nombre  = Path.GetFileName(dir).ToLowerInvariant();     // "demo.cpk"
            string cpk     = BuscarCpk(win, nombre);
            string backRes = Path.Combine(respaldo, nombre);
            // A single missing CPK aborts before any file is touched, because writing only starts
            // after this loop.
            if (!File.Exists(cpk)) { log("No existe " + nombre + " en el juego."); return; }
            // Sin una instalación anterior, el CPK tiene que coincidir con la
            // huella del original.
            if (!File.Exists(Path.Combine(backRes, "deshacer.json"))
                && huellasJuego.TryGetValue(nombre, out string huella)
                && Cpk.HuellaToc(cpk) != huella) {
                log(nombre + " no es la versión original del juego. Usa en Steam " +
                      "\"Verificar integridad de los archivos\" y vuelve a instalar. No se toca nada.");
                return;
            }
            // A CPK with no entry in huellas.txt skips the fingerprint check. One that already has
            // deshacer.json is patched, so its TOC would not match the original and is not
            // compared.
            pendientes.Add((nombre, cpk, dir, backRes));
        }

        var aDesinstalar = pendientes.Where(
            p => File.Exists(Path.Combine(p.Respaldo, "deshacer.json"))).ToArray();
        // If any previous install lacks an image backup, the whole run stops before anything is
        // written.
        if (aDesinstalar.Any(p => Cpk.TieneSinRespaldo(p.Respaldo))) {
            log("Falta un paso para actualizar: pulsa «Desinstalar», luego en Steam " +
                  "«Verificar integridad de los archivos» y vuelve a instalar. La versión " +
                  "anterior de la traducción no guardó copia de las imágenes. No se toca nada.");
            return;
        }
        // For each CPK, any previous translation is restored and its backup deleted before Aplicar
        // runs, so the new backup starts from the original file.
        var hechos = new List<(string Cpk, string Respaldo)>();
        foreach (var (nombre, cpk, origen, backRes) in pendientes) {
            if (File.Exists(Path.Combine(backRes, "deshacer.json"))) {
                log("Quitando la versión anterior de la traducción en " + nombre + "...");
                // Tras «Verificar integridad» en Steam el CPK vuelve a ser el original: no hay
                // nada que deshacer y el respaldo anterior sobra.
                try { Cpk.Restaurar(cpk, backRes); }
                catch (InvalidDataException) when (huellasJuego.TryGetValue(nombre, out string original)
                                                   && Cpk.HuellaToc(cpk) == original) { }
                Directory.Delete(backRes, true);
            }

            log("Parcheando " + nombre + "...");
            try {
                int n = Cpk.Aplicar(cpk, origen, backRes, new HashSet<string>(), log);
                log($"  {nombre}: {n} archivos traducidos.");
                hechos.Add((cpk, backRes));
            } catch (Exception e) {
                // Si a medias se toca el juego, se deshace y se sale: no dejamos
                // un estado roto.
                log($"Falló el parcheo de {nombre} ({e.Message}). Restaurando...");
                // The CPKs patched earlier in this loop are restored too. If Aplicar failed before
                // writing deshacer.json there is nothing to undo in this one, so it counts as restored.
                bool ok = true;
                foreach (var (c, r) in hechos.Append((cpk, backRes)))
                    if (File.Exists(Path.Combine(r, "deshacer.json"))) {
                        ok &= Cpk.Restaurar(c, r);
                        Directory.Delete(r, true);
                    }
                log(ok ? "Restaurado. El juego queda como estaba."
                       : "Restaurado lo posible. Usa en Steam \"Verificar integridad de los archivos\" para dejarlo como estaba.");
                return;
            }
        }
        log("Traducción instalada. Ya puedes jugar desde Steam.");
        log("Si Steam actualiza el juego o verificas archivos, vuelve a instalarla.");
    }

    public static void Desinstalar(string juego, Action<string> log) {
        string win   = Path.Combine(juego, "data", "win");
        string respaldo = Path.Combine(juego, "respaldo-traduccion");
        int n = 0;
        bool conCopia = true;          // ¿restaurado completo (también imágenes)?
        if (Directory.Exists(respaldo)) {
            foreach (var dir in Directory.GetDirectories(respaldo)) {
                // Folders without deshacer.json are not counted, but they are still removed with
                // the rest below.
                if (!File.Exists(Path.Combine(dir, "deshacer.json"))) continue;
                string cpk = BuscarCpk(win, Path.GetFileName(dir));
                // One incomplete restore is enough to switch the final message to the Steam
                // verification advice.
                conCopia &= Cpk.Restaurar(cpk, dir);
                log("Restaurado " + Path.GetFileName(cpk));
                n++;
            }
            // The whole backup folder is deleted even when a restore returned false.
            Directory.Delete(respaldo, true);
        }
        // This is also reached when the backup folder does not exist.
        if (n == 0) { log("No había nada que desinstalar."); return; }
        if (conCopia) log("Juego devuelto a su versión original (inglés).");
        else {
            log("Textos y vídeos devueltos al inglés. Las imágenes de esa versión antigua " +
                  "de la traducción no tenían copia:");
            log("en Steam, clic derecho en el juego > Propiedades > Archivos instalados > " +
                  "\"Verificar integridad\".");
        }
    }

    // huellas.txt: "nombre huella" por línea (huella del CPK original, sin
    // traducción).
    public static Dictionary<string, string> LeerHuellas(string baseDir) {
        string f = Path.Combine(baseDir, "huellas.txt");
        var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(f)) return h;
        foreach (var linea in File.ReadAllLines(f)) {
            var partes = linea.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Lines that do not have exactly two tokens are ignored, and a repeated name keeps its
            // last fingerprint. If the file is missing, the dictionary is empty, so NumeroCpk is 0
            // and no fingerprint is checked.
            if (partes.Length == 2) h[partes[0]] = partes[1].Trim();
        }
        return h;
    }
}
