using System.Buffers.Binary;

namespace ParcheadorDRV3;

using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// Editor del TOC del cpk de Steam. Parche sólo de datos: el tamaño del
/// archivo no cambia nunca.
internal static class Cpk
{
    const long Align = 2048;

    sealed class Tabla
    {
        public long Base;
        public readonly Dictionary<string, (int tipo, int off)> Cols = new();
        public byte[] B;
        public int FilasOff, CadOff, Largo, NFilas;
        /// <summary>
        /// The long cast keeps fila * Largo from overflowing int.
        /// </summary>
        public long Pos(int fila, string col) => Base + FilasOff + fila * (long)Largo + Cols[col].off;

        public ulong Entero(int fila, string col)
        {
            var (tipo, offset) = Cols[col];
            var s = B.AsSpan(FilasOff + fila * Largo + offset, Tam[tipo]);
            return tipo switch
            {
                0 or 1 => s[0],
                2 or 3 => BinaryPrimitives.ReadUInt16BigEndian(s),
                4 or 5 => BinaryPrimitives.ReadUInt32BigEndian(s),
                6 or 7 => BinaryPrimitives.ReadUInt64BigEndian(s),
                _ => throw new InvalidDataException(col + " no es entero"),
            };
        }

        public string Cadena(int fila, string col)
        {
            var off = Cols[col].off;
            var rel = (int)BinaryPrimitives.ReadUInt32BigEndian(B.AsSpan(FilasOff + fila * Largo + off, 4));
            var start = CadOff + rel;
            var end = Array.IndexOf(B, (byte)0, start);
            return Encoding.UTF8.GetString(B, start, end - start);
        }
    }

    /// Tamaño en disco de cada tipo de columna
    static readonly int[] Tam = { 1, 1, 2, 2, 4, 4, 8, 8, 4, 0, 4, 8 };

    static Tabla Leer(FileStream fs, long pos)
    {
        Span<byte> cab = stackalloc byte[8];
        fs.Position = pos;
        fs.ReadExactly(cab);
        if (Encoding.ASCII.GetString(cab[..4]) != "@UTF")
            throw new InvalidDataException($"no hay tabla @UTF en {pos}");
        // Base is the position just after the 8-byte header. All offsets read from B count from
        // there.
        var t = new Tabla { Base = pos + 8, B = new byte[(int)BinaryPrimitives.ReadUInt32BigEndian(cab[4..])] };
        fs.ReadExactly(t.B);
        var s = t.B.AsSpan();
        t.FilasOff = (int)BinaryPrimitives.ReadUInt32BigEndian(s[0..]);
        t.CadOff = (int)BinaryPrimitives.ReadUInt32BigEndian(s[4..]);
        var nc = BinaryPrimitives.ReadUInt16BigEndian(s[16..]);
        t.Largo = BinaryPrimitives.ReadUInt16BigEndian(s[18..]);
        t.NFilas = (int)BinaryPrimitives.ReadUInt32BigEndian(s[20..]);
        var p = 24;
        var fijo = 0;
        for (var k = 0; k < nc; k++)
        {
            var flag = t.B[p];
            var nom = (int)BinaryPrimitives.ReadUInt32BigEndian(s[(p + 1)..]);
            p += 5;
            var cad = t.CadOff + nom;
            var fin = Array.IndexOf(t.B, (byte)0, cad);
            var nombre = Encoding.ASCII.GetString(t.B, cad, fin - cad);
            switch (flag & 0xF0)
            {
                // Only 0x50 columns take space in each row, at the accumulated offset. A 0x30
                // column keeps its value in the schema, so its bytes are skipped. Other flags
                // occupy nothing.
                case 0x50: t.Cols[nombre] = (flag & 15, fijo); fijo += Tam[flag & 15]; break;
                case 0x30: p += Tam[flag & 15]; break;
            }
        }
        return t;
    }

