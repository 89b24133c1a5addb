// Stand-in for Unity's Debug log and Application: log lines go to the console and to
// Application.logMessageReceived; OpenURL only logs the address, since there is no browser here.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);

        public static void LogWarning(object message) => Write(LogType.Warning, message);

        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);

        public static void LogError(object message) => Write(LogType.Error, message);

        public static void LogException(Exception exception) =>
            Application.Raise(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? string.Empty, LogType.Exception);

        private static void Write(LogType type, object message) =>
            Application.Raise(message?.ToString() ?? "Null", string.Empty, type);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>Stand-in switch: whether log lines are also written to the console.</summary>
        internal static bool EchoToConsole = true;

        public static void OpenURL(string url) => Debug.Log("[Application] OpenURL " + url);

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            if (EchoToConsole)
            {
                string prefix = type == LogType.Log ? string.Empty : type + ": ";
                Console.WriteLine("  log> " + prefix + condition);
            }
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }
}
