// Stands in for Unity's CursorMode and Cursor.SetCursor: the stand-in has no OS cursor, so the cursor
// image set last is only kept (Cursor.texture, Cursor.hotspot) for whoever draws or checks it.
namespace UnityEngine
{
    public enum CursorMode { Auto, ForceSoftware }

    public static partial class Cursor
    {
        public static Texture2D texture { get; private set; }
        public static Vector2 hotspot { get; private set; }

        /// <summary>Sets the cursor image (null: the default cursor).</summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Cursor.texture = texture;
            Cursor.hotspot = hotspot;
        }
    }
}
