/*
 * Encrypts bytes into one self-contained blob and back. The blob holds a 16-byte salt, a 12-byte
 * nonce and a 16-byte tag, followed by cipher text as long as the plain text, so 10 plain bytes
 * give 54. Decrypt slices the blob at the same offsets, so both methods must keep this layout.
 */
using System.Security.Cryptography;

namespace KubeOps.Kosi.KosiLib;

/// <summary>
/// Encrypted value files: salt, nonce, tag and AES-GCM cipher text, the key derived from the password by PBKDF2.
/// </summary>
public static class Crypto
{
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int Iterations = 100_000;

    public static byte[] Encrypt(byte[] plain, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[plain.Length];
        using var aes = new AesGcm(Key(password, salt), TagSize);
        aes.Encrypt(nonce, plain, cipher, tag);
        return [.. salt, .. nonce, .. tag, .. cipher];
    }

    public static byte[] Decrypt(byte[] data, string password)
    {
        var head = SaltSize + NonceSize + TagSize;
        // Data shorter than the 44-byte head cannot hold the salt, nonce and tag.
        if (data.Length < head)
        {
            throw new AppException(1000, "Decryption failed: the file is no encrypted value file.");
        }

        var plain = new byte[data.Length - head];
        using var aes = new AesGcm(Key(password, data[..SaltSize]), TagSize);
        try
        {
            aes.Decrypt(data[SaltSize..(SaltSize + NonceSize)], data[head..], data[(SaltSize + NonceSize)..head], plain);
        }
        catch (AuthenticationTagMismatchException)
        {
            // A wrong password and altered bytes both fail the tag check, so this message cannot
            // tell the two apart.
            throw new AppException(1000, "Decryption failed: wrong password or damaged file.");
        }

        return plain;
    }

    private static byte[] Key(string password, byte[] salt)
    {
        // A null password is treated as empty; the 32-byte key selects AES-256.
        return Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, salt, Iterations, HashAlgorithmName.SHA256, 32);
    }
}
