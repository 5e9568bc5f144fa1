using System;
using System.Collections;

namespace CryptoRC4
{
	/// <summary>
	/// Implementation of the RC4 encryption.
  /// This is ported from the original C code.
	/// </summary>
	public class RC4
	{				
    /// <summary>
    /// Both tables are static and rewritten on every call, which is why calculate holds a lock for
    /// its whole run.
    /// </summary>
    static private int[] sbox = new int[256];
    static private int[] mykey = new int[256];

    public RC4()
    { }

    static public string decrypt(string src, string key)
    {        
      // src must be hex with an even number of digits, optionally prefixed with 0x.
      ArrayList srcChars = hexToChars(src);
      ArrayList keyChars = strToChars(key);

      ArrayList decryptedChars = calculate(srcChars, keyChars);

      return charsToStr(decryptedChars);
    }

    static public string encrypt(string src, string key)
    {
      ArrayList srcChars = strToChars(src);
      ArrayList keyChars = strToChars(key);

      ArrayList encryptedChars = calculate(srcChars, keyChars);

      return charsToHex(encryptedChars);
    }

    static private ArrayList hexToChars(string hex)
    {
      ArrayList chars = new ArrayList();

      // An odd digit count makes Substring throw on the last pair, and a non-hex pair makes
      // int.Parse throw.
      for (int i = hex.StartsWith("0x")? 2: 0; i < hex.Length; i += 2)
      {
        string strHex = hex.Substring(i, 2);
        
        int intHex = int.Parse(strHex, System.Globalization.NumberStyles.HexNumber);

        chars.Add((byte)intHex);
      }

      return chars;
    }

    static public string charsToHex(ArrayList chars)
    {
      string hex = "";

      ArrayList myHex = new ArrayList(new String[] {"0","1","2","3","4","5","6","7","8","9","a","b","c","d","e","f"});

      // Items are unboxed as int, so this fits calculate's output, not the bytes from strToChars.
      // For example, 0x3c becomes "3c".
      for (int i = 0; i < chars.Count; i++)
        hex += String.Format("{0}{1}", myHex[((int)chars[i]) >> 4], myHex[((int)chars[i]) & 0xf]);

      return hex;
    }

    static private ArrayList strToChars(string str)
    {
      ArrayList chars = new ArrayList();

      foreach (byte b in System.Text.Encoding.UTF8.GetBytes(str))
        chars.Add(b);
      
      return chars;
    }

    static private string charsToStr(ArrayList chars)
    {
      byte[] bytes = new byte[chars.Count];

      // The boxed value is an int, so it must be unboxed as int before narrowing to byte.
      for (int i = 0; i < chars.Count; i++)
        bytes[i] = (byte)(int)(chars[i]);

      return System.Text.Encoding.UTF8.GetString(bytes);
    }

    // The logic is obfuscated a bit by the fact that it works on both 
    // encryption and decryption at the same time.
    static private ArrayList calculate(ArrayList plaintxt, ArrayList psw)
    {
      // One key schedule at a time: sbox and mykey are shared by every request.
      lock (sbox)
      {
      initialize(psw);

      int keystreambyte;

      int i = 0, j = 0, n, m, t, x;

      ArrayList chars = new ArrayList();

      for (n = 0; n < plaintxt.Count; n++)
      {
        i = (i + 1) % 256;
        j = (j + sbox[i]) % 256;

        // S[i] <-> S[j]
        t = sbox[i];
        sbox[i] = sbox[j];
        sbox[j] = t;

        m = (sbox[i] + sbox[j]) % 256;
        keystreambyte = sbox[m];
        // Input items must be boxed bytes, as hexToChars and strToChars both produce.
        x = ((byte)plaintxt[n]) ^ keystreambyte;

        chars.Add(x);
      } // for

      return chars;
      }
    } // calculate

    static private void initialize(ArrayList pwd)
    {
      int t = 0, i;
      int len = pwd.Count;

      do
      {
        // Repeats the key to fill 256 slots. For example, key bytes {1,2} give 1,2,1,2,... An
        // empty key divides by zero. t ends at 256, which acts as 0 in the modulo below.
        mykey[t] = (byte)pwd[t++ % len];
      } while (t < 256);

      for (int u=0; u <= 255; u++)
        sbox[u] = u;

      for (int jj = 0; jj <= 255; jj++)
      {
        t = (t + sbox[jj] + mykey[jj]) % 256;
        i = sbox[jj];
        sbox[jj] = sbox[t];
        sbox[t] = i;
      }
    } // initialize(pwd)      
	}
}
