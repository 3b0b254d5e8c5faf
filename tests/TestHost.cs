using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using StandIn;
using Xunit;

// The plugin's patches and the stand-in host are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalGuardPlus.Tests
{
    // Starts the plugin the way the loader does, in a fresh BepInEx folder.
    internal static class TestHost
    {
        static bool _default;

        public static string Root { get; private set; }

        public static string ConfigFile => Path.Combine(Root, "config", "lethalguardplus.beta.cfg");

        // A fresh start: every patch removed, a new BepInEx folder holding the given files
        // (relative path, text), then the given plugins loaded before this one.
        public static void Start(IDictionary<string, string> files = null, params Type[] loadFirst)
        {
            new Harmony("tests").UnpatchAll();
            Chainloader.PluginInfos.Clear();
            Root = Path.Combine(Path.GetTempPath(), "lgp-tests", Guid.NewGuid().ToString("N"), "BepInEx");
            Paths.SetRoot(Root);
            foreach (var file in files ?? new Dictionary<string, string>())
                File.WriteAllText(Path.Combine(Root, file.Key), file.Value);
            foreach (var type in loadFirst) Chainloader.Load(type);
            Chainloader.Load(typeof(Plugin));
            _default = files == null && loadFirst.Length == 0;
        }

        public static void Default()
        {
            if (!_default) Start();
        }
    }

    // A setting changed for the length of a using block.
    internal sealed class Setting : IDisposable
    {
        readonly Action _restore;

        Setting(Action restore) => _restore = restore;

        public static Setting Of<T>(ConfigEntry<T> entry, T value)
        {
            var old = entry.Value;
            entry.Value = value;
            return new Setting(() => entry.Value = old);
        }

        public void Dispose() => _restore();
    }

    // A test in a lobby this host runs with the plugin at its defaults; the host leaves the
    // lobby at the end, which clears the guards' per-lobby state.
    public abstract class LobbyTest : IDisposable
    {
        static ulong _lastSteamId = 76561198100000000;
        readonly int _logMark;

        // A fresh lobby, with the plugin freshly started when asked.
        protected LobbyTest(int slots = 6, bool fresh = false)
        {
            if (fresh) TestHost.Start();
            else TestHost.Default();
            _logMark = ManualLogSource.Lines.Count;
            Host = Host.StartLobby(slots);
        }

        protected Host Host { get; }

        protected static ulong NewSteamId() => ++_lastSteamId;

        protected RemoteClient Join(string name = "Crewmate") => Host.Join(NewSteamId(), name);

        // BepInEx log lines written since the test began.
        protected List<string> Log => ManualLogSource.Lines.Skip(_logMark).ToList();

        // The host's chat without the plugin's own notices.
        protected List<string> Said => Host.Chat.Where(l => !l.Contains("[LG+]")).ToList();

        protected bool Reported(RemoteClient client, string rule) =>
            Log.Any(l => l.Contains("[HOST] " + rule + " ") && l.Contains("clientId=" + client.ClientId + " "));

        // ClientRpcs the host has sent since the lobby began.
        protected List<string> SentToClients => Host.Network.SentClientRpcs;

        protected string SessionLog => File.ReadAllText(Path.Combine(TestHost.Root, "LethalGuardPlus.log"));

        public void Dispose() => GameNetworkManager.Instance.Disconnect();
    }
}
