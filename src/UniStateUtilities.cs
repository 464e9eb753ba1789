using UnityEngine;
using System.Security.Cryptography;
using System;
using System.Text;
using System.IO;

/// <summary>
/// UniState Starter 1.2.4573.32730
/// Designed to facilitate the storing of state information in Unity3D applications
/// </summary>
public class UniStateUtilities
{




    /// <summary>
    /// Generates the tamper code.
    /// </summary>
    /// <param name="fileName">Name of the file.</param>
    /// <param name="cipherText">The cipher text.</param>
    public static string GenerateTamperCode(string fileName, string cipherText)
    {
        // These functions run only when MaxStates is 0.
        if (UniStateSecurity.MaxStates != 0)
        {
            Log("UniState Starter does not support this feature. If you need tamper protection consider purchasing UniState Standard", null, null, true);
            return "UniState Starter does not support this feature";
        }
        
        StringBuilder sb = new StringBuilder();
        using (FileStream fs = new FileStream(fileName, FileMode.Open))
        {
            MD5 hasher = new MD5CryptoServiceProvider();
            byte[] hash = hasher.ComputeHash(fs);

            for (int i = 0; i < hash.Length; i++)
            {              
                // "x2" gives two lowercase hex digits per byte, so the 16-byte MD5 becomes 32
                // characters.
                sb.Append(hash[i].ToString("x2"));
            }
        }

        Log("Tamper code generated");
        // The code is deterministic because the key and IV depend only on the password. The same
        // file and password always give the same string.
        return Convert.ToBase64String(UniStateSecurity.Encrypt(UniStateSecurity.ObjectToByteArray(sb.ToString()),cipherText));
    }

    /// <summary>
    /// Gets the tamper status.
    /// </summary>
    /// <param name="challenge">The challenge.</param>
    /// <param name="fileName">Name of the file.</param>
    /// <param name="cipherText">The cipher text.</param>
    public static bool GetTamperStatus(string challenge, string fileName, string cipherText)
    {
        if (UniStateSecurity.MaxStates != 0)
        {
            Log("UniState Starter does not support this feature. If you need tamper protection consider purchasing UniState Standard", null, null, true);
            return false;
        }

        // True means modified. False is also returned when the feature is disabled, so false alone
        // does not prove the file unchanged.
        string tampercode = GenerateTamperCode(fileName, cipherText);
        if (tampercode == challenge)
        {
            Log("File is still original");
            return false;
        }

        Log("File has been modified", null, null, true);
        return true;
    }

    
    /// <summary>
    /// Logs the specified message.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="key">The key.</param>
    /// <param name="value">The value.</param>
    /// <param name="showAsError">error?.</param>
    public static void Log(string message, string key = null, string value = null, bool showAsError = false)
    {
        // Example: Log("State added", "score", "10") prints "State added K:score V:10". With
        // neither key nor value, two newlines are appended instead.
        if (key == null && value == null)
            message += "\n\n";
        else
            message += string.Format(" K:{0} V:{1}", key, value);

        if (showAsError)
            Debug.LogError(message);
        else
            Debug.Log(message);
    }
}
