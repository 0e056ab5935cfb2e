using System.Security.Cryptography;
using System.Text;
using ParcheadorDRV3;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ParcheadorDRV3.Tests;

/// Una carpeta temporal con un juego (Dangan3Win.exe, data/win/demo.cpk) y la
/// carpeta del instalador (baseDir) con huellas.txt, datos y datos.ppk.
internal sealed class Escenario : IDisposable
{
    /// <summary>
    /// Each scenario gets a fresh folder named with a GUID, so scenarios never share files.
    /// </summary>
    public readonly string Raiz = Path.Combine(Path.GetTempPath(), "pdrv3-" + Guid.NewGuid().ToString("N"));
    public string Juego => Path.Combine(Raiz, "juego");
    public readonly string BaseDir;
    public string Cpk => Path.Combine(Juego, "data", "win", "demo.cpk");
    public readonly List<string> Registro = new();
    public byte[] Original;

    public Escenario(params (string ruta, byte[] datos)[] archivos) : this(null, archivos) { }

    public Escenario(string baseDir, params (string ruta, byte[] datos)[] archivos)
    {
        // A given baseDir lies outside Raiz, so Dispose leaves it in place and the caller must
        // clean it up.
        BaseDir = baseDir ?? Path.Combine(Raiz, "instalador");
        Directory.CreateDirectory(Path.Combine(Juego, "data", "win"));
        Directory.CreateDirectory(BaseDir);
        // An empty file is enough, because the tests only need it to exist.
        File.WriteAllText(Path.Combine(Juego, Motor.Ejecutable), "");
        File.WriteAllBytes(Cpk, Original = CrearCpk(archivos));
        // The fingerprint is taken from the freshly built CPK, so Instalar sees that CPK as the
        // original.
        File.WriteAllText(Path.Combine(BaseDir, "huellas.txt"), "demo.cpk " + ParcheadorDRV3.Cpk.HuellaToc(Cpk) + "\n");
    }

    /// Pone la traducción en la carpeta datos/demo.cpk/<ruta> junto al instalador.
    public string Datos(params (string ruta, byte[] datos)[] archivos)
    {
        var datos = Path.Combine(BaseDir, "datos");
        // Each call replaces the whole previous set of files.
        if (Directory.Exists(datos)) Directory.Delete(datos, true);
        foreach (var (ruta, contenido) in archivos)
        {
            var f = Path.Combine(datos, "demo.cpk", ruta);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllBytes(f, contenido);
        }
        return datos;
    }

    public void Instalar() => Motor.Instalar(Juego, BaseDir, Registro.Add);

    public void Desinstalar() => Motor.Desinstalar(Juego, Registro.Add);

    /// <summary>
    /// An IOException while deleting is ignored, so a locked file leaves the folder behind without
    /// failing the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Raiz, true); } catch (IOException) { } }

