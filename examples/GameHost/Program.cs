// The host example's command line: options, the relay mode, and the loop that runs frames while it reads the
// typed lines (stdin or a script file) and hands them to Host.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Photon.Pun;

namespace GameHost
{
    public static class Program
    {
        const string Options = "Usage: GameHost [--root DIR] [--name NICK] [--room PORT] [--pigs] [--winmm LIB] [--sounds DIR] [SCRIPT]\n"
            + "       GameHost --relay PORT   (only the room's relay on 127.0.0.1:PORT)";

        public static int Main(string[] args)
        {
            var host = new Host();
            string script = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--root": host.Root = Path.GetFullPath(args[++i]); break;
                    case "--name": host.Nick = args[++i]; break;
                    case "--room": host.RoomPort = int.Parse(args[++i]); break;
                    case "--pigs": host.Pigs = true; break;
                    case "--winmm": host.Winmm = Path.GetFullPath(args[++i]); break;
                    case "--sounds": host.Sounds = Path.GetFullPath(args[++i]); break;
                    case "--relay":
                        PhotonRelay.Start(int.Parse(args[++i]));
                        Console.WriteLine($"[relay] Room relay on 127.0.0.1:{args[i]}.");
                        Thread.Sleep(Timeout.Infinite);
                        return 0;
                    case "--help": Console.WriteLine(Options + "\n" + Host.Usage); return 0;
                    default:
                        if (args[i].StartsWith("--")) { Console.Error.WriteLine(Options); return 2; }
                        script = args[i];
                        break;
                }
            }

            // Lines come in on their own thread; frames run on while none is waiting, as the game runs on while one types.
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                using (TextReader input = script != null ? File.OpenText(script) : Console.In)
                    for (string line; (line = input.ReadLine()) != null;) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            host.Load();
            while (!lines.IsCompleted)
            {
                if (!lines.TryTake(out string line)) { host.Frame(); continue; }
                if (script != null) Console.WriteLine("> " + line);
                if (!host.Do(line)) break;
            }
            return 0;
        }
    }
}
