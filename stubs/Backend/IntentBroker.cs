// Stand-in for the agent match's intent broker (WebSocket on 127.0.0.1:8791): it greets each match with its mode and
// decision interval and answers every team's decision request with assignments worked out from the request itself —
// the team's tanks, its enemy contacts, both flags and the landmarks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TankOff.Backend
{
    public sealed class IntentBroker : LoopbackServer
    {
        public const int DefaultPort = 8791;

        /// <summary>Seconds between a team's decision requests that the broker asks for.</summary>
        public float DecisionIntervalSec { get; set; } = 1f;

        /// <summary>Health under which a tank is sent back to base.</summary>
        public const float RetreatHealth = 30f;

        protected override async Task Handle(HttpListenerContext ctx)
        {
            if (!ctx.Request.IsWebSocketRequest)
            {
                await Reply(ctx, 426, "{\"error\":\"the intent broker speaks WebSocket\"}");
                return;
            }
            WebSocket socket = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    string reply = Answer(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                    if (reply != null)
                        await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(reply)), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (WebSocketException) { /* the match went away */ }
            finally { socket.Dispose(); }
        }

        /// <summary>The reply to one message, or null when it needs none.</summary>
        public string Answer(string json)
        {
            JObject m;
            try { m = JObject.Parse(json); }
            catch (JsonException ex) { return Reply("error", null, null, new JObject { ["message"] = "unreadable request: " + ex.Message }); }
            string seq = (string)m["seq"], teamId = (string)m["teamId"];
            try { return Answer(m, seq, teamId); }
            catch (Exception ex) { return Reply("error", seq, teamId, new JObject { ["message"] = "bad request: " + ex.Message }); }
        }

        private string Answer(JObject m, string seq, string teamId)
        {
            switch ((string)m["type"])
            {
                case "hello":
                    return new JObject { ["type"] = "welcome", ["runId"] = m["runId"], ["mode"] = "async", ["decisionIntervalSec"] = DecisionIntervalSec }
                        .ToString(Formatting.None);
                case "decision_request":
                    if (teamId != "red" && teamId != "blue")
                        return Reply("error", seq, teamId, new JObject { ["message"] = "unknown team " + teamId });
                    JArray assignments = Decide(teamId, m);
                    if (assignments.Count == 0)
                        return Reply("no_decision", seq, teamId, new JObject { ["reason"] = "no live tanks" });
                    return Reply("assignments", seq, teamId, new JObject { ["assignments"] = assignments });
                default:
                    return Reply("error", seq, teamId, new JObject { ["message"] = "unknown message type " + (string)m["type"] });
            }
        }

        private static string Reply(string type, string seq, string teamId, JObject fields)
        {
            var o = new JObject { ["type"] = type, ["seq"] = seq, ["teamId"] = teamId };
            o.Merge(fields);
            return o.ToString(Formatting.None);
        }

        private sealed class Tank
        {
            public string Id;
            public Vec3 Pos;
            public float Health;
        }

        private readonly struct Vec3
        {
            public readonly float X, Y, Z;
            public Vec3(JToken p) { X = (float?)p?["x"] ?? 0f; Y = (float?)p?["y"] ?? 0f; Z = (float?)p?["z"] ?? 0f; }
            public float DistTo(Vec3 o) => MathF.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z));
        }

        /// <summary>
        /// The team plan: the enemy flag's carrier heads home with escorts; the own flag, carried off or dropped, is
        /// chased by the nearest tanks; badly hurt tanks fall back to repair; of the rest, the tank nearest the enemy
        /// flag runs for it, the next flanks by the nearer flank landmark, the next suppresses the surest contact,
        /// one holds when three or more remain, and any others push.
        /// </summary>
        private static JArray Decide(string teamId, JObject request)
        {
            string enemy = teamId == "red" ? "blue" : "red";
            List<Tank> free = ((request["tanks"] as JArray) ?? new JArray())
                .Where(t => (bool?)t["alive"] ?? false)
                .Select(t => new Tank { Id = (string)t["id"], Pos = new Vec3(t["pos"]), Health = (float?)t["health"] ?? 100f })
                .ToList();
            var contacts = ((request["enemyContacts"] as JArray) ?? new JArray()).OfType<JObject>()
                .OrderByDescending(c => (float?)c["confidence"] ?? 0f).ToList();
            JToken ownFlag = request["flagState"]?["ownFlag"], enemyFlag = request["flagState"]?["enemyFlag"];
            var landmarks = ((request["landmarks"] as JArray) ?? new JArray()).ToDictionary(l => (string)l["id"], l => new Vec3(l["pos"]));
            var result = new JArray();

            void Assign(Tank t, string intent, string targetRef, string rationale)
            {
                result.Add(new JObject { ["tankId"] = t.Id, ["intent"] = intent, ["targetRef"] = targetRef, ["rationale"] = rationale });
                free.Remove(t);
            }
            List<Tank> NearestTo(Vec3 p) => free.OrderBy(t => t.Pos.DistTo(p)).ToList();

            string ourCarrier = (string)enemyFlag?["carrierId"];
            Tank carrier = free.FirstOrDefault(t => t.Id == ourCarrier && (string)enemyFlag?["status"] == "carried");
            if (carrier != null)
            {
                Assign(carrier, "retreat_repair", "mb-base-" + teamId, "carrying the " + enemy + " flag home");
                foreach (Tank t in NearestTo(carrier.Pos).Take(2))
                    Assign(t, "escort_carrier", carrier.Id, "escorting the flag carrier " + carrier.Id);
            }

            string ownStatus = (string)ownFlag?["status"];
            if (ownStatus == "carried" || ownStatus == "dropped")
            {
                string thief = ownStatus == "carried" ? (string)ownFlag["carrierId"] : null;
                foreach (Tank t in NearestTo(new Vec3(ownFlag["pos"])).Take(ownStatus == "carried" ? 2 : 1))
                    Assign(t, "intercept_carrier", thief, ownStatus == "carried" ? "our flag is being carried off" : "our flag lies dropped");
            }

            foreach (Tank t in free.Where(t => t.Health < RetreatHealth).ToList())
                Assign(t, "retreat_repair", "mb-base-" + teamId, "health " + t.Health + " — falling back to repair");

            Vec3 enemyFlagPos = landmarks.TryGetValue("mb-flag-" + enemy, out Vec3 f) ? f : new Vec3(enemyFlag?["pos"]);
            List<Tank> byFlag = NearestTo(enemyFlagPos);
            for (int i = 0; i < byFlag.Count; i++)
            {
                Tank t = byFlag[i];
                if (i == 0)
                    Assign(t, "push", "mb-flag-" + enemy, "nearest to the " + enemy + " flag: runner");
                else if (i == 1 && landmarks.ContainsKey("mb-flank-east") && landmarks.ContainsKey("mb-flank-west"))
                {
                    string flank = t.Pos.DistTo(landmarks["mb-flank-east"]) <= t.Pos.DistTo(landmarks["mb-flank-west"]) ? "mb-flank-east" : "mb-flank-west";
                    Assign(t, "flank", flank, "flanking by " + flank);
                }
                else if (i == 2 && contacts.Count > 0)
                    Assign(t, "suppress_last_known", (string)contacts[0]["id"], "suppressing the surest contact " + (string)contacts[0]["id"]);
                else if (i == byFlag.Count - 1 && byFlag.Count >= 3)
                    Assign(t, "hold", null, "holding as the rear guard");
                else
                    Assign(t, "push", "mb-flag-" + enemy, "pushing on the " + enemy + " flag");
            }
            return result;
        }
    }
}