    public static byte[] Texto(string s, int veces = 1) =>
        Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat(s, veces)));

    // ── CPK: cabecera @UTF en 16, chunk TOC en 2048, archivos alineados a 2048, ETOC al final ──

    public static byte[] CrearCpk((string ruta, byte[] datos)[] archivos)
    {
        const int Alinear = 2048;
        long Arriba(long v) => (v + Alinear - 1) / Alinear * Alinear;
        var columnas = new[] { ("DirName", 10), ("FileName", 10), ("FileSize", 4), ("ExtractSize", 4), ("FileOffset", 6) };
        byte[] Toc(long[] offsets) => Utf(columnas, archivos.Select((a, i) => new object[] {
            Path.GetDirectoryName(a.ruta).Replace('\\', '/'), Path.GetFileName(a.ruta),
            (ulong)a.datos.Length, (ulong)a.datos.Length, (ulong)offsets[i] }).ToArray());
        const long tocOff = Alinear;
        var pos = new long[archivos.Length];
        // The TOC is built once with zero offsets only to learn its size. Every column is fixed
        // width, so the real TOC has the same length. With a TOC under 2032 bytes, the first file
        // lands at 4096.
        long p = Arriba(tocOff + 16 + Toc(pos).Length);
        for (int i = 0; i < archivos.Length; i++) { pos[i] = p; p = Arriba(p + archivos[i].datos.Length); }
        long etocOff = p;
        var cpk = new byte[etocOff + 32];
        Encoding.ASCII.GetBytes("CPK ").CopyTo(cpk, 0);
        Utf(new[] { ("TocOffset", 6), ("EtocOffset", 6) }, new[] { new object[] { (ulong)tocOff, (ulong)etocOff } }).CopyTo(cpk, 16);
        // File offsets in the TOC are relative to the TOC start, not to the start of the CPK.
        var toc = Toc(pos.Select(x => x - tocOff).ToArray());
        Encoding.ASCII.GetBytes("TOC ").CopyTo(cpk, tocOff);
        // This length uses BitConverter byte order, unlike the big-endian @UTF fields.
        BitConverter.GetBytes((ulong)toc.Length).CopyTo(cpk, tocOff + 8);
        toc.CopyTo(cpk, tocOff + 16);
        for (int i = 0; i < archivos.Length; i++) archivos[i].datos.CopyTo(cpk, pos[i]);
        Encoding.ASCII.GetBytes("ETOC").CopyTo(cpk, etocOff);
        return cpk;
    }

    /// <summary>
    /// Bytes per value, indexed by column type. Type 10 takes 4 bytes because its value is an
    /// offset into the string table. The row size is the sum of these, so it must match what is
    /// written per cell.
    /// </summary>
    static readonly int[] Tam = { 1, 1, 2, 2, 4, 4, 8, 8, 4, 0, 4, 8 };

    // Tabla @UTF: cabecera(24) | columnas (0x50|tipo, nombre) | filas | cadenas; enteros big-endian.
    static byte[] Utf((string nombre, int tipo)[] columnas, object[][] filas)
    {
        var cadenas = new MemoryStream();
        uint Cadena(string s)
        {
            var b = Encoding.UTF8.GetBytes(s + "\0");
            cadenas.Write(b, 0, b.Length);
            // The offset is relative to the string table. Strings are appended on every call, even
            // when repeated, never shared.
            return (uint)(cadenas.Length - b.Length);
        }
        var cols = new List<byte>();
        foreach (var (nombre, tipo) in columnas) { cols.Add((byte)(0x50 | tipo)); cols.AddRange(Be(Cadena(nombre), 4)); }
        var datos = new List<byte>();
        foreach (var fila in filas)
            for (int c = 0; c < columnas.Length; c++)
                datos.AddRange(fila[c] is string s ? Be(Cadena(s), 4) : Be((ulong)fila[c], Tam[columnas[c].tipo]));
        // Offsets count from just after "@UTF" and its size. The header is 24 bytes: 4 + 4 + 8 + 2
        // + 2 + 4.
        int filasOff = 24 + cols.Count, cadOff = filasOff + datos.Count;
        var t = new List<byte>();
        t.AddRange(Be((ulong)filasOff, 4)); t.AddRange(Be((ulong)cadOff, 4));
        t.AddRange(Be(0, 8));
        t.AddRange(Be((ulong)columnas.Length, 2)); t.AddRange(Be((ulong)columnas.Sum(c => Tam[c.tipo]), 2));
        t.AddRange(Be((ulong)filas.Length, 4));
        t.AddRange(cols); t.AddRange(datos); t.AddRange(cadenas.ToArray());
        return Encoding.ASCII.GetBytes("@UTF").Concat(Be((ulong)t.Count, 4)).Concat(t).ToArray();
    }

    static byte[] Be(ulong v, int n) => Enumerable.Range(0, n).Select(i => (byte)(v >> (8 * (n - 1 - i)))).ToArray();

    static ulong LeerBe(byte[] b, long pos, int n)
    {
        ulong v = 0;
        for (int i = 0; i < n; i++) v = v << 8 | b[pos + i];
        return v;
    }

    /// Lee un archivo del CPK a través de su TOC (FileOffset y FileSize).
    public static byte[] Leer(string cpk, string ruta)
    {
        var b = File.ReadAllBytes(cpk);
        // The offset is 16 for the header's @UTF, 8 for tag and size, 24 for the table header and
        // 10 for two 5-byte column entries; that lands on the first row's TocOffset.
        long tocOff = (long)LeerBe(b, 16 + 8 + 24 + 10, 8);       // primera fila de la cabecera
        long t = tocOff + 16 + 8;                                  // tras "TOC ", el tamaño y "@UTF"
        int filasOff = (int)LeerBe(b, t, 4), cadOff = (int)LeerBe(b, t + 4, 4);
        // Row length sits at t + 18 and row count at t + 20, after the two offsets, eight zero
        // bytes and the column count.
        int largo = (int)LeerBe(b, t + 18, 2), n = (int)LeerBe(b, t + 20, 4);
        string Cadena(long off)
        {
            long ini = t + cadOff + (long)LeerBe(b, off, 4), fin = Array.IndexOf(b, (byte)0, (int)ini);
            return Encoding.UTF8.GetString(b, (int)ini, (int)(fin - ini));
        }
        for (int f = 0; f < n; f++)
        {
            long fila = t + filasOff + f * largo;      // DirName, FileName, FileSize, ExtractSize, FileOffset
            var dir = Cadena(fila);
            // An empty DirName gives a path with no slash, as for "b.dat".
            if ((dir.Length > 0 ? dir + "/" : "") + Cadena(fila + 4) != ruta) continue;
            // Row fields are DirName at 0, FileName at 4, FileSize at 8 and an 8-byte FileOffset
            // at 16, relative to the TOC.
            var salida = new byte[LeerBe(b, fila + 8, 4)];
            Array.Copy(b, tocOff + (long)LeerBe(b, fila + 16, 8), salida, 0, salida.Length);
            return salida;
        }
        throw new FileNotFoundException(ruta);
    }

    /// Delta PGD1 de origen a nuevo: copia el prefijo común y añade el resto.
    public static byte[] Delta(byte[] origen, byte[] nuevo)
    {
        int comun = 0;
        while (comun < Math.Min(origen.Length, nuevo.Length) && origen[comun] == nuevo[comun]) comun++;
        var d = new List<byte>(Encoding.ASCII.GetBytes("PGD1"));
        using (var sha = SHA256.Create()) d.AddRange(sha.ComputeHash(origen));
        // The layout is "PGD1", then the SHA-256 of origin, then a 0 record (8-byte offset 0,
        // 4-byte length), then a 1 record (4-byte length, then the bytes). Going from "abc" to
        // "abd" copies 2 bytes and adds "d".
        d.Add(0); d.AddRange(BitConverter.GetBytes((long)0)); d.AddRange(BitConverter.GetBytes(comun));
        d.Add(1); d.AddRange(BitConverter.GetBytes(nuevo.Length - comun)); d.AddRange(nuevo.Skip(comun));
        return d.ToArray();
    }
}
