/*
 * Implements a one-use token handshake for encrypted requests. createToken issues a random
 * seven-digit number and remembers it. rsaEncrypt packs a token, a result key and extra values
 * into Base64 RSA blocks. rsaDecrypt recovers those values and consumes the token, throwing if the
 * token is not outstanding, so each token works once. encryptResult RC4-encrypts a reply with the
 * result key the client sent.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;

namespace MasterService
{
    /// <summary>
    /// This class manages all security aspects such encryption, validation, etc..
    /// </summary>
    public class CryptoManager
    {
        #region Member Variables

        private Hashtable m_asyncTokens;
        /// <summary>
        /// Outstanding tokens, keyed by boxed long values. rsaDecrypt looks them up as Int64, the
        /// same type, which a Hashtable needs for the keys to match.
        /// </summary>
        private Hashtable m_tokens;

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public CryptoManager()
        {
            m_asyncTokens = new Hashtable();
            m_tokens = Hashtable.Synchronized(m_asyncTokens);
        }


        /// <summary>
        /// Builds "token:resultKey,item1,item2..." and encrypts it block by block with the embedded
        /// public key. This layout is exactly what rsaDecrypt splits apart.
        /// </summary>
        public string  rsaEncrypt(string i_token, string i_resultKey, params Object[] list)
        {
            String inputString = i_token + ":" + i_resultKey;
            foreach (Object item in list)
            {
                inputString = inputString + "," + item.ToString();
            }

            int RSA_KEY_SIZE = 1024;
            string PUBLIC_KEY =
                "<RSAKeyValue>" +
                "<Modulus>4qbb7KQdL2/p6fOKMJVy4z+p/+yAtf+5lDuAdKqfe8VrxKH/IVqhhAVNenFzhD/SEup4t/MLLgVjZx8aJ4JLJwn2FIaJjYkleewPrZVFCvUehlBi4AonorqI0zZ6O6q3PuFDigrNSUycBO+AMsbpxRSFRX6Wzoe5hvFgsX1clMU=</Modulus>" +
                "<Exponent>AQAB</Exponent>" +
                "</RSAKeyValue>";

            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(RSA_KEY_SIZE);
            rsaCryptoServiceProvider.FromXmlString(PUBLIC_KEY);

            int blockSize = RSA_KEY_SIZE / 8; //128 indicates length in chars of data to be encrypted

            //convert data to bytes with UTF-8 encoding, as rsaDecrypt reads them
            Encoding encoding = Encoding.UTF8;
            byte[] dataToEncrypt = encoding.GetBytes(inputString);
            // Each block takes at most 128 - 42 = 86 plaintext bytes and encrypts to 128 bytes.
            int maxBlockSize = blockSize - 42; // fOAEP padding size

            int totalBytesToEncrypt = dataToEncrypt.Length;
            // Always processes one block more than the count of whole 86-byte chunks. E.g. 200
            // bytes gives blocks of 86, 86 and 28; exactly 172 bytes gives 86, 86 and an empty
            // third block.
            int numberOfBlocks = totalBytesToEncrypt / maxBlockSize;
            byte[] encryptedBytes = new byte[(numberOfBlocks + 1) * blockSize];
            //Process blocks of bytes to be encrypted as size = "blockSize" given by RSAKeyValue
            for (int intIndex = 0; intIndex <= numberOfBlocks; intIndex++)
            {
                byte[] bytesToEncrypt =
                    new byte[totalBytesToEncrypt - maxBlockSize * intIndex > maxBlockSize
                        ? maxBlockSize
                        : totalBytesToEncrypt - maxBlockSize * intIndex];
                Buffer.BlockCopy(dataToEncrypt, maxBlockSize * intIndex, bytesToEncrypt, 0, bytesToEncrypt.Length);
                byte[] encryptedBytesPart = rsaCryptoServiceProvider.Encrypt(bytesToEncrypt, false);
                Buffer.BlockCopy(encryptedBytesPart, 0, encryptedBytes, blockSize * intIndex, blockSize);
            }

            return Convert.ToBase64String(encryptedBytes);
        }

        /// <summary>
        /// Reverses rsaEncrypt with the private key read from the registry. It returns the
        /// comma-separated values, with element 0 replaced by the result key, or by null when none
        /// was sent. The token before the colon must be outstanding; it is removed, so a second
        /// call with the same payload throws.
        /// </summary>
        public string[] rsaDecrypt(string inputString)
        {
            ArrayList lstOutput = new ArrayList();

            int RSA_KEY_SIZE = 1024;
            // The private key is a setting of the host (SOFTWARE\VelveTra\Master rsaPrivateKey), kept out of the binary.
            string PRIVATE_KEY = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("VelveTra").OpenSubKey("Master").GetValue("rsaPrivateKey") as string;

            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(RSA_KEY_SIZE);
            rsaCryptoServiceProvider.FromXmlString(PRIVATE_KEY);

            byte[] encryptedData = Convert.FromBase64String(inputString);
            // Counts the 128-byte blocks; rsaEncrypt output is a multiple of 128 bytes, e.g. 384
            // bytes gives 3.
            int noBlocks = (encryptedData.Length + 2) / 128;
            int decryptedLength = encryptedData.Length;
            for (int j = 0; j < noBlocks; j++)
            {
                int chunkLength = Math.Min(128, decryptedLength);
                Byte[] chunk = new byte[chunkLength];
                for (int i = 0; i < chunkLength; i++)
                {
                    chunk[i] = encryptedData[j * 128 + i];
                }

                Byte[] decryptedBytes = rsaCryptoServiceProvider.Decrypt(chunk, false);
                lstOutput.AddRange(decryptedBytes);
                decryptedLength -= chunkLength;
            }

            byte[] outputBytes = lstOutput.ToArray(Type.GetType("System.Byte")) as byte[];
            string stringOutput = Encoding.GetEncoding("utf-8").GetString(outputBytes);

            // A value that itself contains a comma would be split into two elements here.
            string[] output = stringOutput.Split(new char[] { ',' });
            Int64 tokenKey;
            try
            {
                string[] tokenResult = output[0].Split(new char[] { ':' });
                String token = tokenResult[0];
                tokenKey = Convert.ToInt64(token);

                // E.g. "4821937:abc" yields result key "abc", while "4821937" alone leaves null in
                // element 0.
                if (tokenResult.Length == 2)
                {
                    // the client also has requested for resultKey  
                    output[0] = tokenResult[1];
                }
                else
                {
                    output[0] = null;
                    // the client has requested for a response but does not expect a 'resultKey'
                }
            }
            catch (Exception e)
            {
                String errorDetail = string.Format("inputString={0}\n{1}", inputString, e.Message);
                throw new Exception(errorDetail);
            }

            // The check and the removal happen under one lock, so only one of two concurrent calls
            // with the same token gets past this point.
            lock (m_tokens)
            {
                if (m_tokens.Contains(tokenKey))
                    m_tokens.Remove(tokenKey);
                else
                    throw new Exception("Token does not Exist");
            }

            return output;
        }


        /// <summary>
        /// Draws random values until one is not outstanding, stores it and returns it as a string.
        /// 1000000 + (x % 8999999) lies between 1000000 and 9998998, so every token has seven
        /// digits.
        /// </summary>
        public string createToken()
        {
            long newKey = 0;
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] randomBytes = new byte[4];
                // The lock covers both the check and the insert, so two callers cannot claim the
                // same number.
                lock (m_tokens)
                {
                    while (true)
                    {
                        random.GetBytes(randomBytes);
                        newKey = 1000000 + (BitConverter.ToUInt32(randomBytes, 0) % 8999999);
                        if (!m_tokens.Contains(newKey))
                            break;
                    }
                    m_tokens[newKey] = true;
                }
            }
            return newKey.ToString();
        }


        /// <summary>
        /// Returns null when the client sent no result key. Otherwise it RC4-encrypts the value
        /// with that key and Base64-encodes the ciphertext string's bytes in the system default
        /// encoding.
        /// </summary>
        public string encryptResult(string i_resultValue, string i_resultKey)
        {
            if (i_resultKey == null)
                return null;
            CryptoRC4.RC4Engine myEngine = new CryptoRC4.RC4Engine();
            myEngine.InClearText = i_resultValue;
            myEngine.EncryptionKey = i_resultKey;
            myEngine.Encrypt();

            byte[] buffer = System.Text.Encoding.Default.GetBytes(myEngine.CryptedText);
            return Convert.ToBase64String(buffer);
        }

    }

}
