// A plain stand-in for Unity's engine, not the engine itself: it holds only the members that src/ calls,
// so that the state store builds and runs as a .NET program. In a game, Unity supplies these.
using System;
using System.IO;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Out.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public enum RuntimePlatform
    {
        LinuxPlayer,
        IPhonePlayer,
        Android
    }

    public static class Application
    {
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;

        public static string dataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Data");

        public static string persistentDataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "files");
    }
}
