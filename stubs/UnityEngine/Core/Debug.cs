// Stand-in for Unity's engine: Debug (Log* print to stdout/stderr and raise Application.logMessageReceived).
using System;

namespace UnityEngine
{
    public static partial class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);
        public static void Log(object message, Object context) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogWarning(object message, Object context) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);
        public static void LogError(object message, Object context) => Write(message, LogType.Error);

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
            Application.RaiseLog(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }

        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which draws the line in the Scene view, and in
        /// the Game view when gizmos are on.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }

        private static void Write(object message, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            if (type == LogType.Log) Console.Out.WriteLine(text);
            else Console.Error.WriteLine((type == LogType.Warning ? "Warning: " : "Error: ") + text);
            Application.RaiseLog(text, "", type);
        }
    }
}
