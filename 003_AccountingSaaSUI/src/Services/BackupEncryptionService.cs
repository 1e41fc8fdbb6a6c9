/*
 * Encrypts and decrypts backup byte arrays with AES-256-GCM under a caller-supplied 64-character
 * hex key. The output is the 4-byte ZBEN marker, a version byte, a 12-byte nonce, the ciphertext
 * and a 16-byte tag. EncryptWithKey writes that layout, and DecryptWithKey checks the marker and
 * version before splitting the rest by fixed offsets, so both rely on the same size constants.
 * IsEncrypted and GetFormatVersion look only at the first five bytes and never use a key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AccountingSaaS.UI.Services;

/// <summary>
/// バックアップデータの暗号化/復号化サービス
/// AES-256-GCM を使用して機密性と完全性を保証
/// </summary>
public class BackupEncryptionService
{
    // マジックバイト: ZBEN (平文バックアップと識別)
    private static readonly byte[] MagicBytes = Encoding.ASCII.GetBytes("ZBEN");
    
    // AES-GCM パラメータ
    private const int KeySizeBytes = 32;  // 256 bits
    private const int IvSize = 12;         // 96 bits (GCM推奨)
    private const int TagSize = 16;        // 128 bits

    // 暗号化データのバージョン（将来の互換性確保）
    private const byte FormatVersion = 2;

    /// <summary>
    /// データを暗号化
    /// フォーマット: [Magic(4)] [Version(1)] [IV(12)] [Ciphertext] [GCM Tag(16)]
    /// </summary>
    public byte[] EncryptWithKey(byte[] plainData, string hexKey)
    {
        if (plainData == null || plainData.Length == 0)
            throw new ArgumentException("Data to encrypt cannot be null or empty", nameof(plainData));

        if (string.IsNullOrEmpty(hexKey) || hexKey.Length != 64)
            throw new ArgumentException("Encryption key must be 64 hex characters (256 bits)", nameof(hexKey));

        var key = HexToBytes(hexKey);
        // A fresh random 12-byte nonce is drawn on each call, because GCM must not reuse a nonce
        // under the same key; it is written into the output so decryption can recover it.
        var iv = RandomNumberGenerator.GetBytes(IvSize);

        using var aesGcm = new AesGcm(key, TagSize);
        
        // GCM adds no padding, so the ciphertext is exactly as long as the input; the tag comes
        // out separately and is appended last.
        var cipherBytes = new byte[plainData.Length];
        var tagBytes = new byte[TagSize];
        
        aesGcm.Encrypt(iv, plainData, cipherBytes, tagBytes);

        // 結果フォーマット: [Magic(4)] [Version(1)] [IV(12)] [Ciphertext] [GCM Tag(16)]
        using var stream = new MemoryStream();
        stream.Write(MagicBytes);
        stream.WriteByte(FormatVersion);
        stream.Write(iv);
        stream.Write(cipherBytes);
        stream.Write(tagBytes);

        return stream.ToArray();
    }

    /// <summary>
    /// 暗号化されたデータを復号化
    /// </summary>
    public byte[] DecryptWithKey(byte[] encryptedData, string hexKey)
    {
        if (encryptedData == null || encryptedData.Length == 0)
            throw new ArgumentException("Encrypted data cannot be null or empty", nameof(encryptedData));

        if (string.IsNullOrEmpty(hexKey) || hexKey.Length != 64)
            throw new ArgumentException("Encryption key must be 64 hex characters (256 bits)", nameof(hexKey));

        // 最小データ長チェック: Magic(4) + Version(1) + IV(12) + Tag(16) = 33 bytes
        var minLength = MagicBytes.Length + 1 + IvSize + TagSize;
        // Anything under 33 bytes cannot hold the header and tag; a 33-byte input passes this
        // check and leaves an empty ciphertext.
        if (encryptedData.Length < minLength)
            throw new InvalidOperationException("Encrypted data is too short to be valid");

        using var stream = new MemoryStream(encryptedData);
        using var reader = new BinaryReader(stream);

        // Magicバイトを検証
        var magic = reader.ReadBytes(MagicBytes.Length);
        for (int i = 0; i < MagicBytes.Length; i++)
        {
            if (magic[i] != MagicBytes[i])
                throw new InvalidOperationException("Invalid encrypted data format (magic bytes mismatch)");
        }

        // フォーマットバージョンを検証
        var version = reader.ReadByte();
        if (version != FormatVersion)
            throw new InvalidOperationException($"Unsupported encryption format version: {version}. This backup may have been created with a different encryption method.");

        var iv = reader.ReadBytes(IvSize);
        // Everything between the nonce and the trailing tag is ciphertext: a 50-byte input gives
        // 50 - 4 - 1 - 12 - 16 = 17 bytes.
        var cipherLength = encryptedData.Length - MagicBytes.Length - 1 - IvSize - TagSize;
        var cipherBytes = reader.ReadBytes(cipherLength);
        var tagBytes = reader.ReadBytes(TagSize);

        var key = HexToBytes(hexKey);
        
        using var aesGcm = new AesGcm(key, TagSize);
        
        var plainBytes = new byte[cipherBytes.Length];

        try
        {
            // A wrong key and altered bytes both show up as a tag mismatch, so the rethrown error
            // cannot tell the two apart.
            aesGcm.Decrypt(iv, cipherBytes, tagBytes, plainBytes);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new InvalidOperationException("復号化失敗: データが改ざんされているか、暗号化キーが一致しません");
        }

        return plainBytes;
    }

    /// <summary>
    /// データが暗号化されているかを判定
    /// </summary>
    public bool IsEncrypted(byte[] data)
    {
        if (data == null || data.Length < MagicBytes.Length + 1)
            return false;

        for (int i = 0; i < MagicBytes.Length; i++)
        {
            if (data[i] != MagicBytes[i])
                return false;
        }

        var version = data[MagicBytes.Length];
        // Any nonzero version byte passes, so data carrying another version still counts as
        // encrypted even though DecryptWithKey accepts only version 2.
        return version >= 1 && version <= 255;
    }

    /// <summary>
    /// 暗号化データのバージョンを取得
    /// </summary>
    public byte GetFormatVersion(byte[] data)
    {
        // Returns 0 when there is no version byte to read; EncryptWithKey never writes 0.
        if (data == null || data.Length < MagicBytes.Length + 1)
            return 0;

        return data[MagicBytes.Length];
    }

    private static byte[] HexToBytes(string hex)
    {
        var bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            // Each pair of characters becomes one byte, so a 64-character key gives 32 bytes;
            // Convert.ToByte throws FormatException on any non-hex character.
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }
        return bytes;
    }
}