    static void Escribir(FileStream fs, Tabla t, int fila, string col, ulong v)
    {
        var (tipo, _) = t.Cols[col];
        var b = new byte[Tam[tipo]];
        switch (tipo)
        {
            // checked makes a value above uint.MaxValue throw instead of being truncated.
            case 4 or 5: BinaryPrimitives.WriteUInt32BigEndian(b, checked((uint)v)); break;
            case 6 or 7: BinaryPrimitives.WriteUInt64BigEndian(b, v); break;
            default: throw new InvalidDataException("tipo no soportado en " + col);
        }
        // This writes to the file only. B keeps the values loaded at read time, so Entero on this
        // Tabla still returns the old value.
        fs.Position = t.Pos(fila, col);
        fs.Write(b);
    }

    /// Offset y longitud del chunk TOC del CPK (cabecera de 16 bytes incluida).
    static (long off, long lon) ChunkToc(FileStream fs)
    {
        var tocOff = (long)Leer(fs, 16).Entero(0, "TocOffset");
        var c = new byte[16];
        fs.Position = tocOff;
        fs.ReadExactly(c);
        // The chunk size is little-endian at byte 8 of its 16-byte header, which is added back in.
        var len = 16 + (long)BinaryPrimitives.ReadUInt64LittleEndian(c.AsSpan(8));
        return (tocOff, len);
    }

