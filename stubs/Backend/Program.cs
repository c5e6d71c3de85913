// Stand-in for TankOff's servers: serves every stand-in server on 127.0.0.1 until Ctrl+C.
// Options (the PHP API's version gate): --newest-version N (the newest build; default 0, every build is
// current), --download <zip> (the newest build's zip, served by the PHP API), --inform <text> (the gate answers
// only this message); the lobby's: --moderator <login> (a chat moderator; repeatable), --news <text> (the news).
using System;
using System.Threading;

namespace TankOff.Backend
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var accounts = new AccountStore();
            using var php = new PhpApiServer(accounts);
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--newest-version" && int.TryParse(value, out int newest)) php.NewestVersion = newest;
                else if (args[i] == "--download" && value != null) php.DownloadZip = System.IO.Path.GetFullPath(value);
                else if (args[i] == "--inform" && value != null) php.Inform = value;
                else if (args[i] == "--moderator" && value != null) php.Lobby.Moderators.Add(value);
                else if (args[i] == "--news" && value != null) php.Lobby.News = value;
                else
                {
                    Console.Error.WriteLine("usage: Backend [--newest-version N] [--download <zip>] [--inform <text>] [--moderator <login>]... [--news <text>]");
                    return 2;
                }
            }

            using var colyseus = new ColyseusRoomServer();
            colyseus.Start(ColyseusRoomServer.DefaultPort);
            Console.WriteLine("Colyseus room server on http://127.0.0.1:" + colyseus.Port + " (WebSocket rooms, GET /rooms)");
            using var nakama = new NakamaServer(accounts);
            nakama.Start(NakamaServer.DefaultPort);
            Console.WriteLine("Nakama API on http://127.0.0.1:" + nakama.Port + " (REST /v2, socket /ws)");
            php.Start(PhpApiServer.DefaultPort);
            Console.WriteLine("PHP API on " + php.Url + " (version gate: newest version " + php.NewestVersion + "; playerLogin, getRank, playerSetCountryCode, playerUpdate, log)");
            using var broker = new IntentBroker();
            broker.Start(IntentBroker.DefaultPort);
            Console.WriteLine("Intent broker on ws://127.0.0.1:" + broker.Port + " (agent match decisions)");

            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
            return 0;
        }
    }
}
