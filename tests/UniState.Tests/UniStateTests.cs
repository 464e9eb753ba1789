/*
 * Exercises a static key-value state store through its public calls: adding, reading by any letter
 * case, updating, removing, encrypting, saving to and loading from XML files, and building device
 * paths. xunit builds a new instance for each test, so the constructor's Flush empties the shared
 * store before every test runs. Key prefixes decide protection: names starting with "+" survive
 * RemoveState, names starting with "-" also ignore UpdateState, and RemoveStateForce removes any.
 * Dispose deletes the per-instance temporary folder that the save tests write into.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

// The store is static: all its tests stand in this one class, so that xunit runs them one after another.
public class UniStateTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each instance gets its own folder and
    /// parallel runs do not share files.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "unistate-tests-" + Guid.NewGuid().ToString("N"));

    public UniStateTests()
    {
        // Unity's part: it creates the component. The store is static and outlives it, so each test empties it first.
        new UniState();
        UniState.Flush();
    }

    public void Dispose()
    {
        // Directory.Delete throws on a missing folder, and tests that never save leave none.
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
    }

    [Fact]
    public void AddedStatesReadBackByAnyCaseKeepTheirFirstValueAndOutliveANewComponent()
    {
        UniState.AddState("PlayerName", "Ada");
        UniState.AddState("Score", "42");
        // A key differing only in case is a duplicate, so this call is ignored and "Ada" stays.
        UniState.AddState("playername", "Bob");

        Assert.Equal("Ada", UniState.GetState("PLAYERNAME"));
        Assert.Equal("Ada", UniState.GetStateAsString("playerName"));
        Assert.Equal(42, UniState.GetStateAsInt("score"));
        // The second argument is the cipher key, null for none, and the third is returned when the
        // key is absent.
        Assert.Equal("fallback", UniState.GetState("missing", null, "fallback"));
        Assert.Null(UniState.GetState("missing"));

        // A second component leaves the static data in place.
        new UniState();
        Assert.Equal("Ada", UniState.GetState("playername"));
    }

    [Fact]
    public void StarterEditionRefusesValuesThatAreNotStringsAndASixthState()
    {
        // A non-string value is refused, so the count stays at zero.
        UniState.AddState("number", 7);
        Assert.Equal(0, UniState.GetStateCount());

        for (int i = 1; i <= 6; i++)
            UniState.AddState("state" + i, "value" + i);

        // Only five states fit; the sixth is dropped rather than replacing an earlier one.
        Assert.Equal(5, UniState.GetStateCount());
        Assert.Null(UniState.GetState("state6"));
    }

    [Fact]
    public void UpdateChangesTrackedStatesButNotReadOnlyOrUntrackedOnes()
    {
        UniState.AddState("name", "Ada");
        UniState.AddState("-version", "1.0");

        UniState.UpdateState("Name", "Bob");
        UniState.UpdateState("-version", "2.0");
        // Updating an unknown key does not add it, so the count stays at 2.
        UniState.UpdateState("ghost", "boo");

        Assert.Equal("Bob", UniState.GetState("name"));
        Assert.Equal("1.0", UniState.GetState("-version"));
        Assert.Equal(2, UniState.GetStateCount());
        Assert.Null(UniState.GetState("ghost"));
    }

    [Fact]
    public void RemoveKeepsProtectedAndReadOnlyStatesWhileForceRemovesAny()
    {
        UniState.AddState("name", "Ada");
        UniState.AddState("+level", "3");
        UniState.AddState("-version", "1.0");

        UniState.RemoveState("name");
        UniState.RemoveState("+level");
        UniState.RemoveState("-version");
        // Assert.Equal compares the keys in order, so the dump is expected to keep insertion
        // order.
        Assert.Equal(new[] { "+level", "-version" }, UniState.DumpStates().Keys);

        UniState.AddState("name", "Ada");
        UniState.RemoveStateForce("name");
        UniState.RemoveStateForce("+level");
        UniState.RemoveStateForce("-version");
        Assert.Equal(0, UniState.GetStateCount());
    }

    [Fact]
    public void StateAddedWithACipherKeyIsStoredEncryptedAndReadBackWithTheKey()
    {
        UniState.AddState("secret", "treasure", "cipher key");

        // The stored value differs from the plain text, yet the same key reads it back.
        Assert.NotEqual("treasure", UniState.DumpStates()["secret"]);
        Assert.Equal("treasure", UniState.GetState("secret", "cipher key"));
    }

    [Fact]
    public void SavedStoreLoadsBackWithItsProtectedStatesStillProtected()
    {
        string path = Path.Combine(folder, "save.xml");
        UniState.AddState("name", "Ada");
        UniState.AddState("+level", "3");

        UniState.SerializeState(path);
        // Flushing between save and load proves the values come from the file.
        UniState.Flush();
        UniState.DeserializeState(path);

        Assert.Equal("Ada", UniState.GetState("name"));
        Assert.Equal("3", UniState.GetState("+level"));
        UniState.RemoveState("+level");
        // The "+" protection still holds after the file round trip.
        Assert.Equal("3", UniState.GetState("+level"));

        UniState.DeserializeState(Path.Combine(folder, "missing.xml"));
        // Loading a missing file empties the store, including the protected "+level".
        Assert.Equal(0, UniState.GetStateCount());
    }

    [Fact]
    public void StoreSavedWithACipherKeyHidesItsKeysAndLoadsBackWithTheKey()
    {
        string plain = Path.Combine(folder, "plain.xml");
        string encrypted = Path.Combine(folder, "encrypted.xml");
        UniState.AddState("playername", "Ada");
        UniState.AddState("-version", "1.0");

        UniState.SerializeState(plain);
        UniState.SerializeState(encrypted, "save key");
        Assert.Contains("playername", File.ReadAllText(plain));
        Assert.DoesNotContain("playername", File.ReadAllText(encrypted));
        // Saving with a key leaves the in-memory values readable without it.
        Assert.Equal("Ada", UniState.GetState("playername"));

        UniState.Flush();
        UniState.DeserializeState(encrypted, "save key");

        Assert.Equal("Ada", UniState.GetState("playername"));
        Assert.Equal("1.0", UniState.GetState("-version"));
        UniState.UpdateState("-version", "2.0");
        // Read-only "-version" keeps "1.0" after the encrypted round trip.
        Assert.Equal("1.0", UniState.GetState("-version"));
    }

    [Fact]
    public void DumpCountAndFlushReportTheWholeStore()
    {
        UniState.AddState("a", "1");
        UniState.AddState("b", "2");

        Assert.Equal("2", UniState.DumpStates()["b"]);
        Assert.Equal(2, UniState.GetStateCount());
        Assert.Equal("2", UniState.GetStateCountAsString());

        UniState.Flush();
        Assert.Empty(UniState.DumpStates());
    }

    [Fact]
    public void DevicePathFollowsThePlatform()
    {
        RuntimePlatform platform = Application.platform;
        string dataPath = Application.dataPath;
        string persistentDataPath = Application.persistentDataPath;
        try
        {
            // On the default LinuxPlayer platform the file goes in the parent of dataPath:
            // "/games/MyGame/Data" gives "/games/MyGame/save.xml".
            Application.dataPath = "/games/MyGame/Data";
            Assert.Equal("/games/MyGame/save.xml", UniState.GetDevicePath("save.xml"));

            Application.platform = RuntimePlatform.IPhonePlayer;
            Application.dataPath = "/var/mobile/Applications/ABC/MyGame.app/Data";
            // On iPhone it goes in a Documents folder beside the .app folder.
            Assert.Equal("/var/mobile/Applications/ABC/Documents/save.xml", UniState.GetDevicePath("save.xml"));

            Application.platform = RuntimePlatform.Android;
            Application.persistentDataPath = "/mnt/sdcard/Android/data/com.example.game/files";
            // On Android it goes in the parent of persistentDataPath.
            Assert.Equal("/mnt/sdcard/Android/data/com.example.game/save.xml", UniState.GetDevicePath("save.xml"));
        }
        finally
        {
            // Application settings are static, so restoring them keeps later tests on the
            // defaults.
            Application.platform = platform;
            Application.dataPath = dataPath;
            Application.persistentDataPath = persistentDataPath;
        }
    }

    [Fact]
    public void TamperCodesAreRefusedInTheStarterEdition()
    {
        string path = Path.Combine(folder, "save.xml");
        UniState.AddState("name", "Ada");
        UniState.SerializeState(path);

        // A message string comes back in place of a code.
        Assert.Equal("UniState Starter does not support this feature", UniStateUtilities.GenerateTamperCode(path, "key"));
        Assert.False(UniStateUtilities.GetTamperStatus("challenge", path, "key"));
    }
}
