/*
 * Stand-in for the game and its Java runtime (javaw.exe): a tiny managed program that Mono runs
 * when the launcher starts "Java". It writes its full command line to the file named by
 * FENDANIX_GAME_LOG (default /tmp/fendanix-game-command.txt), stays alive a few seconds like a
 * starting game, then exits with code 0.
 */
using System;
using System.IO;
using System.Threading;

static class GameStandIn
{
    static int Main(string[] args)
    {
        string log = Environment.GetEnvironmentVariable("FENDANIX_GAME_LOG") ?? "/tmp/fendanix-game-command.txt";
        File.WriteAllText(log, string.Join("\n", args) + "\n");
        Console.WriteLine("Game stand-in started with " + args.Length + " arguments.");
        int seconds;
        if (!int.TryParse(Environment.GetEnvironmentVariable("FENDANIX_GAME_SECONDS"), out seconds)) seconds = 4;
        Thread.Sleep(seconds * 1000);
        return 0;
    }
}
