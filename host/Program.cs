using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Tellatia.Host
{
    /// <summary>
    /// The game's start: Unity's part. Builds the scene (the game, or the UI gallery with -gallery), then runs
    /// frames in real time while lines read on stdin run on the frame thread. Closing stdin ends the run once
    /// its lines are done.
    /// </summary>
    public static class Program
    {
        const float FrameSeconds = 1f / 60f;

        public static int Main(string[] args)
        {
            // What a player keeps between runs, in files beside the program: Unity's preferences and Nebula's store.
            EngineLoop.PlayerPrefsFile = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.json");
            Nebula.NebulaPersistence.StoreFile = Path.Combine(AppContext.BaseDirectory, "nebula-store.json");
            if (Array.IndexOf(args, "-gallery") >= 0) SceneBuilder.OpenGallery();
            else SceneBuilder.OpenGame(args);

            var session = new HostSession(Console.Out);
            var lines = new ConcurrentQueue<string>();
            var stdinClosed = false;
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
                stdinClosed = true;
            }) { IsBackground = true };
            reader.Start();

            var clock = Stopwatch.StartNew();
            var last = 0.0;
            while (!session.Quit && !EngineLoop.QuitRequested)
            {
                while (lines.TryDequeue(out var line)) session.Enqueue(line);
                session.RunDue();
                if (stdinClosed && lines.IsEmpty && session.Idle) break;

                var now = clock.Elapsed.TotalSeconds;
                EngineLoop.Frame((float)Math.Clamp(now - last, 0.001, 0.1));
                last = now;
                var sleep = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
                if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
            }
            // The run ends as a player's does: the game quits (what is kept between runs is written).
            Application.Quit(EngineLoop.ExitCode);
            return EngineLoop.ExitCode;
        }
    }
}
