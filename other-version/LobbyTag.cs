using System.Reflection;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;

namespace LethalGuardPlus
{
    // Lobby list filter. After the host's lobby is created, its modded flag is overwritten
    // so the lobby is listed as a normal (vanilla) game and players who don't tick the
    // "Modded" filter see it in their list.
    internal static class LobbyTag
    {
        /// <summary>
        /// Called from Plugin.Awake after PatchAll, because this patch is applied by hand rather
        /// than through an attribute.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            // The method can be renamed or removed by a game update. Filter-only, so a miss
            // must never stop the plugin.
            try
            {
                // Looked up by name so that a missing method returns null instead of failing to
                // load the type.
                MethodInfo method = AccessTools.Method(typeof(GameNetworkManager), "SteamMatchmaking_OnLobbyCreated");
                if (method == null)
                {
                    Plugin.Log.LogWarning("HideModdedTag: lobby creation method not found, lobby stays in the modded list.");
                    return;
                }
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(LobbyTag), nameof(Postfix)));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"HideModdedTag: patch failed, lobby stays in the modded list. {e}");
            }
        }

        /// <summary>
        /// Harmony binds the parameters by name, so result and lobby must match the patched
        /// method's parameter names.
        /// </summary>
        private static void Postfix(Result result, Lobby lobby)
        {
            // The config is read when each lobby is created, so a change takes effect on the next
            // lobby.
            if (result != Result.OK || !Plugin.HideModdedTag.Value) { return; }
            // Overwrites the lobby's "dmods" metadata key with "f".
            lobby.SetData("dmods", "f");
            Plugin.Log.LogInfo("HideModdedTag: lobby listed as vanilla.");
        }
    }
}
