// Stand-in for .NET 8's AesGcm, which net48 lacks: it hands on to BouncyCastle's GCM. A tag that
// does not match throws CryptographicException, as .NET's does.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

internal sealed class AesGcm : IDisposable
{
    private readonly byte[] key;
    private readonly int tagSizeInBytes;

    /// <summary>
    /// Unlike .NET's AesGcm, this constructor checks neither key nor tag size, so a bad size is not
    /// rejected here.
    /// </summary>
    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        this.key = (byte[])key.Clone();
        this.tagSizeInBytes = tagSizeInBytes;
    }

    public void Encrypt(byte[] nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, byte[] associatedData)
    {
        var salida = Procesar(true, nonce, plaintext.ToArray(), associatedData);
        salida.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        salida.AsSpan(plaintext.Length).CopyTo(tag);
    }

    public void Decrypt(byte[] nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, byte[] associatedData)
    {
        var entrada = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(entrada);
        tag.CopyTo(entrada.AsSpan(ciphertext.Length));
        try { Procesar(false, nonce, entrada, associatedData).CopyTo(plaintext); }
        catch (InvalidCipherTextException e) { throw new CryptographicException(e.Message, e); }
    }

    private byte[] Procesar(bool cifrar, byte[] nonce, byte[] entrada, byte[] associatedData)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(cifrar, new AeadParameters(new KeyParameter(key), tagSizeInBytes * 8, nonce, associatedData));
        var salida = new byte[gcm.GetOutputSize(entrada.Length)];
        int n = gcm.ProcessBytes(entrada, 0, entrada.Length, salida, 0);
        gcm.DoFinal(salida, n);
        return salida;
    }

    public void Dispose() => Array.Clear(key, 0, key.Length);
}
