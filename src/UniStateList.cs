using UnityEngine;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;

/// <summary>
/// UniState Starter 1.2.4573.32730
/// Designed to facilitate the storing of state information in Unity3D applications
/// </summary>
public class UniStateList : Dictionary<string, object>
{
    #region Fields


    #endregion

    #region Properties


    #endregion

    #region Ctor / Destroy

    /// <summary>
    /// Initializes a new instance of the <see cref="UniStateList"/> class.
    /// </summary>
    public UniStateList()
        : base()
    {

    }

    #endregion    
}
