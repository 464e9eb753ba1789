/*
 * Provides the byte-level steps UniState builds on: binary serialization of values into bytes and
 * Base64 text and back, and password-based AES encryption of those bytes. An encrypted value goes
 * through ObjectToByteArray, then Encrypt, then Base64, and decryption must undo the same chain in
 * reverse. ObjectToByteArrayString and ByteArrayStringToObject carry values to and from the XML
 * file, and MaxStates sets the store's limit.
 */
using UnityEngine;
using System.IO;
using System.Security.Cryptography;
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Formats.Nrbf;
using System.Text;

/// <summary>
/// UniState Starter 1.2.4573.32730
/// Designed to facilitate the storing of state information in Unity3D applications
/// </summary>
internal class UniStateSecurity
{
    /// <summary>
    /// The upper bound on stored states and, when nonzero, the switch that allows string values
    /// only; 0 removes both the limit and the type rule.
    /// </summary>
    public static int MaxStates = 5; 

    // Salt bytes must be at least 8 bytes.
    private static readonly byte[] SALT = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

    /// <summary>
    /// Objects to byte array.
    /// </summary>
    /// <param name="obj">The object.</param>
    public static byte[] ObjectToByteArray(object obj)
    {
        // Null maps to null rather than to a serialized record.
        if (obj == null)
            return null;
        
        // BinaryFormatter writes the NRBF format that ByteArrayToObject decodes.
        BinaryFormatter bf = new BinaryFormatter();
        MemoryStream ms = new MemoryStream();
        bf.Serialize(ms, obj);
        return ms.ToArray();
    }

    /// <summary>
    /// Byte array to object.
    /// </summary>
    /// <param name="arrBytes">The arr bytes.</param>
    public static object ByteArrayToObject(byte[] arrBytes)
    {
        MemoryStream memStream = new MemoryStream();
        memStream.Write(arrBytes, 0, arrBytes.Length);
        // Without rewinding, the decoder would start at the end of the stream. If the root record
        // is not a primitive, the cast below throws InvalidCastException, which
        // DecryptStateInformation catches.
        memStream.Seek(0, SeekOrigin.Begin);
        // read strings and other primitive values only, and build no other object from the bytes
        return ((PrimitiveTypeRecord)NrbfDecoder.Decode(memStream)).Value;
    }

    /// <summary>
    /// Encrypts the specified plain.
    /// </summary>
    /// <param name="plain">The plain.</param>
    /// <param name="password">The password.</param>
    public static byte[] Encrypt(byte[] plain, string password)
    {
        MemoryStream memStream = null;
     
        try
        {
            Rijndael aes = Rijndael.Create();            
            // Key and IV come from one password-derived byte stream, 32 bytes for a 256-bit key
            // and then the next 16 for the IV. They depend only on the password, so the same input
            // always encrypts to the same output.
            Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(password, SALT);

            aes.Key = deriveBytes.GetBytes(32);
            aes.IV = deriveBytes.GetBytes(16);

            memStream = new MemoryStream();
            CryptoStream encStream = new CryptoStream(memStream, aes.CreateEncryptor(), CryptoStreamMode.Write);
            encStream.Write(plain, 0, plain.Length);
            // Closing the CryptoStream writes the final padded block, and MemoryStream.ToArray
            // still works after the stream is closed.
            encStream.Close();            
        }
        catch
        {
            UniStateUtilities.Log("Encryption failure", "na", "na", true);
        }

        return memStream.ToArray();
    }

    /// <summary>
    /// Decrypts the specified cipher.
    /// </summary>
    /// <param name="cipher">The cipher.</param>
    /// <param name="password">The password.</param>
    public static byte[] Decrypt(byte[] cipher, string password)
    {
        MemoryStream memStream = null;

        try
        {
            Rijndael aes = Rijndael.Create();
            Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(password, SALT);

            aes.Key = deriveBytes.GetBytes(32);
            aes.IV = deriveBytes.GetBytes(16);

            memStream = new MemoryStream();
            CryptoStream encStream = new CryptoStream(memStream, aes.CreateDecryptor(), CryptoStreamMode.Write);
            encStream.Write(cipher, 0, cipher.Length);
            // A wrong password or damaged ciphertext usually fails here, when the padding is
            // checked at Close.
            encStream.Close();
            
        }
        catch 
        {
            UniStateUtilities.Log("Decryption failure", "na", "na", true);
            // Unlike Encrypt, this rethrows failures so callers such as DecryptStateInformation
            // can fall back to the stored value.
            throw;
        }
        
        return memStream.ToArray();
    }

    /// <summary>
    /// Objects to byte array string.
    /// </summary>
    /// <param name="objectToConvert">The object to convert.</param>
    internal static string ObjectToByteArrayString(object objectToConvert)
    {
        byte[] o2b = ObjectToByteArray(objectToConvert);
        return Convert.ToBase64String(o2b);
    }

    /// <summary>
    /// Byte array string to object.
    /// </summary>
    /// <param name="byteArrayString">The byte array string.</param>
    public static object ByteArrayStringToObject(string byteArrayString)
    {
        // Throws FormatException on text that is not Base64, for example a hand-edited Value
        // attribute.
        byte[] b2o = Convert.FromBase64String(byteArrayString);
        return ByteArrayToObject(b2o);
    }
}
