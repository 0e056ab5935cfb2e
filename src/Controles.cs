using System.Drawing.Drawing2D;

namespace ParcheadorDRV3;

// ════════════════════════════════════════════════════════════════════════
// Base de los controles pintados a mano: doble búfer, fondo transparente
// sobre su contenedor y tamaños escalados con F.
// ════════════════════════════════════════════════════════════════════════
internal abstract class Lienzo : Control {
    /// <summary>
    /// SupportsTransparentBackColor has to be on before BackColor is set to Transparent below, or
    /// WinForms throws ArgumentException.
    /// </summary>
    protected Lienzo() {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    /// <summary>
    /// Scale for sizes given in design pixels; the pixel constants in these controls are multiplied
    /// by it.
    /// </summary>
    protected float F => Tema.Escala(this);

    protected abstract void Pintar(Graphics g);

    protected override void OnPaint(PaintEventArgs e) {
        // This applies to shapes drawn with Graphics. Text drawn through TextRenderer uses GDI and
        // ignores it.
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Pintar(e.Graphics);
    }

    protected void Texto(Graphics g, string texto, Font f, Color c, Rectangle r, TextFormatFlags flags) =>
        TextRenderer.DrawText(g, texto, f, r, c, flags);
}

// ════════════════════════════════════════════════════════════════════════
// Botón plano redondeado, relleno en rosa o sólo con contorno, con glifo.
// ════════════════════════════════════════════════════════════════════════
internal sealed class BotonPlano : Lienzo {
    public enum Estilos { Relleno, Contorno }

    public Estilos Estilo { get; set; } = Estilos.Relleno;
    public string Glifo   { get; set; }
    public float Radio    { get; set; } = 6f;

    private bool encima, pulsado;

    public BotonPlano() => Cursor = Cursors.Hand;

    protected override void OnMouseEnter(EventArgs e) { encima = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears the pressed state, so a press dragged off the button does not stay
    /// darkened.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { encima = pulsado = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { pulsado = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pulsado = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void Pintar(Graphics g) {
        bool relleno = Estilo == Estilos.Relleno;
        Color fondo = relleno ? Tema.Rosa : Tema.Tarjeta;
        Color borde = relleno || encima ? Tema.Rosa : Tema.Borde;
        Color texto = relleno ? Color.White : Tema.Texto;
        // Disabled wins over hover and press. The colours fade 60 % toward the window background
        // and the text goes dim.
        if (!Enabled) {
            fondo = Tema.Mezcla(fondo, Tema.Fondo, .6f);
            borde = Tema.Mezcla(borde, Tema.Fondo, .6f);
            texto = Tema.TextoTenue;
        } else if (pulsado) fondo = Tema.Mezcla(fondo, Color.Black, .15f);
        else if (encima) fondo = Tema.Mezcla(fondo, Color.White, .1f);

        // Inset by half a pixel and shrunk by 1.5 so the one-pixel outline stays inside the
        // control.
        using (var p = Tema.Redondeado(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), Radio * F)) {
            using (var b = new SolidBrush(fondo)) g.FillPath(b, p);
            using (var l = new Pen(borde)) g.DrawPath(l, p);
        }

        // Glifo y texto van juntos, centrados en el botón.
        int glifo = Glifo is null ? 0 : (int)(Font.Size * 1.9f * F);
        int ancho = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
        // The glyph slot is Font.Size × 1.9 × F, e.g. 17 px for a 9 pt font at F = 1. If glyph and
        // text are wider than the button, x goes negative and both ends are cut off.
        int x = (Width - glifo - ancho) / 2;
        if (Glifo is not null)
            using (var ic = Tema.Iconos(Font.Size))
                Texto(g, Glifo, ic, texto, new Rectangle(x, 0, glifo, Height),
                      TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
        Texto(g, Text, Font, texto, new Rectangle(x + glifo, 0, ancho + 2, Height),
              TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
    }
}

// ════════════════════════════════════════════════════════════════════════
// Texto con un glifo delante en su propio color (sin glifo, sólo texto).
// ════════════════════════════════════════════════════════════════════════
internal sealed class EtiquetaIcono : Lienzo {
    public string Glifo      { get; set; }
    public Color ColorIcono  { get; set; } = Tema.Rosa;

