/*
 * Packs every file under a folder into one encrypted package and unpacks it again. Empaquetar
 * turns each file into a record (2-byte path length, UTF-8 relative path, 8-byte size, contents)
 * and feeds it through Poner into a fixed buffer, which Volcar seals as a numbered AES-GCM chunk.
 * Extraer checks the header, and Siguiente then decrypts the chunks in order, while Leer pulls
 * record fields that may span chunk boundaries. Both sides derive the key from the stored salt and
 * tie each chunk to its counter n through the nonce and the AAD, so the chunks must be read in the
 * order they were written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ParcheadorDRV3;

/// <summary>
/// Contenedor cifrado de los datos de las traducciones.
/// Formato PPK1: sal(16) | prefijo(8) | bloques. Cada bloque cifra hasta 4 MB
/// con AES-256-GCM; longitud(4, bit alto = último bloque) | cifrado | tag(16).
/// Nonce = prefijo(8) + contador(4); AAD = índice(4) + bandera(1).
/// </summary>
internal static class Ppk
{
    public const string Nombre = "datos.ppk";
    private static readonly byte[] Magia = Encoding.ASCII.GetBytes("PPK1");
    /// <summary>
    /// The 4 MiB limit (4,194,304 bytes) fits in the 31 low bits of a chunk header, and Extraer
    /// rejects any larger length.
    /// </summary>
    private const int Trozo = 4 * 1024 * 1024;
    private const int Vueltas = 300_000;

    private static byte[] Frase()
    {
        byte[][] partes =
        {
            new byte[] { 0, 0, 0, 0, 0, 0 }, new byte[] { 0, 0, 0, 0, 0, 0, 0 },
            new byte[] { 0, 0, 0, 0, 0, 0 }, new byte[] { 0, 0, 0, 0, 0, 0, 0 },
        };
        byte[] k = { 0, 0, 0, 0, 0, 0, 0 };
        var f = new List<byte>();
        int g = 0;
        foreach (byte[] p in partes)
        {
            for (int i = 0; i < p.Length; i++)
                f.Add((byte)(p[i] ^ k[(i + g++) % k.Length] ^ (byte)(g * 7)));
        }
        return f.ToArray();
    }

    /// <summary>
    /// The 32-byte output gives an AES-256 key, and the random salt stored in each package gives
    /// each package its own key.
    /// </summary>
    private static byte[] Clave(byte[] sal) =>
        Rfc2898DeriveBytes.Pbkdf2(Frase(), sal, Vueltas, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// The random 8-byte prefix comes first, followed by the big-endian counter, so chunk n=1 ends
    /// in 00 00 00 01 and no nonce repeats inside a package.
    /// </summary>
    private static byte[] NonceDe(byte[] prefijo, uint n)
    {
        var v = new byte[12];
        Buffer.BlockCopy(prefijo, 0, v, 0, 8);
        v[8] = (byte)(n >> 24); v[9] = (byte)(n >> 16); v[10] = (byte)(n >> 8); v[11] = (byte)n;
        return v;
    }

    /// <summary>
    /// Binding the index and the final flag into the tag means a moved chunk or a flipped header
    /// bit fails decryption.
    /// </summary>
    private static byte[] AadDe(uint n, bool ultimo) =>
        new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n, (byte)(ultimo ? 1 : 0) };

    public static void Empaquetar(string carpeta, string salida)
    {
        var sal = RandomNumberGenerator.GetBytes(16);
        var prefijo = RandomNumberGenerator.GetBytes(8);
        using var key = new AesGcm(Clave(sal), 16);
        using var fs = new FileStream(salida, FileMode.Create, FileAccess.Write);
        fs.Write(Magia);
        fs.Write(sal);
        fs.Write(prefijo);
        var buf = new byte[Trozo];   // bloque en curso
        int lleno = 0;
        uint n = 0;
        // The filled part of buf is encrypted and the chunk is written as header, ciphertext and
        // tag, with bit 31 of the header marking the last chunk. For example, a final chunk of
        // 1000 bytes gets the header 0x800003E8.
        void Volcar(bool ultimo)
        {
            var nonce = NonceDe(prefijo, n);
            var cif = new byte[lleno];
            var tag = new byte[16];
            key.Encrypt(nonce, buf.AsSpan(0, lleno), cif, tag, AadDe(n, ultimo));
            uint cabecera = (uint)lleno | (ultimo ? 0x8000_0000 : 0);
            fs.Write(BitConverter.GetBytes(cabecera));
            fs.Write(cif);
            fs.Write(tag);
            n++;
            lleno = 0;
        }
        void Poner(ReadOnlySpan<byte> t)
        {
            while (t.Length > 0)
            {
                // Input is copied only up to the free space in buf. A full buffer is flushed as
                // non-final, so data that is an exact multiple of 4 MiB ends with an empty final
                // chunk.
                int k = Math.Min(t.Length, Trozo - lleno);
                t[..k].CopyTo(buf.AsSpan(lleno));
                lleno += k;
                t = t[k..];
                if (lleno == Trozo) Volcar(false);
            }
        }
        // Ordinal sorting makes the record order the same on every run.
        var entradas = Directory.GetFiles(carpeta, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal);
        var buffer = new byte[Trozo];
        foreach (var archivo in entradas)
        {
            var rel = Path.GetRelativePath(carpeta, archivo).Replace('\\', '/');
            var ruta = Encoding.UTF8.GetBytes(rel);
            var info = new FileInfo(archivo);
            // Lengths go through BitConverter, so they use the machine's byte order, unlike the
            // big-endian nonce and AAD.
            Poner(BitConverter.GetBytes((ushort)ruta.Length));
            Poner(ruta);
            Poner(BitConverter.GetBytes((ulong)info.Length));
            using var origen = File.OpenRead(archivo);
            int leidos;
            while ((leidos = origen.Read(buffer, 0, buffer.Length)) > 0)
                Poner(buffer.AsSpan(0, leidos));
        }
        // A final chunk is always written, even an empty one, so the reader has a flag that ends
        // its loop.
        Volcar(true);  // bloque final (posiblemente vacío)
    }

    public static void Extraer(string ppk, string destino)
    {
        using var fs = new FileStream(ppk, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        // The 28 bytes are the 4 magic bytes, the 16-byte salt and the 8-byte prefix.
        var cabecera = new byte[28];
        if (fs.Read(cabecera) != 28 || !cabecera.AsSpan(0, 4).SequenceEqual(Magia))
            throw new InvalidDataException("Archivo de datos no valido.");
        var sal = cabecera.AsSpan(4, 16).ToArray();
        var prefijo = cabecera.AsSpan(20, 8).ToArray();
        using var key = new AesGcm(Clave(sal), 16);
        var cif = new byte[Trozo];
        var claro = new byte[Trozo];
        var tag = new byte[16];
        var lenb = new byte[4];
        uint n = 0;
        bool terminado = false;
        // Lectura continua por bloques; cada bloque trae su propia autenticación.
        int pos = 0, disp = 0;
        // Each call loads and authenticates the next chunk into claro and resets pos and disp. It
        // returns false once the final chunk has been consumed.
        bool Siguiente()
        {
            if (terminado) return false;
            if (fs.Read(lenb) != 4) throw new InvalidDataException("Archivo de datos cortado.");
            uint cab = BitConverter.ToUInt32(lenb);
            bool ultimo = (cab & 0x8000_0000) != 0;
            int k = (int)(cab & 0x7fff_ffff);
            if (k > Trozo) throw new InvalidDataException("Archivo de datos corrupto.");
            fs.ReadExactly(cif, 0, k);
            fs.ReadExactly(tag);
            try { key.Decrypt(NonceDe(prefijo, n), cif.AsSpan(0, k), tag, claro.AsSpan(0, k), AadDe(n, ultimo)); }
            catch (CryptographicException) { throw new InvalidDataException("Archivo de datos alterado o corrupto."); }
            n++; pos = 0; disp = k; terminado = ultimo;
            return true;
        }
        // Reads can cross chunk boundaries. If the package runs out in the middle of a record, the
        // call throws instead of returning partial data.
        void Leer(Span<byte> t)
        {
            while (t.Length > 0)
            {
                if (disp == 0 && !Siguiente()) throw new InvalidDataException("Archivo de datos incompleto.");
                int k = Math.Min(t.Length, disp);
                claro.AsSpan(pos, k).CopyTo(t);
                pos += k; disp -= k; t = t[k..];
            }
        }
        Directory.CreateDirectory(destino);
        // The trailing separator stops a sibling folder such as "dest2" from passing the prefix
        // check for "dest".
        var baseFull = Path.GetFullPath(destino) + Path.DirectorySeparatorChar;
        // The first chunk is loaded before the loop, so a package holding only an empty final
        // chunk leaves disp at 0 with terminado set, and the loop ends at once.
        Siguiente();
        var meta = new byte[8];
        while (disp > 0 || !terminado && Siguiente())
        {
            // This exits when a newly loaded chunk is empty, as happens with the empty final
            // chunk.
            if (disp == 0) break;
            Leer(meta.AsSpan(0, 2));
            // meta is reused, first its first 2 bytes for the path length and then all 8 bytes for
            // the file size.
            var rutaBytes = new byte[BitConverter.ToUInt16(meta)];
            Leer(rutaBytes);
            Leer(meta);
            long largo = (long)BitConverter.ToUInt64(meta);
            var rel = Encoding.UTF8.GetString(rutaBytes);
            var dest = Path.GetFullPath(Path.Combine(destino, rel));
            if (!dest.StartsWith(baseFull, StringComparison.Ordinal)) // anti path-traversal
                throw new InvalidDataException("Ruta no valida en los datos.");
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            using var salida = new FileStream(dest, FileMode.Create, FileAccess.Write);
            var bufer = new byte[1 << 20];
            // Contents are copied in 1 MiB pieces until the declared size is used up.
            while (largo > 0)
            {
                int k = (int)Math.Min(largo, bufer.Length);
                Leer(bufer.AsSpan(0, k));
                salida.Write(bufer, 0, k);
                largo -= k;
            }
        }
    }
}
