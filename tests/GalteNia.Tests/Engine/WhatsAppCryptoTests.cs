using System.IO.Compression;
using System.Security.Cryptography;
using GalteNia.Engine.WhatsApp;
using Microsoft.Data.Sqlite;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace GalteNia.Tests.Engine;

public class WhatsAppCryptoTests
{
    [Fact]
    public async Task ACrypt15BackupOpensWithItsKeyFileAndNotWithAnother()
    {
        var dir = EngineServices.TempDir();
        var plain = Path.Combine(dir, "msgstore.db");
        using (var c = new SqliteConnection($"Data Source={plain};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "CREATE TABLE message(text_data TEXT); INSERT INTO message VALUES ('hello from the backup');";
            cmd.ExecuteNonQuery();
        }
        var rootKey = RandomNumberGenerator.GetBytes(32);
        var keyFile = Path.Combine(dir, "encrypted_backup.key");
        // The phone's key file is a serialized byte array whose last 32 bytes are the key.
        File.WriteAllBytes(keyFile, [.. new byte[99], .. rootKey]);

        // crypt15: [header length][1][protobuf header: field 3 { field 1: 16-byte IV }], then the zlib-compressed
        // database under AES-256-GCM with the derived key, the tag, and an MD5 of everything before it.
        var iv = RandomNumberGenerator.GetBytes(16);
        // The length 20 covers only the protobuf: 0x1A (field 3, length-delimited) + 18 + 18
        // bytes. Those 18 are 0x0A (field 1) + 16 + the 16-byte IV. The lone 1 is not counted.
        byte[] header = [20, 1, 0x1A, 18, 0x0A, 16, .. iv];
        using var z = new MemoryStream();
        // The zlib stream must be disposed before z.ToArray() so its trailer is flushed. leaveOpen
        // keeps z readable afterwards.
        using (var deflate = new ZLibStream(z, CompressionLevel.Fastest, leaveOpen: true))
            deflate.Write(File.ReadAllBytes(plain));
        var gcm = new GcmBlockCipher(new AesEngine());
        // The AES key is derived from the root key rather than being the root key itself. The tag
        // is 128 bits.
        gcm.Init(true, new AeadParameters(new KeyParameter(WhatsAppKeys.DeriveCrypt15(rootKey)), 128, iv));
        var compressed = z.ToArray();
        // The output size includes the 16-byte tag after the ciphertext.
        var sealedBytes = new byte[gcm.GetOutputSize(compressed.Length)];
        // ProcessBytes returns how many bytes it wrote, so DoFinal appends the rest and the tag
        // after them.
        gcm.DoFinal(sealedBytes, gcm.ProcessBytes(compressed, 0, compressed.Length, sealedBytes, 0));
        byte[] body = [.. header, .. sealedBytes];
        var crypt = Path.Combine(dir, "msgstore.db.crypt15");
        // The MD5 covers the header, ciphertext and tag, and is appended last.
        File.WriteAllBytes(crypt, [.. body, .. MD5.HashData(body)]);

        var keys = WhatsAppKeys.FromFile(keyFile);
        Assert.True(keys.IsSuccess, keys.Error);
        var output = Path.Combine(dir, "out.db");
        var decrypted = await WhatsAppBackupCrypto.DecryptAsync(crypt, keys.Value, output);
        Assert.True(decrypted.IsSuccess, decrypted.Error);
        Assert.Equal("crypt15", decrypted.Value.Format);
        Assert.Equal(File.ReadAllBytes(plain), File.ReadAllBytes(output));

        // A random key opens nothing, so the GCM tag check fails and decryption must be refused.
        var wrong = WhatsAppKeys.FromText(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
        var refused = await WhatsAppBackupCrypto.DecryptAsync(crypt, wrong.Value, Path.Combine(dir, "wrong.db"));
        Assert.True(refused.IsFailure);
        Assert.Contains("does not open", refused.Error);
    }
}
