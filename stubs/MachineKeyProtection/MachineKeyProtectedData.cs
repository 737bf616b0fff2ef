// Stand-in for Windows DPAPI (ProtectedData, machine scope) on machines that have none.
// It really encrypts: AES-GCM with a random 256-bit key that is made once and kept in a file on
// this machine. Values protected by real DPAPI cannot be read here, nor the reverse.
using System.Security.Cryptography;

namespace BackupAgent.Stubs;

public static class MachineKeyProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] data, string keyFile)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + data.Length + TagSize];
        using var aes = new AesGcm(LoadOrCreateKey(keyFile), TagSize);
        aes.Encrypt(nonce, data, output.AsSpan(NonceSize, data.Length), output.AsSpan(NonceSize + data.Length));
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] data, string keyFile)
    {
        if (data.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The protected data is too short.");
        }

        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(LoadOrCreateKey(keyFile), TagSize);
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize, plain.Length), data.AsSpan(NonceSize + plain.Length), plain);
        return plain;
    }

    private static byte[] LoadOrCreateKey(string keyFile)
    {
        if (!File.Exists(keyFile))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(keyFile)!);
            try
            {
                using var stream = new FileStream(keyFile, FileMode.CreateNew, FileAccess.Write);
                stream.Write(RandomNumberGenerator.GetBytes(32));
            }
            catch (IOException) when (File.Exists(keyFile))
            {
                // Another process made the key first; use that one.
            }
        }

        return File.ReadAllBytes(keyFile);
    }
}
