/*
 * Each public method formats its fields as a JSON fragment and passes it to Append. Append
 * prefixes the sim time and type, resolves the log path and adds one line under a lock. The file
 * is reopened for every event and only ever appended to here, so the log grows across runs until
 * something else removes it.
 */
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Zalritor.Telemetry
{
    /// <summary>
    /// The match's event log: one JSON line per event (sim time, type, fields), appended to
    /// Temp/match-events.jsonl under the project folder.
    /// </summary>
    public static class MatchEvents
    {
        public const string LogRelativePath = "Temp/match-events.jsonl";

        /// <summary>
        /// Serializes appends, so lines don't interleave and Appended counts each written line
        /// once.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Events appended since start.</summary>
        public static int Appended { get; private set; }

        public static void MatchPhase(string phase, string detail)
        {
            Append("matchPhase", "\"phase\":" + Str(phase) + ",\"detail\":" + Str(detail));
        }

        public static void IntentAssigned(string tankId, string teamId, string intent, string targetRef, string rationale)
        {
            Append("intentAssigned", "\"tank\":" + Str(tankId) + ",\"team\":" + Str(teamId) + ",\"intent\":" + Str(intent)
                                     + ",\"targetRef\":" + Str(targetRef) + ",\"rationale\":" + Str(rationale));
        }

        public static void Hit(string attacker, string victim, Vector3 pos, float amount, float healthAfter)
        {
            Append("hit", "\"attacker\":" + Str(attacker) + ",\"victim\":" + Str(victim) + ",\"pos\":" + Vec(pos)
                          + ",\"amount\":" + Num(amount) + ",\"health\":" + Num(healthAfter));
        }

        public static void Kill(string killer, string victim, Vector3 pos, string weapon)
        {
            Append("kill", "\"killer\":" + Str(killer) + ",\"victim\":" + Str(victim) + ",\"pos\":" + Vec(pos) + ",\"weapon\":" + Str(weapon));
        }

        public static void Respawn(string id, string team, Vector3 pos)
        {
            Append("respawn", "\"tank\":" + Str(id) + ",\"team\":" + Str(team) + ",\"pos\":" + Vec(pos));
        }

        public static void ShotFired(string shooter, string team, Vector3 firePos, Vector3 aimPos, string targetId, bool suppressive)
        {
            Append("shotFired", "\"shooter\":" + Str(shooter) + ",\"team\":" + Str(team) + ",\"firePos\":" + Vec(firePos)
                                + ",\"aimPos\":" + Vec(aimPos) + ",\"target\":" + Str(targetId) + ",\"suppressive\":" + (suppressive ? "true" : "false"));
        }

        private static void Append(string type, string fields)
        {
            // Time.time is seconds since start, written with up to three decimals, so 1/3 becomes
            // 0.333. The type is inserted without escaping, which the fixed names passed here
            // allow.
            string line = "{\"t\":" + Num(Time.time) + ",\"type\":\"" + type + "\"," + fields + "}\n";
            // In the editor this resolves under the project folder, the same way as the profiles
            // file.
            string path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", LogRelativePath));
            lock (Gate)
            {
                // Creates the Temp folder if it is missing, and does nothing if it exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // AppendAllText creates the file on first use; an IO exception propagates to the
                // event's caller and leaves Appended unchanged.
                File.AppendAllText(path, line);
                Appended++;
            }
        }

        /// <summary>
        /// null becomes a JSON null; other strings are quoted and escaped by Json.NET.
        /// </summary>
        private static string Str(string s) => s == null ? "null" : JsonConvert.ToString(s);
        /// <summary>
        /// At most three decimals in invariant culture, so 1234.56789 is written as "1234.568",
        /// never with a comma separator.
        /// </summary>
        private static string Num(float f) => f.ToString("0.###", Inv);
        private static string Vec(Vector3 v) => "{\"x\":" + Num(v.x) + ",\"y\":" + Num(v.y) + ",\"z\":" + Num(v.z) + "}";
    }
}
