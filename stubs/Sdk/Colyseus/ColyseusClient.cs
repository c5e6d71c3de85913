// Stands in for the Colyseus Unity client SDK (colyseus-unity-sdk, served by no registry): the client and
// its matchmaking calls, as ColyseusProvider calls them. Matchmaking is an HTTP POST to
// <endpoint>/matchmake/<create|joinById|joinOrCreate>/<name or id> with the join options as JSON; the server
// answers a seat reservation {room:{roomId,name}, sessionId} (or {code,error}), and the room is then a
// WebSocket to <endpoint>/<roomId>?sessionId=<id>. The endpoint may be http(s):// or ws(s)://.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Colyseus
{
    public class ColyseusClient
    {
        private static readonly HttpClient s_Http = new HttpClient();
        private readonly Uri _http, _ws;

        public ColyseusClient(string endpoint)
        {
            var uri = new Uri(endpoint.TrimEnd('/') + "/");
            bool secure = uri.Scheme == "https" || uri.Scheme == "wss";
            _http = new UriBuilder(uri) { Scheme = secure ? "https" : "http" }.Uri;
            _ws = new UriBuilder(uri) { Scheme = secure ? "wss" : "ws" }.Uri;
        }

        public Task<ColyseusRoom<T>> Create<T>(string roomName, Dictionary<string, object> options = null)
            => MatchMake<T>("create", roomName, options);

        public Task<ColyseusRoom<T>> JoinById<T>(string roomId, Dictionary<string, object> options = null)
            => MatchMake<T>("joinById", roomId, options);

        public Task<ColyseusRoom<T>> JoinOrCreate<T>(string roomName, Dictionary<string, object> options = null)
            => MatchMake<T>("joinOrCreate", roomName, options);

        private async Task<ColyseusRoom<T>> MatchMake<T>(string method, string target, Dictionary<string, object> options)
        {
            var body = new StringContent(JsonConvert.SerializeObject(options ?? new Dictionary<string, object>()), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = await s_Http.PostAsync(new Uri(_http, "matchmake/" + method + "/" + Uri.EscapeDataString(target ?? "")), body))
            {
                JObject reply = JObject.Parse(await response.Content.ReadAsStringAsync());
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException("matchmake " + method + " failed (" + reply["code"] + "): " + reply["error"]);
                var room = new ColyseusRoom<T>((string)reply["room"]["roomId"]);
                await room.Connect(new Uri(_ws, room.RoomId + "?sessionId=" + Uri.EscapeDataString((string)reply["sessionId"])));
                return room;
            }
        }
    }
}
