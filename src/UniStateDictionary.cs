/*
 * Holds the state values keyed by string and enforces the rules UniState relies on. These are a
 * count limit taken from UniStateSecurity.MaxStates, protection from removal for keys whose first
 * character is "+", and read-only status plus removal protection for keys starting with "-". Add,
 * the indexer and Remove hide the base Dictionary members with new, so the rules and history apply
 * only when called through a UniStateDictionary reference. ReadXml and WriteXml convert the
 * entries to and from Pair elements, and the flag and history lists are static and shared by every
 * instance.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Xml;
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

/// <summary>
/// UniState Starter 1.2.4573.32730
/// Designed to facilitate the storing of state information in Unity3D applications
/// </summary>
public class UniStateDictionary : Dictionary<string, object>, IXmlSerializable
{
    #region Fields

    /// <summary>
    /// The flag lists hold keys as given; Remove and the indexer lowercase the key before looking
    /// it up, so they match keys UniState has already lowered.
    /// </summary>
    private static List<string> protectedStates;
    private static List<string> readOnlyStates;
    
    /// <summary>
    /// Timestamped histories of added, changed and removed entries; they only grow until FlushAll
    /// clears them.
    /// </summary>
    private static List<StateObject> modifiedStates;
    private static List<StateObject> deletedStates;
    private static List<StateObject> addedStates;

    public class StateObject
    {
        public DateTime _timestamp;
        public string _key;
        public object _value;
    }

    #endregion

    #region Properties

    #endregion

    #region Ctor / Destroy

    /// <summary>
    /// Initializes a new instance of the <see cref="UniStateDictionary"/> class.
    /// </summary>
    public UniStateDictionary()
        : base()
    {
        // The static lists are assigned in an instance constructor, so every new
        // UniStateDictionary resets the flags and history for all instances.
        protectedStates = new List<string>();
        readOnlyStates = new List<string>();

        modifiedStates = new List<StateObject>();
        deletedStates = new List<StateObject>();
        addedStates = new List<StateObject>();
    }

    #endregion      

    #region Dictionary Overrides

    public new void Add(string key, object value)
    {
        //
        // Check if we have not exceeded the demo limitations
        // 
        if (this.Count > UniStateSecurity.MaxStates - 1 && UniStateSecurity.MaxStates != 0)
        {
            // Reached when MaxStates is nonzero and the store already holds MaxStates entries.
            // With MaxStates 5 and Count 5, the test 5 > 4 blocks a sixth key; MaxStates 0 means
            // no limit.
            UniStateUtilities.Log("You have reached the limit of UniState Starter. If you need to track more information consider purchasing UniState Standard", key, value.ToString(), true);
            return;
        }

        // 
        // Subscribe key to a protected state
        // 
        if (key.Substring(0, 1) == "+")
        {
            // The flag comes from the first character, so an empty key makes Substring throw. A
            // "+" key can still be overwritten but can only be removed with RemoveForce.
            UniStateUtilities.Log("Adding protected state", key, value.ToString());
            protectedStates.Add(key);
        }

        //
        //  Subscribe key to a read only state
        //
        if (key.Substring(0, 1) == "-")
        {
            UniStateUtilities.Log("Adding read only state", key, value.ToString());
            readOnlyStates.Add(key);
        }

        //
        // Store our history of all new state added
        //
        addedStates.Add(new StateObject() 
        { 
            _timestamp = DateTime.Now, 
            _key = key, 
            _value = value 
        });

        // The base Add throws ArgumentException on a duplicate key; UniState.AddState checks
        // ContainsKey first.
        base.Add(key, value);
    }

    public new object this[string key]
    {
        get
        {
            return base[key];
        }
        set
        {            
            //
            // Check if we have subscribed this key to a read only state           
            //
            if (!readOnlyStates.Contains(key.ToLower()))
            {
                // The base indexer inserts a missing key, so this setter also adds new entries
                // without the count limit; EncryptState and ReadXml depend on that.
                base[key] = value;
                modifiedStates.Add(new StateObject()
                { 
                    _timestamp = DateTime.Now, 
                    _key = key, 
                    _value = value 
                });

                UniStateUtilities.Log("State updated", key, value.ToString());
            }
            else
            {
                UniStateUtilities.Log("Cannot modify a state marked as Read Only", key, value.ToString(), true);
            }
        }
    }

    public new void Remove(string key)
    {
        //
        // Check if we have subscribed this key to either a protected or read only state
        //
        if (!(protectedStates.Contains(key.ToLower())) && !(readOnlyStates.Contains(key.ToLower())))
        {
            // The value is saved to the history before deletion, and a key that is not present
            // makes this[key] throw KeyNotFoundException.
            deletedStates.Add(new StateObject() 
            { 
                _timestamp = DateTime.Now, 
                _key = key, 
                _value = this[key] 
            });

            base.Remove(key);
            UniStateUtilities.Log("State removed", key, "na");
        }
        else
        {
            UniStateUtilities.Log("Cannot remove a state marked as Protected or Read Only", key, "na", true);
        }
    }

    /// <summary>
    /// Forcefully removes a state, regardless if the state is protected or read only
    /// </summary>
    /// <param name="key">The state's key</param>
    public void RemoveForce(string key)
    {
        // Clearing the flag lets the plain Remove below proceed; only one list is checked because
        // the first character puts a key in at most one.
        if (protectedStates.Contains(key))        
            protectedStates.Remove(key);
        else if (readOnlyStates.Contains(key))
            readOnlyStates.Remove(key);
        else if (!this.ContainsKey(key))
        {
            UniStateUtilities.Log("State was not found, force remove aborted", key, "na", true);
            return;
        }

        Remove(key);
    }

#endregion

    #region IXmlSerializable Members

    public XmlSchema GetSchema()
    {
        return null;
    }

    public void ReadXml(XmlReader reader)
    {
        // Reads node by node until the input ends or an end element named after this class is
        // found.
        while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.LocalName == this.GetType().Name))
        {            
            // This is read before the skip test; nodes without a Key attribute give null.
            string lKey = reader["Key"];
            
            // we are skipping these two nodes
            if (reader.Name == "UniState" || reader.Name == "")
                continue;

            // Any other node without a Key attribute stops the load with a FormatException, which
            // DeserializeState catches.
            if (lKey == null)
                throw new FormatException();

            string lValue = reader["Value"];

            // The indexer inserts the new key; a second "-" key with the same name in the file is
            // refused by the read-only check.
            this[lKey] = UniStateSecurity.ByteArrayStringToObject(lValue);

            //
            // Subscribe key to a protected state
            // 
            if (lKey.Substring(0, 1) == "+")
            {
                UniStateUtilities.Log("Adding protected state", lKey, lValue);
                // Flags are derived again from the key text because FlushAll cleared them before
                // the load.
                protectedStates.Add(lKey);
            }

            //
            // Subscribe key to a read only state
            //
            if (lKey.Substring(0, 1) == "-")
            {
                UniStateUtilities.Log("Adding read only state", lKey, lValue);
                readOnlyStates.Add(lKey);
            }
        }
    }

    public void WriteXml(XmlWriter writer)
    {        
        foreach (string key in this.Keys)
        {
            writer.WriteStartElement("Pair");
            writer.WriteAttributeString("Key", key);            
            // A null value gives a null byte array, and Convert.ToBase64String then throws, which
            // fails the whole save.
            writer.WriteAttributeString("Value", UniStateSecurity.ObjectToByteArrayString(this[key]));
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Flags and history are cleared with the entries, so nothing from before survives a flush or a
    /// load.
    /// </summary>
    public void FlushAll()
    {
        protectedStates.Clear();
        readOnlyStates.Clear();
        addedStates.Clear();
        modifiedStates.Clear();
        deletedStates.Clear();
        base.Clear();
    }

    #endregion
}
