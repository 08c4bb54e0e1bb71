/*
 * Groups standalone helpers that read a hardware device ID through a kernel I/O control, compute a
 * salted SHA-1 digest, encrypt with Rijndael under fixed keys and draw a small random number. Each
 * crypto helper builds its own provider on every call, and the helpers share no state. Encrypt and
 * Decrypt round-trip only when both are given the same key index.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;

using System.Data;
using System.Data.SqlServerCe;
using Microsoft.Win32;

namespace WellaTec
{
 class Utility
 {
  /// <summary>
  /// Platform invoke into the Windows CE kernel; the reply is written into OutputBuffer, and its
  /// length is reported through BytesReturned.
  /// </summary>
  [DllImport("coredll.dll")]
  extern static private bool
  KernelIoControl(
      int IoControlCode,
      IntPtr InputBuffer,
      int InputBufferSize,
      byte[] OutputBuffer,
      int OutputBufferSize,
      ref int BytesReturned
  );

  private static int FILE_DEVICE_HAL = 0x101;
  private static int FILE_ANY_ACCESS = 0;
  private static int METHOD_BUFFERED = 0;

  /// <summary>
  /// Packed like the CTL_CODE macro: (0x101 &lt;&lt; 16) | (0 &lt;&lt; 14) | (21 &lt;&lt; 2) | 0 =
  /// 0x01010000 | 0x54 = 0x01010054.
  /// </summary>
  private static int IOCTL_HAL_GET_DEVICEID = ((FILE_DEVICE_HAL) << 16) | ((FILE_ANY_ACCESS) << 14) | ((21) << 2) | (METHOD_BUFFERED);

  public static string GetDeviceID()
  {
   // calculate the buffer size

   byte[] outbuff = new byte[4 * 64];
   int buffsize = outbuff.Length;
   int bytesret = 0;

   // call KernelIoControl
   bool retval = KernelIoControl(
       IOCTL_HAL_GET_DEVICEID,
       IntPtr.Zero, 0,
       outbuff, buffsize,
       ref bytesret);

   // A 256-byte buffer is offered; when the kernel call reports failure the method returns null
   // instead of an ID.
   if (!retval) return null; // check for failure

   // parse the buffer returned from the call
   int idOffset = System.BitConverter.ToInt32(outbuff, 4);
   // The reply starts with 32-bit fields. Those at bytes 4, 12 and 16 give the offset of the first
   // ID block, then the offset and the length of the second, all counted from the start of the
   // buffer.
   int prefixOffset = System.BitConverter.ToInt32(outbuff, 12);
   int prefixSize = System.BitConverter.ToInt32(outbuff, 16);

   StringBuilder deviceID = new StringBuilder();
   // The first block is printed in GUID-like groups, for example 0x12345678, 1, 2, 3 give
   // "12345678-0001-0002-0003-". Int16 values print as four hex digits even when they are
   // negative.
   deviceID.Append(String.Format("{0:X8}-{1:X4}-{2:X4}-{3:X4}-",
       System.BitConverter.ToInt32(outbuff, idOffset + 0),
       System.BitConverter.ToInt16(outbuff, idOffset + 4),
       System.BitConverter.ToInt16(outbuff, idOffset + 6),
       System.BitConverter.ToInt16(outbuff, idOffset + 8)));

   // Each byte of the second block adds two hex digits, so a 16-byte block adds 32 characters
   // after the 24-character prefix.
   for (int i = prefixOffset; i < prefixOffset + prefixSize; ++i)
   {
    deviceID.Append(String.Format("{0:X2}", outbuff[i]));
   }

   return deviceID.ToString();
  }

  public static string Hash(string text)
  {
   // A fixed suffix is appended before hashing, so equal inputs always give equal digests.
   text = text+"HASH_SALT_PLACEHOLDER";
   // get the text as a byte array

   System.Security.Cryptography.SHA1CryptoServiceProvider sha1 = null;
   byte[] bytes;
   byte[] hash;

   sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
   bytes = System.Text.Encoding.UTF8.GetBytes(text);

   // do the hash
   hash = sha1.ComputeHash(bytes);
   sha1.Clear(); // clear the provider

   // return the hash in base64 string format this way it can be sent over the internet easier
   return Convert.ToBase64String(hash);
  }

  public static string GenIndex(string pageId, string deviceId)
  {
   // The timestamp parts run seconds, day, minutes, month, 12-hour hour and two-digit year,
   // followed by the device ID and page ID.
   string indexText = DateTime.Now.ToString("ssddmmMMhhyy") + "-" + deviceId + "-" + pageId;
   // get the text as a byte array
   byte[] indexBytes = System.Text.Encoding.ASCII.GetBytes(indexText);

   System.Security.Cryptography.RijndaelManaged aes = new System.Security.Cryptography.RijndaelManaged();
   aes.KeySize = 256;
   // A 256-bit block is Rijndael rather than the 128-bit AES block. Output is padded to a multiple
   // of 32 bytes, so 40 ASCII bytes become 64 bytes and then 88 base64 characters.
   aes.BlockSize = 256;
   aes.Mode = System.Security.Cryptography.CipherMode.CBC;
   aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
   aes.Key = Convert.FromBase64String("INDEX_KEY_PLACEHOLDER");
   aes.IV = Convert.FromBase64String("INDEX_IV_PLACEHOLDER");

   System.Security.Cryptography.ICryptoTransform iIndex = aes.CreateEncryptor();

   // Key and IV are fixed, so the same text always gives the same output; only the timestamp
   // varies it, one step per second.
   byte[] encryptedIndex = iIndex.TransformFinalBlock(indexBytes, 0, indexBytes.Length);

   return Convert.ToBase64String(encryptedIndex);
  }

  public static string Encrypt(string plaintext, int key)
  {
   // ASCII encoding turns each non-ASCII character into '?', so such text does not come back
   // unchanged from Decrypt.
   byte[] plaintextBytes = System.Text.Encoding.ASCII.GetBytes(plaintext);

   System.Security.Cryptography.RijndaelManaged aes = new System.Security.Cryptography.RijndaelManaged();
   aes.KeySize = 256;
   aes.BlockSize = 256;
   aes.Mode = System.Security.Cryptography.CipherMode.CBC;
   aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

   string keyVal = "";
   string ivVal = "";

   // Only indexes 0 through 9 select a key and IV pair.
   switch (key)
   {
    case 0: { keyVal = "KEY_0_PLACEHOLDER"; ivVal = "IV_0_PLACEHOLDER"; break; }
    case 1: { keyVal = "KEY_1_PLACEHOLDER"; ivVal = "IV_1_PLACEHOLDER"; break; }
    case 2: { keyVal = "KEY_2_PLACEHOLDER"; ivVal = "IV_2_PLACEHOLDER"; break; }
    case 3: { keyVal = "KEY_3_PLACEHOLDER"; ivVal = "IV_3_PLACEHOLDER"; break; }
    case 4: { keyVal = "KEY_4_PLACEHOLDER"; ivVal = "IV_4_PLACEHOLDER"; break; }
    case 5: { keyVal = "KEY_5_PLACEHOLDER"; ivVal = "IV_5_PLACEHOLDER"; break; }
    case 6: { keyVal = "KEY_6_PLACEHOLDER"; ivVal = "IV_6_PLACEHOLDER"; break; }
    case 7: { keyVal = "KEY_7_PLACEHOLDER"; ivVal = "IV_7_PLACEHOLDER"; break; }
    case 8: { keyVal = "KEY_8_PLACEHOLDER"; ivVal = "IV_8_PLACEHOLDER"; break; }
    case 9: { keyVal = "KEY_9_PLACEHOLDER"; ivVal = "IV_9_PLACEHOLDER"; break; }
   }

   aes.Key = Convert.FromBase64String(keyVal);
   aes.IV = Convert.FromBase64String(ivVal);

   System.Security.Cryptography.ICryptoTransform icEncrypt = aes.CreateEncryptor();

   // PKCS7 always adds 1 to 32 bytes, so even an empty string yields one 32-byte block.
   byte[] plaintextWithPaddingBytes = icEncrypt.TransformFinalBlock(plaintextBytes, 0, plaintextBytes.Length);

   // Convert the encrypted bytes back to a string
   string ciphertext = Convert.ToBase64String(plaintextWithPaddingBytes);

   return ciphertext;
  }

  public static string Decrypt(string ciphertext, int key)
  {
   // The input must be base64 produced by Encrypt with the same key index; malformed base64 throws
   // FormatException here.
   byte[] ciphertextBytes = Convert.FromBase64String(ciphertext);

   System.Security.Cryptography.RijndaelManaged aes = new System.Security.Cryptography.RijndaelManaged();
   aes.KeySize = 256;
   aes.BlockSize = 256;
   aes.Mode = System.Security.Cryptography.CipherMode.CBC;
   aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;


   string keyVal = "";
   string ivVal = "";

   switch (key)
   {
    case 0: { keyVal = "KEY_0_PLACEHOLDER"; ivVal = "IV_0_PLACEHOLDER"; break; }
    case 1: { keyVal = "KEY_1_PLACEHOLDER"; ivVal = "IV_1_PLACEHOLDER"; break; }
    case 2: { keyVal = "KEY_2_PLACEHOLDER"; ivVal = "IV_2_PLACEHOLDER"; break; }
    case 3: { keyVal = "KEY_3_PLACEHOLDER"; ivVal = "IV_3_PLACEHOLDER"; break; }
    case 4: { keyVal = "KEY_4_PLACEHOLDER"; ivVal = "IV_4_PLACEHOLDER"; break; }
    case 5: { keyVal = "KEY_5_PLACEHOLDER"; ivVal = "IV_5_PLACEHOLDER"; break; }
    case 6: { keyVal = "KEY_6_PLACEHOLDER"; ivVal = "IV_6_PLACEHOLDER"; break; }
    case 7: { keyVal = "KEY_7_PLACEHOLDER"; ivVal = "IV_7_PLACEHOLDER"; break; }
    case 8: { keyVal = "KEY_8_PLACEHOLDER"; ivVal = "IV_8_PLACEHOLDER"; break; }
    case 9: { keyVal = "KEY_9_PLACEHOLDER"; ivVal = "IV_9_PLACEHOLDER"; break; }
   }

   aes.Key = Convert.FromBase64String(keyVal);
   aes.IV = Convert.FromBase64String(ivVal);

   System.Security.Cryptography.ICryptoTransform icDecrypt = aes.CreateDecryptor();

   // The padding is checked and stripped here, so despite its name the array holds only the
   // plaintext. A wrong key index usually makes this call throw.
   byte[] plaintextWithPaddingBytes = icDecrypt.TransformFinalBlock(ciphertextBytes, 0, ciphertextBytes.Length);

   // Convert the decrypted text bytes back to a string
   string plaintext = System.Text.Encoding.ASCII.GetString(plaintextWithPaddingBytes, 0, plaintextWithPaddingBytes.Length);

   return plaintext;
  }

  /// <summary>
  /// Gives 1 to maxValue from one random byte, for example byte 200 with maxValue 6 gives 200 % 6 =
  /// 2, plus 1 = 3. A maxValue of 0 throws DivideByZeroException.
  /// </summary>
  public static int Random(int maxValue)
  {
   byte[] buffer = new byte[1];
   System.Security.Cryptography.RNGCryptoServiceProvider cryptoProvider = new System.Security.Cryptography.RNGCryptoServiceProvider();
   cryptoProvider.GetBytes(buffer);

   int val = Convert.ToInt32(buffer[0]);

   return ( (val % maxValue) + 1 );
  }
 }
}
