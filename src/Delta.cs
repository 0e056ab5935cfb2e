using System.Security.Cryptography;
using System.Text;

namespace ParcheadorDRV3;

/// <summary>
/// Deltas PGD1: "PGD1" | SHA-256 del origen(32) | órdenes hasta el final.
/// 0x00 posición(8) longitud(4): copia esos bytes del origen; 0x01 longitud(4) bytes: los añade.
/// Enteros en el orden de la máquina (BitConverter), como en datos.ppk.
/// </summary>
internal static class Delta
{
    /// Construye el archivo; null si el delta se hizo para otro origen.
    public static byte[]? Aplicar(byte[] origen, byte[] delta)
    {
        if (delta.Length < 36 || Encoding.ASCII.GetString(delta, 0, 4) != "PGD1")
            throw new InvalidDataException("Delta no valido.");
        if (!SHA256.HashData(origen).AsSpan().SequenceEqual(delta.AsSpan(4, 32)))
            return null;
        using var salida = new MemoryStream();
        for (int p = 36; p < delta.Length;)
        {
            switch (delta[p++])
            {
                case 0:
                    salida.Write(origen, (int)BitConverter.ToInt64(delta, p), BitConverter.ToInt32(delta, p + 8));
                    p += 12;
                    break;
                case 1:
                    int n = BitConverter.ToInt32(delta, p);
                    salida.Write(delta, p + 4, n);
                    p += 4 + n;
                    break;
                default:
                    throw new InvalidDataException("Delta corrupto.");
            }
        }
        return salida.ToArray();
    }
}