    /// <summary>
    /// Only a text change repaints. Glifo and ColorIcono show up at the next paint.
    /// </summary>
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void Pintar(Graphics g) {
        int x = 0;
        if (Glifo is not null) {
            using (var ic = Tema.Iconos(Font.Size))
                Texto(g, Glifo, ic, ColorIcono, new Rectangle(0, 0, Height, Height),
                      TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
            // The text offset does not depend on Height, although the glyph is drawn in a
            // Height-wide square: 9 pt at F = 1 puts the text at 19 px whatever the height.
            x = (int)(Font.Size * 2.2f * F);
        }
        Texto(g, Text, Font, ForeColor, new Rectangle(x, 0, Width - x, Height),
              TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}

// ════════════════════════════════════════════════════════════════════════
// Barra de progreso fina: se llena hasta Valor o, si es indeterminada,
// una banda recorre la barra mientras está activa.
// ════════════════════════════════════════════════════════════════════════
internal sealed class BarraProgreso : Lienzo {
    private readonly System.Windows.Forms.Timer reloj = new() { Interval = 30 };
    private float valor, banda;
    private bool indeterminada;
    private Color relleno = Tema.Rosa;

    /// <summary>
    /// Each 30 ms tick moves the band 1.5 % of the width and wraps at 1.4, so one sweep takes about
    /// 93 ticks, roughly 2.8 s.
    /// </summary>
    public BarraProgreso() => reloj.Tick += (_, _) => { banda = (banda + .015f) % 1.4f; Invalidate(); };

    /// <summary>
    /// Out-of-range values are clamped to 0..1 rather than rejected.
    /// </summary>
    public float Valor         { get => valor; set { valor = Math.Max(0, Math.Min(1, value)); Invalidate(); } }
    public Color Relleno       { get => relleno; set { relleno = value; Invalidate(); } }
    public bool Indeterminada  { get => indeterminada; set { indeterminada = value; Invalidate(); } }
    /// <summary>
    /// Setting this always restarts the band at the left edge, even when the value does not change.
    /// </summary>
    public bool Activa         { get => reloj.Enabled; set { reloj.Enabled = value; banda = 0; Invalidate(); } }

    protected override void Pintar(Graphics g) {
        // A radius of half the height gives rounded ends to both the track and the fill.
        float r = Height / 2f;
        using (var fondo = new SolidBrush(Tema.Borde))
        using (var p = Tema.Redondeado(new RectangleF(0, 0, Width - 1, Height - 1), r))
            g.FillPath(fondo, p);
        // La banda mide un 40 % de la barra y entra y sale por los lados.
        var (x, ancho) = indeterminada && Activa
            ? (Math.Max(0, (banda - .4f) * Width), (Math.Min(banda, 1) - Math.Max(0, banda - .4f)) * Width)
            : (0f, valor * (Width - 1));
        // The band shows only while both Indeterminada and Activa are set; otherwise the fill
        // follows Valor. banda 0.2 gives x 0 and width 0.2 W (entering); 1.2 gives x 0.8 W and
        // width 0.2 W (leaving). Under one pixel nothing is filled, so Valor 0 shows only the
        // track.
        if (ancho < 1) return;
        using (var b = new SolidBrush(relleno))
        using (var p = Tema.Redondeado(new RectangleF(x, 0, ancho, Height - 1), r))
            g.FillPath(b, p);
    }

    protected override void Dispose(bool d) {
        // The timer has no container, so it is disposed here together with the control.
        if (d) reloj.Dispose();
        base.Dispose(d);
    }
}

// ════════════════════════════════════════════════════════════════════════
// Tarjeta redondeada que agrupa otros controles.
// ════════════════════════════════════════════════════════════════════════
internal sealed class Tarjeta : Lienzo {
    // Los hijos transparentes toman este color de fondo.
    public Tarjeta() => BackColor = Tema.Tarjeta;

    protected override void Pintar(Graphics g) {
        // Corners outside the rounded shape are cleared to the parent's colour, not to this
        // control's own BackColor.
        g.Clear(Parent?.BackColor ?? Tema.Fondo);
        using var p = Tema.Redondeado(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), 10 * F);
        using (var b = new SolidBrush(Tema.Tarjeta)) g.FillPath(b, p);
        using (var l = new Pen(Tema.Borde)) g.DrawPath(l, p);
    }
}

// ════════════════════════════════════════════════════════════════════════
// Insignia redonda con un glifo en rosa.
// ════════════════════════════════════════════════════════════════════════
internal sealed class Insignia : Lienzo {
    public string Glifo { get; set; }

    protected override void Pintar(Graphics g) {
        var circulo = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var b = new SolidBrush(Tema.Mezcla(Tema.Tarjeta, Tema.Rosa, .18f))) g.FillEllipse(b, circulo);
        // The glyph size is fixed at 12 pt and ignores Font.
        using (var ic = Tema.Iconos(12f))
            Texto(g, Glifo, ic, Tema.Rosa, circulo,
                  TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

// ════════════════════════════════════════════════════════════════════════
// Barra de título propia: icono, título de la ventana, minimizar y cerrar.
// Pulsar en el resto arrastra la ventana.
// ════════════════════════════════════════════════════════════════════════
internal sealed class BarraTitulo : Lienzo {
    public Image Icono { get; set; }

    private int encima = -1;            // 0: minimizar, 1: cerrar

    public BarraTitulo() => BackColor = Tema.FondoBarra;

    /// <summary>
    /// Each button is 46 × F wide, at the right edge. With Width 800 and F = 1, x below 708 is
    /// free, 708 to 753 minimises and 754 up closes.
    /// </summary>
    private int AnchoBoton => (int)(46 * F);

    // Botón bajo el punto: 0 minimizar, 1 cerrar, -1 ninguno.
    private int Boton(Point p) => p.X < Width - 2 * AnchoBoton ? -1 : p.X < Width - AnchoBoton ? 0 : 1;

    protected override void OnMouseMove(MouseEventArgs e) {
        int b = Boton(e.Location);
        if (b != encima) { encima = b; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { encima = -1; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs e) {
        // Only a left press outside the two buttons starts a drag. Presses on the buttons are left
        // to OnMouseClick, so they act on release.
        if (e.Button == MouseButtons.Left && Boton(e.Location) < 0 && FindForm() is { } f) Nativo.Arrastrar(f);
        base.OnMouseDown(e);
    }

    protected override void OnMouseClick(MouseEventArgs e) {
        var f = FindForm();
        if (e.Button == MouseButtons.Left && f is not null)
            switch (Boton(e.Location)) {
                case 0: f.WindowState = FormWindowState.Minimized; break;
                case 1: f.Close(); break;
            }
        base.OnMouseClick(e);
    }

    protected override void Pintar(Graphics g) {
        g.Clear(BackColor);
        int tam = (int)(18 * F), x = (int)(12 * F);
        if (Icono is not null) g.DrawImage(Icono, new Rectangle(x, (Height - tam) / 2, tam, tam));
        using (var f = Tema.Fuente("Segoe UI", 9f))
            Texto(g, FindForm()?.Text ?? "", f, Tema.TextoSuave,
                  new Rectangle(x + tam + (int)(8 * F), 0, Width - 2 * AnchoBoton - x - tam, Height),
                  TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        // Los dos botones se dibujan con líneas: un guion y un aspa.
        int a = AnchoBoton, m = (int)(5 * F), cy = Height / 2;
        // The highlight starts at Width − (2 − encima) × a: Width − 2a for minimise and Width − a
        // for close, which turns red.
        if (encima >= 0)
            using (var b = new SolidBrush(encima == 1 ? Color.FromArgb(196, 43, 28) : Tema.Mezcla(BackColor, Color.White, .1f)))
                g.FillRectangle(b, Width - (2 - encima) * a, 0, a, Height);
        using var l = new Pen(Tema.Texto, F);
        // The dash is centred in the minimise button; cx then moves one button right for the
        // cross.
        int cx = Width - 2 * a + a / 2;
        g.DrawLine(l, cx - m, cy, cx + m, cy);
        cx += a;
        g.DrawLine(l, cx - m, cy - m, cx + m, cy + m);
        g.DrawLine(l, cx - m, cy + m, cx + m, cy - m);
    }
}

// ════════════════════════════════════════════════════════════════════════
// Imagen que llena el control (la cabecera).
// ════════════════════════════════════════════════════════════════════════
internal sealed class Imagen : Lienzo {
    public Image Foto { get; set; }

    protected override void Pintar(Graphics g) {
        // The image is stretched to fill the control; its aspect ratio is not kept.
        if (Foto is not null) g.DrawImage(Foto, ClientRectangle);
    }
}