    /// Huella SHA-256 del chunk TOC del CPK.
    public static string HuellaToc(string cpk)
    {
        using var fs = new FileStream(cpk, FileMode.Open, FileAccess.Read);
        var (off, len) = ChunkToc(fs);
        var b = new byte[len];
        fs.Position = off; fs.ReadExactly(b);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(b));
    }

    /// Archivos que en el juego no se usan (guion japonés de 3er año, textos
    /// CN/FR/JP/ZH): sus huecos sirven de espacio libre para los archivos que
    /// no caben en su sitio.
    static readonly Regex NoUsados = new(
        @"^(wrd_script/00[3-6]/|game_resident/game_resident_(CN|FR|JP|ZH)\.spc$)",
        RegexOptions.IgnoreCase);

    sealed record Region(long Pos, int Len, string Archivo, bool Delta = false);
    sealed record Deshacer(long TocPos, List<Region> Regiones, bool SinRespaldo = false,
        List<long[]>? Fijas = null);

    /// Aplica el parche de datos (sólo reescribe contenido y entradas del TOC).
    public static int Aplicar(string cpk, string datos, string carpetaDeshacer,
        ISet<string> sinRespaldo, Action<string> log)
    {
        bool huboSinRespaldo = false;
        // entradas de archivos escritos sin respaldo (fila, FileOffset y tamaño):
        // al restaurar el TOC se vuelven a sellar con estos valores
        var fijas = new List<long[]>();
        Directory.CreateDirectory(carpetaDeshacer);
        var regiones = new List<Region>();
        using var fs = new FileStream(cpk, FileMode.Open, FileAccess.ReadWrite);
        long tam0 = fs.Length;
        var t = Leer(fs, 16);
        long tocOff = (long)t.Entero(0, "TocOffset"), etocOff = (long)t.Entero(0, "EtocOffset");
        long tocLen = ChunkToc(fs).lon;
        var tocBak = new byte[tocLen];
        fs.Position = tocOff; fs.ReadExactly(tocBak);
        // The whole TOC chunk is saved before any write, so undo can overwrite every changed
        // entry.
        File.WriteAllBytes(Path.Combine(carpetaDeshacer, "toc.bin"), tocBak);
        var toc = Leer(fs, tocOff + 16);

        var entrada = (int f) =>
        {
            var dir = toc.Cadena(f, "DirName");
            var nom = toc.Cadena(f, "FileName");
            // FileOffset is relative to the TOC chunk start, so adding tocOff gives the absolute
            // position in the CPK.
            return (f, ruta: dir.Length > 0 ? dir + "/" + nom : nom,
                pos: tocOff + (long)toc.Entero(f, "FileOffset"), tam: (long)toc.Entero(f, "FileSize"));
        };
        var reg = Enumerable.Range(0, toc.NFilas).Select(entrada).ToList();
        var lista = reg.OrderBy(x => x.pos).ToList();
        var porRuta = reg.ToDictionary(x => x.ruta, StringComparer.OrdinalIgnoreCase);
        // huecos de los archivos no usados (entre su inicio y el del siguiente archivo)
        var libre = new List<long[]>();
        for (int i = 0; i < lista.Count; i++)
            if (NoUsados.IsMatch(lista[i].ruta))
                libre.Add(new long[] { lista[i].pos, i + 1 < lista.Count ? lista[i + 1].pos : etocOff, 0 });
        // hueco disponible de cada archivo
        var huecoDe = new Dictionary<int, long>();
        for (int i = 0; i < lista.Count; i++)
            huecoDe[lista[i].f] = (i + 1 < lista.Count ? lista[i + 1].pos : etocOff) - lista[i].pos;

        int aplicados = 0;
        var reubicados = new List<(int f, string ruta, long pos, byte[] datos)>();
        try
        {
        // Ordinal order keeps the region numbering the same across runs.
        foreach (var f in Directory.GetFiles(datos, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            var r = Path.GetRelativePath(datos, f).Replace('\\', '/');
            // An inverse file is handled together with its .pgdelta, never on its own.
            if (r.EndsWith(".pgdelta-inv", StringComparison.OrdinalIgnoreCase)) continue;
            // delta: la ruta del CPK lleva el sufijo .pgdelta
            var esDelta = r.EndsWith(".pgdelta", StringComparison.OrdinalIgnoreCase);
            if (esDelta) r = r[..^".pgdelta".Length];
            if (!porRuta.TryGetValue(r, out var x))
                throw new InvalidDataException(r + " no existe en el CPK");
            // A null result means the delta did not apply to the current original.
            byte[]? nuevo = Contenido(f, esDelta, x);
            if (nuevo is null)
                throw new InvalidDataException(r + " no coincide con el original; usa en Steam \"Verificar integridad de los archivos\" y vuelve a instalar");
            // The limit is the gap up to the next file, not FileSize, so a file may grow in place
            // into the padding that follows it.
            if (nuevo.Length > huecoDe[x.f])
            {
                // no entra en su sitio del CPK: se recoloca después en un hueco
                // libre y su FileOffset/FileSize se reescribe
                reubicados.Add((x.f, x.ruta, x.pos, nuevo));
                continue;
            }
            bool usarInv = esDelta && File.Exists(f + "-inv");
            if (usarInv)
            {
                // The tail region is saved before the inverse region. On undo, which runs in
                // reverse, the inverse is applied first to the nuevo.Length bytes, and then the
                // tail beyond the old size is put back.
                if (nuevo.Length > x.tam)
                {
                    // se respaldan los bytes que el archivo más largo pisa tras su fin
                    var antes = new byte[nuevo.Length - x.tam];
                    fs.Position = x.pos + x.tam;
                    fs.ReadExactly(antes);
                    var antNom = $"region-{regiones.Count:D4}.bin";
                    File.WriteAllBytes(Path.Combine(carpetaDeshacer, antNom), antes);
                    regiones.Add(new Region(x.pos + x.tam, antes.Length, antNom));
                }
                // inverso: al deshacer se aplica sobre los datos escritos para
                // recuperar el original
                var nomFich = $"inverso-{regiones.Count:D4}.pgdelta";
                File.Copy(f + "-inv", Path.Combine(carpetaDeshacer, nomFich), true);
                regiones.Add(new Region(x.pos, nuevo.Length, nomFich, true));
                // When the new data is shorter, zeros fill out the old size.
                var region = new byte[Math.Max(nuevo.Length, x.tam)];
                nuevo.CopyTo(region, 0);
                fs.Position = x.pos; fs.Write(region);
            }
            else
            {
                // The written span covers the larger of the new and old sizes, and any backup
                // covers that same span.
                EscribirRegion(x.pos, nuevo, (int)Math.Max(nuevo.Length, x.tam), !sinRespaldo.Contains(r));
            }
            // The sizes only ever grow. A shorter file keeps its old size and trails zeros.
            if (nuevo.Length > x.tam)
                CambiarTamano(x.f, nuevo.Length);
            if (!usarInv && sinRespaldo.Contains(r))
                fijas.Add(new long[] { x.f, x.pos - tocOff, Math.Max(nuevo.Length, x.tam) });
            aplicados++;
        }
        // los sitios de los reubicados también quedan libres; se marcan con 1
        // porque su contenido original siempre debe respaldarse
        foreach (var re in reubicados)
            libre.Add(new long[] { re.pos, re.pos + huecoDe[re.f], 1 });
        // se unen los huecos contiguos o solapados
        libre = libre.OrderBy(h => h[0]).Aggregate(new List<long[]>(), (l, h) =>
        {
            // Holes join when one ends at or after the next begins. ORing the flags means that if
            // any part must be backed up, the whole merged hole is.
            if (l.Count > 0 && l[^1][1] >= h[0])
            {
                l[^1][1] = Math.Max(l[^1][1], h[1]);
                l[^1][2] |= h[2];
            }
            else
                l.Add(new long[] { h[0], h[1], h[2] });
            return l;
        });
        // reubicados: de mayor a menor, cada uno en el hueco libre más pequeño
        // en el que cabe; su entrada se reescribe (FileOffset y FileSize/ExtractSize)
        foreach (var reubicado in reubicados.OrderByDescending(r => r.datos.Length))
        {
            var nuevo = reubicado.datos;
            // Best fit is used, with the largest files placed first. FirstOrDefault yields null
            // when no hole is big enough.
            var dest = libre.Where(h => h[1] - h[0] >= nuevo.Length).OrderBy(h => h[1] - h[0]).FirstOrDefault()
                ?? throw new InvalidDataException("no hay espacio libre para " + reubicado.ruta);
            long pos = dest[0];
            // Backup is forced when the hole was a relocated file's old slot.
            EscribirRegion(pos, nuevo, nuevo.Length, dest[2] == 1 || !sinRespaldo.Contains(reubicado.ruta));
            // Advance the hole start past the written data and round up to the next 2048-byte
            // boundary, so the next relocated file starts aligned. For example, pos 4096 and
            // length 3000 end at 7096, and the hole then starts at 8192.
            dest[0] = (pos + nuevo.Length + Align - 1) / Align * Align;
            Escribir(fs, toc, reubicado.f, "FileOffset", (ulong)(pos - tocOff));
            CambiarTamano(reubicado.f, nuevo.Length);
            if (dest[2] == 0 && sinRespaldo.Contains(reubicado.ruta))
                fijas.Add(new long[] { reubicado.f, pos - tocOff, nuevo.Length });
            aplicados++;
        }
        // Writing past the end would grow the file. Even then, finally still records what was
        // written.
        if (fs.Length != tam0) throw new InvalidOperationException("el tamaño del CPK ha cambiado");
        // true forces the data through to the disk, not just the OS cache.
        fs.Flush(true);
        }
        finally
        {
            // imprescindible aunque falle a mitad de proceso: el deshacer debe
            // reflejar exactamente lo ya escrito
            File.WriteAllText(Path.Combine(carpetaDeshacer, "deshacer.json"),
                JsonSerializer.Serialize(new Deshacer(tocOff, regiones,
                    huboSinRespaldo, fijas)));
        }
        log($"  espacio libre restante: {libre.Sum(h => h[1] - h[0]) / 1048576.0:F1} MB");
        return aplicados;

        byte[]? Contenido(string archivo, bool esDelta, (int f, string ruta, long pos, long tam) x)
        {
            if (!esDelta)
                return File.ReadAllBytes(archivo);
            var orig = new byte[x.tam];
            fs.Position = x.pos; fs.ReadExactly(orig);
            return Delta.Aplicar(orig, File.ReadAllBytes(archivo));
        }

        void EscribirRegion(long pos, byte[] datosNuevos, int longitud, bool respaldar)
        {
            if (respaldar)
            {
                var previo = new byte[longitud];
                fs.Position = pos; fs.ReadExactly(previo);
                // Numbering by Count keeps names unique and in write order.
                var nomReg = $"region-{regiones.Count:D4}.bin";
                File.WriteAllBytes(Path.Combine(carpetaDeshacer, nomReg), previo);
                regiones.Add(new Region(pos, longitud, nomReg));
            }
            else
                huboSinRespaldo = true;
            var bloque = new byte[longitud];
            datosNuevos.CopyTo(bloque, 0);
            fs.Position = pos; fs.Write(bloque);
        }

        void CambiarTamano(int fila, long tam)
        {
            Escribir(fs, toc, fila, "FileSize", (ulong)tam);
            Escribir(fs, toc, fila, "ExtractSize", (ulong)tam);
        }
    }

    /// Indica si el parche anterior escribió datos sin respaldo.
    public static bool TieneSinRespaldo(string carpetaDeshacer) =>
        JsonSerializer.Deserialize<Deshacer>(
            File.ReadAllText(Path.Combine(carpetaDeshacer, "deshacer.json")))!.SinRespaldo;

    /// Deshace: escribe los originales y el TOC de respaldo. Devuelve si todo
    /// quedó restaurado (no hubo datos escritos sin respaldo).
    public static bool Restaurar(string cpk, string carpetaDeshacer)
    {
        var d = JsonSerializer.Deserialize<Deshacer>(
            File.ReadAllText(Path.Combine(carpetaDeshacer, "deshacer.json")))!;
        using var fs = new FileStream(cpk, FileMode.Open, FileAccess.ReadWrite);
        // Regions are undone newest first, so where writes overlap (the tail saved before an
        // inverse region, or a relocation into another relocated file's slot) the bytes end up as
        // they were before the first write. If a mismatch throws here, the regions already handled
        // stay written.
        foreach (var r in d.Regiones.AsEnumerable().Reverse())
        {
            var a = File.ReadAllBytes(Path.Combine(carpetaDeshacer, r.Archivo));
            if (r.Delta)
            {
                // se aplica el inverso a los datos escritos para recuperar el original
                var orig = new byte[r.Len];
                fs.Position = r.Pos; fs.ReadExactly(orig);
                a = Delta.Aplicar(orig, a)
                    ?? throw new InvalidDataException("un archivo traducido ha cambiado; usa 'Verificar archivos' en Steam");
            }
            fs.Position = r.Pos; fs.Write(a);
        }
        // The TOC is restored after the data, so every FileOffset and size goes back to its
        // original value.
        fs.Position = d.TocPos;
        fs.Write(File.ReadAllBytes(Path.Combine(carpetaDeshacer, "toc.bin")));
        if (d.Fijas is { Count: > 0 })
        {
            // las entradas escritas sin respaldo conservan su posición y tamaño parcheados
            var t = Leer(fs, d.TocPos + 16);
            foreach (var f in d.Fijas)
            {
                Escribir(fs, t, (int)f[0], "FileOffset", (ulong)f[1]);
                Escribir(fs, t, (int)f[0], "FileSize", (ulong)f[2]);
                Escribir(fs, t, (int)f[0], "ExtractSize", (ulong)f[2]);
            }
        }
        fs.Flush(true);
        // Returns false when any region was written without a backup.
        return !d.SinRespaldo;
    }
}
