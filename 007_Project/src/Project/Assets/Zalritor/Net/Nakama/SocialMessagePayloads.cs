/*
 * Builds and parses the JSON strings that carry room presence and direct messages, tagging each
 * with a "type" field so that one kind is never read as the other. Build serialises an anonymous
 * object and turns null arguments into empty strings. TryParse returns false instead of throwing
 * on blank, malformed or differently typed input.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalritor.Net.Nakama
{
    /// <summary>
    /// Presence status naming the room the player is in (JSON with type "tankoff_room").
    /// </summary>
    public static class SocialRoomPresencePayload
    {
        public const string TypeKey = "type";
        public const string TypeValue = "tankoff_room";

        public static bool TryParse(string status, out SocialRoomPresence presence)
        {
            presence = null;
            if (string.IsNullOrWhiteSpace(status)) return false;
            try
            {
                JObject o = JObject.Parse(status);
                // A missing "type" key casts to null and fails the ordinal match, so any JSON
                // without the exact tag is rejected.
                if (!string.Equals((string)o[TypeKey], TypeValue, System.StringComparison.Ordinal)) return false;
                presence = new SocialRoomPresence
                {
                    RoomId = (string)o["roomId"] ?? "",
                    MapName = (string)o["mapName"] ?? ""
                };
                // A status whose roomId is missing or empty returns false.
                return !string.IsNullOrEmpty(presence.RoomId);
            }
            catch { return false; }
        }

        public static string Build(string roomId, string mapName)
        {
            return JsonConvert.SerializeObject(new
            {
                type = TypeValue,
                roomId = roomId ?? "",
                mapName = mapName ?? ""
            });
        }
    }

    /// <summary>
    /// Direct message between friends (JSON with type "tankoff_dm"); the text comes back exactly as sent.
    /// </summary>
    public static class SocialDirectMessagePayload
    {
        public const string TypeKey = "type";
        public const string TypeValue = "tankoff_dm";

        public static bool TryParse(string content, out string text)
        {
            text = null;
            if (string.IsNullOrWhiteSpace(content)) return false;
            try
            {
                JObject o = JObject.Parse(content);
                if (!string.Equals((string)o[TypeKey], TypeValue, System.StringComparison.Ordinal)) return false;
                text = (string)o["text"];
                // Only a missing or JSON-null "text" fails, so an empty message, which Build
                // writes for null, parses as "".
                return text != null;
            }
            catch { return false; }
        }

        public static string Build(string text)
        {
            return JsonConvert.SerializeObject(new
            {
                type = TypeValue,
                text = text ?? ""
            });
        }
    }
}
