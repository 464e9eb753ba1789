/*
 * Keeps one static store of named state values for the whole application and saves it to, or loads
 * it from, an XML file. Every public method lowercases the key and then works on the
 * UniStateDictionary held in _states. That dictionary's Add, indexer and Remove apply the count
 * limit and the "+" protected and "-" read-only flags. A value can be encrypted on its own by
 * passing a cipher key to AddState, UpdateState and GetState. The whole store can also be
 * encrypted around a save and load: EncryptState turns keys and values into Base64 ciphertext just
 * before writing, and DecryptState restores them. The same cipher key must be given on both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using UnityEngine;

/// <summary>
/// UniState Starter 1.2.4573.32730
/// Designed to facilitate the storing of state information in Unity3D applications
/// </summary>
public class UniState : MonoBehaviour
{
    #region	Fields

    /// <summary>
    /// Static, so every caller in every scene shares one store for the life of the process; only
    /// Flush and DeserializeState empty it.
    /// </summary>
    private static UniStateDictionary _states = new UniStateDictionary();
    #endregion

    #region Properties


    #endregion 
    
    #region	Ctor

    /// <summary>
    /// Initializes a new instance of the <see cref="UniState"/> class.
    /// </summary>
    public UniState()
    {
    }

    #endregion
    
    /// <summary>
    /// Adds a new state seeded with default information to UniState.
    /// </summary>
    /// <param name="key">The key to insert.</param>
    /// <param name="value">The value to insert.</param>
    /// <param name="cipherText">Optionally encrypt the state information.</param>
    public static void AddState(string key, object value, string cipherText = null)
    {
        // Keys are lowered here and in every public method, so "Score" and "score" name the same
        // state.
        string sKey = key.ToLower();

        //
        // if we are dealing with UniState Starter we can only store strings
        //
        if (UniStateSecurity.MaxStates != 0 && !(value is string))
        {
            // Reached when MaxStates is nonzero and the value is not a string; with MaxStates at 0
            // any value type is stored.
            UniStateUtilities.Log("You can only use strings in UniState Starter. If you need to track more data type such as custom classes consider purchasing UniState Standard", sKey, value.ToString(), true);
            return;
        }
        // The string check above ran on the plain value; after this line the store holds Base64
        // ciphertext, and GetState needs the same cipher key to get the original back.
        if (cipherText != null)
            value = EncryptStateInformation(value, cipherText);        

        // Checked here because the dictionary's Add passes a duplicate key to the base Add, which
        // throws; a duplicate is only logged and the stored value is kept.
        if (!_states.ContainsKey(sKey))
        {
            // This can still store nothing, because the dictionary refuses new keys once the count
            // limit is reached; a key starting with "+" or "-" is also flagged there.
            _states.Add(sKey,value);
            UniStateUtilities.Log("State added", sKey, value.ToString());
        }
        else
        {
            UniStateUtilities.Log("State already tracked by UniState, did you mean to UpdateState(...)?", sKey, value.ToString(), true);
        }
    }

    /// <summary>
    /// Updates a state.
    /// </summary>
    /// <param name="key">The state's key.</param>
    /// <param name="value">The state's value.</param>
    /// <param name="cipherText">Optionally encrypt the state information.</param>
    public static void UpdateState(string key, object value, string cipherText = null)
    {
        string sKey = key.ToLower();

        // As in AddState, the encrypted Base64 text replaces the value, so a later GetState needs
        // the same cipher key.
        if (cipherText != null)
            value = EncryptStateInformation(value, cipherText);       

        // Only existing keys are updated, and the string-only rule is not applied here; the
        // indexer refuses "-" keys and records the change in the modified history.
        if (_states.ContainsKey(sKey))
        {
            _states[sKey] = value;            
        }
        else
        {
            UniStateUtilities.Log("State not tracked by UniState, did you mean to AddState(...)?", sKey, value.ToString(), true);
        }
    }

    /// <summary>
    /// Get a state as an object
    /// </summary>
    /// <param name="key">The state's key</param>
    /// <param name="defaultIfNull">The default value if the state is not stored (defaults to null)</param>
    /// <param name="cipherText">The encryption cipher key</param>
    /// <returns>The state's value as an object</returns>
    public static object GetState(string key, string cipherText = null, object defaultIfNull = null)
    {
        string sKey = key.ToLower();
        if (_states.ContainsKey(sKey))
        {

            // If the stored text is not valid ciphertext for this key, DecryptStateInformation
            // returns it unchanged, so passing a key for a plain value still returns that value.
            if (cipherText != null)
                return DecryptStateInformation(sKey, cipherText);
            return _states[sKey];
        }

        UniStateUtilities.Log("State not tracked by UniState, did you mean to AddState(...) first?", sKey, "na", true);

        // A missing key yields defaultIfNull, which is null when no default is passed.
        if (defaultIfNull != null)
            return defaultIfNull;

        return null;
    }

    /// <summary>
    /// Get a state as a string
    /// </summary>
    /// <param name="key">The state's key</param>
    /// <param name="cipherText">The encryption cipher key</param>
    /// <returns>The state's value as a string</returns>
    public static string GetStateAsString(string key, string cipherText = null)
    {        
        // Convert.ToString turns a missing (null) state into an empty string, not null.
        return Convert.ToString(GetState(key, cipherText));
    }

    /// <summary>
    /// Get a state as an int
    /// </summary>
    /// <param name="key">The state's key</param>
    /// <param name="cipherText">The encryption cipher key</param>
    /// <returns>The state's value as an int</returns>
    public static int GetStateAsInt(string key, string cipherText = null)
    {
        // A missing state converts to 0 and a stored "42" parses to 42, while text that is not an
        // integer makes Convert.ToInt32 throw FormatException.
        return Convert.ToInt32(GetState(key,cipherText));
    }

    /// <summary>
    /// Returns the complete state dictionary
    /// </summary>
    /// <returns>The state dictionary</returns>
    public static Dictionary<string, object> DumpStates()
    {
        // Returns a new dictionary, so adding or removing entries in it leaves the store
        // unchanged; the values are the same objects.
        return _states.ToDictionary(x => x.Key, x => x.Value);
    }

    /// <summary>
    /// Removes a state from the table
    /// </summary>
    /// <param name="key">The key</param>
    public static void RemoveState(string key)
    {
        string sKey = key.ToLower();
        // The dictionary's Remove refuses keys flagged protected or read-only and only logs for
        // them.
        if (_states.ContainsKey(sKey))
            _states.Remove(sKey);
        else
            UniStateUtilities.Log("State wasn't being tracked by UniState, did you mean to AddState(...)?", sKey, "na", true);
    }

    /// <summary>
    /// Forcefully removes a state from the table, including protected and read only flagged states
    /// </summary>
    /// <param name="key">The key</param>
    public static void RemoveStateForce(string key)
    {
        string sKey = key.ToLower();
        // RemoveForce first clears the key's protected or read-only flag, then removes the entry.
        if (_states.ContainsKey(sKey))
            _states.RemoveForce(sKey);
        else
            UniStateUtilities.Log("State wasn't being tracked by UniState, did you mean to AddState(...)?", sKey, "na", true);
    }

    /// <summary>
    /// Serializes the state.
    /// </summary>
    /// <param name="pathName">Name of the path to save the state.</param>
    /// <param name="cipherText">Optionally encrypt the state information.</param>
    public static void SerializeState(string pathName, string cipherText = null)
    {
        try
        {
            // pathName is a file path, and Exists is false unless a folder of that name exists.
            // The branch therefore normally creates the parent folder, found by deleting the name
            // from the full path: "/games/save/state.xml" gives "/games/save/".
            DirectoryInfo info = new DirectoryInfo(pathName);
            if (!info.Exists)
            {
                Directory.CreateDirectory(info.FullName.Replace(info.Name, ""));
            }

            // Passing false truncates any existing file, so each save replaces the previous one.
            using (StreamWriter fileOut = new StreamWriter(pathName, false))
            {
                XmlTextWriter writer = new XmlTextWriter(fileOut);                
                //
                // if we are encrypting the state information, encrypt our states before serializing, and decrypt them once written
                //
                if (cipherText != null)
                    EncryptState(cipherText);
                
                writer.WriteComment("The UniState structure below is encoded base64 when AES encryption is not used. Refer to the demonstration on how to pass the Cipher key to secure this data.");
                writer.WriteStartElement("UniState");
                writer.Formatting = System.Xml.Formatting.Indented;
                // Each entry is written as a Pair element whose Value is the Base64 binary form of
                // the value; when encrypting, Key and Value are already ciphertext at this point.
                _states.WriteXml(writer);
                // DecryptState re-adds every entry through AddState, so the plain keys pass the
                // count limit and string-only rule again.
                if (cipherText != null)
                    DecryptState(cipherText);
                writer.WriteEndElement();
                writer.WriteComment("Produced with UniState Standard 2.0 - Copywrite(C)2012 Bluefield Game Works http://www.bluefield-games.example/ info@bluefield-games.example");
            }

            UniStateUtilities.Log("State saved to disk", "na", "na");
        }
        catch
        {
            // Any exception while creating the folder, encrypting or writing ends here and is only
            // logged; the caller is not told.
            UniStateUtilities.Log("State save failed", "na", "na", true);
        }
    }

    /// <summary>
    /// Deserializes the state.
    /// </summary>
    /// <param name="pathName">Name of the path to load the state.</param>
    /// <param name="cipherText">If we are using encryption, pass the cipher key here.</param>
    public static void DeserializeState(string pathName, string cipherText = null)
    {
        // Flags and history are cleared together with the entries before the file is opened, so a
        // failed load leaves the store empty rather than holding the old states.
        _states.FlushAll();

        DirectoryInfo dirInfo = new DirectoryInfo(pathName);

        if (!dirInfo.Exists)
        {
            Directory.CreateDirectory(dirInfo.FullName.Replace(dirInfo.Name, ""));
        }

        try
        {
            using (StreamReader fileIn = new StreamReader(pathName))
            {
                XmlTextReader reader = new XmlTextReader(fileIn);                   
                // ReadXml fills the store through the indexer, so loaded entries skip the count
                // limit and the string-only rule, and their "+"/"-" flags are derived again from
                // the key text.
                _states.ReadXml(reader);

                // This needs the cipher key used at save time; a key that cannot be decrypted
                // makes DecryptState throw, and the catch below logs it as a failed load.
                if (cipherText != null)
                    DecryptState(cipherText);
            }
            UniStateUtilities.Log("State loaded from disk", "na", "na");
        }
        catch
        {
            UniStateUtilities.Log("State load failed", "na", "na", true);
        }
    }

    /// <summary>
    /// Encrypts the state's keys and values.
    /// </summary>
    /// <param name="cipherText">The cipher key.</param>
    private static void EncryptState(string cipherText)
    {        
        // Encrypted keys are collected first because the dictionary cannot be changed while it is
        // being enumerated.
        Dictionary <string,string> newKeys = new Dictionary<string, string>();

        foreach (KeyValuePair<string, object> keypair in _states)
        {
            string newKey = EncryptStateInformation(keypair.Key.ToLower(), cipherText);                
            newKeys.Add(keypair.Key, newKey);
        }

        foreach(KeyValuePair<string,string> keypair in newKeys)
        {
            object newValue = _states[keypair.Key];
            string newState = EncryptStateInformation(newValue, cipherText);
            
            // Keys starting with "+" or "-" are flagged, and the plain Remove refuses them, so
            // RemoveForce clears the flag and removes the entry.
            if (keypair.Key.Substring(0, 1) == "+" || keypair.Key.Substring(0, 1) == "-")
                _states.RemoveForce(keypair.Key);
            else
                _states.Remove(keypair.Key);

            // The indexer inserts the new ciphertext key without going through Add, so it is not
            // counted against the limit and gets no flag.
            _states[keypair.Value] = newState;
        }
    }

    /// <summary>
    /// Decrypts the state's keys and values.
    /// </summary>
    /// <param name="cipherText">The cipher key.</param>
    private static void DecryptState(string cipherText)
    {
        Dictionary<string, string> newKeys = new Dictionary<string, string>();

        foreach (KeyValuePair<string, object> keypair in _states)
        {
            // Keys were encrypted from their serialized string form, so the decrypted bytes are
            // decoded back into a string. A key that is not valid ciphertext for this cipher key
            // throws out of the method.
            string newKey = (string)UniStateSecurity.ByteArrayToObject(UniStateSecurity.Decrypt(Convert.FromBase64String(keypair.Key), cipherText));
            newKeys.Add(keypair.Key, newKey);
        }

        foreach (KeyValuePair<string, string> keypair in newKeys)
        {
            // A value whose decryption fails is kept as stored.
            object newState = DecryptStateInformation(keypair.Key, cipherText);

            if (keypair.Key.Substring(0, 1) == "+" || keypair.Key.Substring(0, 1) == "-")
                _states.RemoveForce(keypair.Key);
            else
                _states.Remove(keypair.Key);

            // AddState lowers and flags the key again and applies the string-only rule and count
            // limit; it gets no cipher key, so the value is stored in plain form.
            AddState(keypair.Value, newState);
        }
    }

    /// <summary>
    /// Encrypts the specified state's value.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="cipherText">The cipher key.</param>
    private static string EncryptStateInformation(object value, string cipherText)
    {
        // The value is binary-serialized before encryption, so a string is encrypted as its
        // serialized record, not its raw characters. The result is Base64 so it can serve as a
        // dictionary key or XML attribute.
        byte[] e = UniStateSecurity.Encrypt(UniStateSecurity.ObjectToByteArray(value), cipherText);
        return Convert.ToBase64String(e);
    }

    /// <summary>
    /// Decrypts the specified state's value.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="cipherText">The cipher key.</param>
    private static object DecryptStateInformation(string key, string cipherText)
    {
        object state;

        try
        {
            // This reverses EncryptStateInformation: Base64 text becomes ciphertext bytes, which
            // are decrypted and then decoded from the serialized record.
            byte[] e = UniStateSecurity.Decrypt(Convert.FromBase64String(_states[key].ToString()), cipherText);
            state = UniStateSecurity.ByteArrayToObject(e);
        }
        catch
        {
            // Bad Base64, a wrong cipher key, or bytes that are not a primitive record all end
            // here, and the stored value is returned as it is.
            UniStateUtilities.Log("Decryption failure, might already be unencrypted", key, "na", true);
            state = _states[key];
        }

        return state;
    }

    /// <summary>
    /// Decrypts the specified key.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="cipherText">The cipher key.</param>
    private static string DecryptKeyInformation(string key, string cipherText)
    {
        string skey;

        try
        {
            // Unlike DecryptState, this reads the decrypted bytes as UTF-8 text rather than a
            // serialized record; on any failure the input key is returned unchanged.
            UTF8Encoding enc = new UTF8Encoding();
            byte[] e = UniStateSecurity.Decrypt(Convert.FromBase64String(key), cipherText);
            skey = enc.GetString(e);
        }
        catch
        {
            UniStateUtilities.Log("Decryption failure, might already be plain text", key, "na", true);
            skey = key;
        }

        return skey;
    }

    /// <summary>
    /// Flush all States from Store
    /// </summary>
    public static void Flush()
    {
        _states.FlushAll();
    }

    /// <summary>
    /// Counts every entry, including protected and read-only ones.
    /// </summary>
    public static int GetStateCount()
    {
        return _states.Count;
    }

    public static string GetStateCountAsString()
    {
        return Convert.ToString(_states.Count);
    }

    /// <summary>
    /// Helper method for iOS / Android / Other Paths
    /// </summary>
    /// <param name="filename"></param>
    /// <returns></returns>
    public static string GetDevicePath(string filename)
    {
        // On iOS the file goes in the Documents folder beside the app bundle. Removing the five
        // characters of "/Data" and then the last folder turns "/var/x/App.app/Data" into
        // "/var/x", which gives "/var/x/Documents/save.xml".
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            // - Application.dataPath ... .../<AppName>/Data
            // this directory is not a valid aguement for Path.Combine()
            // want .../Documents

            //  cut off /Data
            string s = Application.dataPath.Substring(0, Application.dataPath.Length - 5);
            //  cut off /<AppName>
            s = s.Substring(0, s.LastIndexOf('/'));

            return Path.Combine(Path.Combine(s, "Documents"), filename);
        }
        else if (Application.platform == RuntimePlatform.Android)
        {
            // - Application.persistentDataPath ... -> /mnt/sdcard/Android/data/<App>/files
            string s = Application.persistentDataPath;
            //  cut off /files
            s = s.Substring(0, s.LastIndexOf('/'));

            // On Android the file goes one level above persistentDataPath, in the parent of its
            // "files" folder.
            return Path.Combine(s, filename);
        }
        // Elsewhere the file goes in the parent of the data folder: "C:/Game/Game_Data" gives
        // "C:/Game/save.xml".
        string s2 = Application.dataPath;
        //  cut off the last folder
        s2 = s2.Substring(0, s2.LastIndexOf('/'));

        return Path.Combine(s2, filename);
    }
}
