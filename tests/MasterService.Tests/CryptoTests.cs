using System;
using CryptoRC4;
using MasterService;
using Xunit;

public class CryptoTests
{
    [Fact]
    public void Rc4RoundTripsTheVerificationParamsThroughHex()
    {
        // As sendEmailVerification makes the link and AccountVerification reads it.
        RC4Engine rc4 = new RC4Engine { InClearText = "42,someone@mail.example", EncryptionKey = "RC4_KEY_PLACEHOLDER" };
        rc4.Encrypt();
        Assert.NotEqual(rc4.InClearText, rc4.CryptedText);
        // One character comes out for each character in.
        Assert.Equal(rc4.InClearText.Length, rc4.CryptedText.Length);
        byte[] bytes = System.Text.Encoding.Default.GetBytes(rc4.CryptedText);

        // Decrypt must get back the very same string once the cipher text has gone to bytes in
        // Encoding.Default and back.
        RC4Engine back = new RC4Engine { CryptedText = System.Text.Encoding.Default.GetString(bytes), EncryptionKey = "RC4_KEY_PLACEHOLDER" };
        back.Decrypt();
        Assert.Equal("42,someone@mail.example", back.InClearText);

        RC4Engine wrongKey = new RC4Engine { CryptedText = rc4.CryptedText, EncryptionKey = "another key" };
        wrongKey.Decrypt();
        Assert.NotEqual("42,someone@mail.example", wrongKey.InClearText);

        // Beyond one byte a char is kept whole.
        RC4Engine wide = new RC4Engine { InClearText = "42,\u05d3\u05df@mail.example", EncryptionKey = "RC4_KEY_PLACEHOLDER" };
        wide.Encrypt();
        RC4Engine wideBack = new RC4Engine { CryptedText = wide.CryptedText, EncryptionKey = "RC4_KEY_PLACEHOLDER" };
        wideBack.Decrypt();
        Assert.Equal("42,\u05d3\u05df@mail.example", wideBack.InClearText);
    }

    [Fact]
    public void Rc4GivesEachOfManyRequestsAtOnceItsOwnResult()
    {
        CryptoManager crypto = new CryptoManager();
        string[] results = new string[64];
        // One CryptoManager is shared by 64 parallel calls with long inputs. Each result must
        // equal a sequential call on the same input, so no cipher state may carry across calls.
        System.Threading.Tasks.Parallel.For(0, results.Length, i => results[i] = crypto.encryptResult(new string('v', 2000) + i, "key" + i));
        for (int i = 0; i < results.Length; i++)
            Assert.Equal(crypto.encryptResult(new string('v', 2000) + i, "key" + i), results[i]);
    }

    [Fact]
    public void RsaDecryptReadsWhatRsaEncryptMadeOnceForItsToken()
    {
        CryptoManager crypto = new CryptoManager();
        string token = crypto.createToken();
        string longText = new string('x', 200);
        string data = crypto.rsaEncrypt(token, "resultKey", "user@mail.example", "secret", longText, 7);

        string[] result = crypto.rsaDecrypt(data);
        // Every field comes back as a string in the order given, the int included.
        Assert.Equal(new[] { "resultKey", "user@mail.example", "secret", longText, "7" }, result);

        // A token is used up by its first decrypt, and a second read of the same data throws.
        Exception reused = Assert.Throws<Exception>(() => crypto.rsaDecrypt(data));
        Assert.Equal("Token does not Exist", reused.Message);
    }

    [Fact]
    public void RsaDecryptRefusesATokenItDidNotCreate()
    {
        CryptoManager crypto = new CryptoManager();
        // The seven digits are shaped like a token but were never issued by createToken.
        string data = crypto.rsaEncrypt("1234567", "key", "user");
        Assert.Throws<Exception>(() => crypto.rsaDecrypt(data));
    }

    [Fact]
    public void EncryptResultIsRc4WithTheResultKeyInBase64()
    {
        CryptoManager crypto = new CryptoManager();
        // A null result key gives null rather than an encrypted value.
        Assert.Null(crypto.encryptResult("token", null));
        string result = crypto.encryptResult("adnet-token", "resultKey");
        // The result is Base64 of the cipher text's Encoding.Default bytes, keyed by the result
        // key.
        RC4Engine rc4 = new RC4Engine { CryptedText = System.Text.Encoding.Default.GetString(Convert.FromBase64String(result)), EncryptionKey = "resultKey" };
        rc4.Decrypt();
        Assert.Equal("adnet-token", rc4.InClearText);
    }
}
