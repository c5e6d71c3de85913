// Stand-in for TankOff's servers: serves every stand-in server on 127.0.0.1 until Ctrl+C.
using System;
using System.Threading;

namespace TankOff.Backend
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            using var colyseus = new ColyseusRoomServer();
            colyseus.Start(ColyseusRoomServer.DefaultPort);
            Console.WriteLine("Colyseus room server on http://127.0.0.1:" + colyseus.Port + " (WebSocket rooms, GET /rooms)");
            var accounts = new AccountStore();
            using var nakama = new NakamaServer(accounts);
            nakama.Start(NakamaServer.DefaultPort);
            Console.WriteLine("Nakama API on http://127.0.0.1:" + nakama.Port + " (REST /v2, socket /ws)");

            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
            return 0;
        }
    }
}
