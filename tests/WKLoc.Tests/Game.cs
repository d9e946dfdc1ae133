using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WKLoc.Tests
{
    /// <summary>
    /// One game folder and one plug-in for the whole run, started as the host starts it (Harmony's
    /// patches and the plug-in's statics last for the process). Tests reload as F7 does.
    /// </summary>
    internal static class Game
    {
        public static readonly string Dir = NewGameDir("[Collection]\nEnableTextCollection = true\nEnableTextureCollection = true\n[Hotkeys]\nEnableHotkeys = true\n[Debug]\nLogText = true\n");
        public static readonly string LangDir = Path.Combine(Dir, "BepInEx", "plugins", "WKLoc", "Translation", "ru");
        private static readonly StringWriter Output = new StringWriter();
        private static readonly GameHost Host;
        public static readonly string StartLog;

        static Game()
        {
            File.WriteAllText(Path.Combine(Dir, "scenes.txt"), "Assets/Scenes/Menu.unity\nAssets/Scenes/Level1.unity\n");
            File.WriteAllText(Path.Combine(Dir, "BepInEx", "plugins", "WKLoc", "fonts"), "UnityFS\nTMP_FontAsset main\nTMP_FontAsset alt\nFont main-legacy\nFont alt\n");
            File.WriteAllText(Path.Combine(LangDir, "bad.json"), "{ not json");
            File.WriteAllText(Path.Combine(LangDir, "base.json"), "{'Exact':{'Start game':'Начать игру'}}");
            File.WriteAllText(Path.Combine(LangDir, "resize_rules.json"), "{'Caption':{'scale':0.5,'align':'Center'}}");
            Console.SetOut(TextWriter.Synchronized(Output));
            Host = new GameHost(Dir, Console.Out);
            StartLog = Take();
        }

        /// <summary>A game folder with its config and an empty language folder.</summary>
        public static string NewGameDir(string config)
        {
            string dir = Path.Combine(Path.GetTempPath(), "wkloc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "plugins", "WKLoc", "Translation", "ru", "Texture"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "WKLoc.cfg"), config);
            return dir;
        }

        /// <summary>Runs host actions and returns all that was printed meanwhile.</summary>
        public static string Run(params string[] lines)
        {
            foreach (string line in lines) Host.Run(line);
            return Take();
        }

        private static string Take()
        {
            lock (Console.Out)
            {
                string s = Output.ToString();
                Output.GetStringBuilder().Clear();
                return s;
            }
        }

        /// <summary>The state printed last for object NAME, without its name.</summary>
        public static string Line(string output, string name) =>
            output.Split('\n').Last(l => l.StartsWith(name + ": ")).Substring(name.Length + 2);

        /// <summary>Writes a language-folder file and reloads as F7 does.</summary>
        public static string Write(string file, string json)
        {
            File.WriteAllText(Path.Combine(LangDir, file), json);
            return Run("key F7", "frame");
        }

        public static void WaitFor(string path)
        {
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(50);
            Thread.Sleep(100);
        }

        /// <summary>Reads an 8-bit RGBA PNG with unfiltered rows back: (width, height, rows top first).</summary>
        public static (int, int, byte[]) ReadPng(byte[] png)
        {
            var idat = new MemoryStream();
            int w = 0, h = 0;
            for (int at = 8; at < png.Length;)
            {
                int len = png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
                string type = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
                if (type == "IHDR") { w = png[at + 11]; h = png[at + 15]; }
                if (type == "IDAT") idat.Write(png, at + 8, len);
                at += 12 + len;
            }
            idat.Position = 0;
            var raw = new MemoryStream();
            new ZLibStream(idat, CompressionMode.Decompress).CopyTo(raw);
            byte[] rows = raw.ToArray();
            Assert.All(Enumerable.Range(0, h), y => Assert.Equal(0, rows[y * (w * 4 + 1)]));
            return (w, h, Enumerable.Range(0, h).SelectMany(y => rows.Skip(y * (w * 4 + 1) + 1).Take(w * 4)).ToArray());
        }

        /// <summary>A PNG of w×h red pixels.</summary>
        public static byte[] Png(int w, int h) => WKLoc.Core.PngWriter.EncodeRgba32(Enumerable.Repeat(new byte[] { 255, 0, 0, 255 }, w * h).SelectMany(p => p).ToArray(), w, h, false);
    }
}
