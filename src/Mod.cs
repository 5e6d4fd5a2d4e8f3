/*
 * Adds Harmony prefixes at load time that stop the local player from being hurt, killed or sent
 * back to the start area while a loaded scene's name matches the configured words.
 * OnInitializeMelon creates the preferences first and then finds the game methods to patch by
 * reflection. Each prefix returns false to skip the game method. Every prefix calls InTargetScene,
 * so scene matching is checked again on each call and follows scene loads and preference edits.
 * The shared _seen set limits logging to one message per distinct event, and a prefix that throws
 * returns true so the game method still runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2Cpp;
using Il2CppKeepsake;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

[assembly: MelonInfo(typeof(NoKillFloor.Mod), "NoKillFloor", "1.0.0", null)]

namespace NoKillFloor
{
    public class Mod : MelonMod
    {
        private static MelonPreferences_Entry<bool> _enabled;
        private static MelonPreferences_Entry<bool> _verbose;
        private static MelonPreferences_Entry<bool> _noTurnBack;
        private static MelonPreferences_Entry<string> _scenes;
        private static MelonPreferences_Entry<string> _blockTypes;
        private static MelonLogger.Instance _log;
        /// <summary>
        /// Holds log keys for the whole session and is never cleared. Add returns false for a key
        /// already present, so each key's message is written once.
        /// </summary>
        private static readonly HashSet<string> _seen = new HashSet<string>();

        /// <summary>
        /// The preferences must be created before any patch is applied, because every prefix reads
        /// them. The debug watcher below is installed only if Debug is true at startup, so turning
        /// Debug on later changes logging but patches no more methods.
        /// </summary>
        public override void OnInitializeMelon()
        {
            _log = LoggerInstance;
            var c = MelonPreferences.CreateCategory("NoKillFloor");
            _enabled = c.CreateEntry("Enabled", true, "Turn off the kill floor / damage floors");
            _scenes = c.CreateEntry("SceneNames", "lobby,hangar",
                "Comma-separated words; the mod is active while a loaded scene's name contains one of them. Use * for every scene.");
            // With the empty default, TriggerPrefix never finds a match and blocks nothing.
            _blockTypes = c.CreateEntry("BlockTriggerTypes", "",
                "Comma-separated trigger class names to skip entirely while active (filled in once the culprit is known)");
            _noTurnBack = c.CreateEntry("BlockTurnBack", true,
                "Never get sent back to the start area for going too far away (only in the scenes listed in SceneNames, e.g. the hangar)");
            _verbose = c.CreateEntry("Debug", false,
                "Log every trigger/damage event the mod sees (for troubleshooting)");

            // Debug only: watch every trigger type's handlers and log which ones fire.
            if (_verbose.Value)
            {
                try
                {
                    int n = 0;
                    var wanted = new HashSet<string>
                    {
                        "OnTriggerEnter", "Handle_PlayerEntered", "OnOnPlayerEntered",
                        "TriggerOnOnPlayerEntered", "OnOnShipEntered", "Handle_OnOverlapBegin"
                    };
                    var pre = new HarmonyMethod(typeof(Mod).GetMethod("TriggerPrefix", BindingFlags.NonPublic | BindingFlags.Static));
                    // Scans every type in the assembly that defines PlayerController, which is the
                    // game's own code.
                    foreach (var type in typeof(PlayerController).Assembly.GetTypes())
                    {
                        // Abstract and generic types are skipped. With DeclaredOnly below, a
                        // handler declared only on an abstract base class is never patched here.
                        if (type.IsAbstract || type.IsGenericType) continue;
                        // Matches "Trigger" anywhere in the name, ignoring case, so KillTrigger,
                        // HurtTrigger and PlayerRespawnTrigger all qualify.
                        if (type.Name.IndexOf("Trigger", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        foreach (var m in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            if (!wanted.Contains(m.Name)) continue;
                            // A handler that fails to patch is ignored, so n counts only the
                            // handlers that were patched.
                            try { HarmonyInstance.Patch(m, prefix: pre); n++; }
                            catch { }
                        }
                    }
                    LoggerInstance.Msg("Watching " + n + " trigger handlers");
                }
                catch (Exception e) { LoggerInstance.Error("trigger scan failed: " + e.Message); }
            }

            // The "player left the start area" bounds.
            try
            {
                // The type is looked up by its full name and is null if absent. The ?. below then
                // skips every method, and the warning is logged.
                var bounds = typeof(PlayerController).Assembly.GetType(
                    "Il2CppKeepsake.PlayerTurnBackBounds.PlayerTurnBackBoundsController");
                var pre = new HarmonyMethod(typeof(Mod).GetMethod("TurnBackPrefix", BindingFlags.NonPublic | BindingFlags.Static));
                int n = 0;
                // All three methods get TurnBackPrefix, so while blocking, the controller's
                // SafeUpdate logic is skipped as well as the teleport and the announcement.
                foreach (var name in new[] { "TeleportPlayerBackToShip", "SafeUpdate", "ShowAnnouncement" })
                {
                    var m = bounds?.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance
                        | BindingFlags.Public | BindingFlags.NonPublic);
                    if (m == null) continue;
                    HarmonyInstance.Patch(m, prefix: pre);
                    n++;
                }
                // Also the respawn-trigger variant of the same thing.
                var rt = typeof(PlayerController).Assembly.GetType("Il2CppKeepsake.PlayerRespawnTrigger");
                var handle = rt?.GetMethod("Handle_PlayerEntered", BindingFlags.DeclaredOnly | BindingFlags.Instance
                    | BindingFlags.Public | BindingFlags.NonPublic);
                // In debug mode this handler also receives TriggerPrefix from the scan above,
                // because its name is in the wanted set.
                if (handle != null) { HarmonyInstance.Patch(handle, prefix: pre); n++; }

                // n also counts the respawn-trigger handler, so the message appears if only that
                // was found, and the warning names the controller even when only the respawn
                // trigger is missing.
                if (n > 0) LoggerInstance.Msg("Patched turn-back bounds (" + n + " methods)");
                else LoggerInstance.Warning("PlayerTurnBackBoundsController not found");
            }
            catch (Exception e) { LoggerInstance.Error("turn-back patch failed: " + e); }

            // Direct player kill by KillTrigger.
            try
            {
                // Tries the Il2CppKeepsake namespace first, then Il2Cpp.
                var kt = typeof(PlayerController).Assembly.GetType("Il2CppKeepsake.KillTrigger")
                         ?? typeof(PlayerController).Assembly.GetType("Il2Cpp.KillTrigger");
                var handler = kt?.GetMethod("TriggerOnOnPlayerEntered", BindingFlags.DeclaredOnly
                    | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (handler != null)
                {
                    HarmonyInstance.Patch(handler,
                        prefix: new HarmonyMethod(typeof(Mod).GetMethod("KillTriggerPrefix",
                            BindingFlags.NonPublic | BindingFlags.Static)));
                    LoggerInstance.Msg("Patched KillTrigger");
                }
                else LoggerInstance.Warning("KillTrigger handler not found");
            }
            catch (Exception e) { LoggerInstance.Error("KillTrigger patch failed: " + e); }

            // Hurt zones, player damage, player health and the direct kill.
            try
            {
                // Each tuple gives a type, a method name and the name of the prefix to attach. The
                // whole loop is in one try, so an exception on one entry leaves the later entries
                // unpatched and skips the success message.
                foreach (var (type, name, prefix) in new[]
                {
                    (typeof(HurtTrigger), "TriggerOnOnPlayerEntered", "HurtPrefix"),
                    (typeof(DamageComponent), "TakeDamage", "DamagePrefix"),
                    (typeof(HealthComponent_Base), "DealDamage", "HealthPrefix"),
                    (typeof(HealthComponent_Base), "SetHealth", "HealthPrefix"),
                    (typeof(HealthComponent_Base), "NetSetHealthServer", "HealthPrefix"),
                    (typeof(HealthComponent_Base), "DoHealthModificationOnOthers", "HealthPrefix"),
                    (typeof(PlayerController), "KillLocalPlayer", "KillPrefix")
                })
                    HarmonyInstance.Patch(AccessTools.Method(type, name), prefix: new HarmonyMethod(typeof(Mod), prefix));
                LoggerInstance.Msg("Patched hurt, damage, health and kill methods");
            }
            catch (Exception e) { LoggerInstance.Error("damage patch failed: " + e); }
        }

        /// <summary>
        /// Logs every loaded scene, not just the new one, because InTargetScene matches against all
        /// of them.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            LoggerInstance.Msg("Scene loaded: " + sceneName + " | active scenes: " + SceneList());
        }

        private static string SceneList()
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(SceneManager.GetSceneAt(i).name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Example: with "lobby,hangar" and a loaded scene named "MainHangar_01", the part "hangar"
        /// is a case-insensitive substring, so the result is true. "*" works only as the whole
        /// value; inside a list it is matched as a literal character. Empty parts such as those
        /// from ",," are skipped.
        /// </summary>
        private static bool InTargetScene()
        {
            var names = _scenes.Value;
            if (string.IsNullOrWhiteSpace(names)) return false;
            if (names.Trim() == "*") return true;
            var list = names.Split(',');
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                string sn = SceneManager.GetSceneAt(i).name;
                foreach (var part in list)
                {
                    string p = part.Trim();
                    if (p.Length == 0) continue;
                    if (sn.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a slash-joined name path up to eight ancestors above t. For Root/A/B it returns
        /// "Root/A/B", while deeper hierarchies lose their top levels. The path is used only for
        /// log keys and messages.
        /// </summary>
        private static string PathOf(Transform t)
        {
            string p = t.name;
            int guard = 0;
            while (t.parent != null && guard++ < 8)
            {
                t = t.parent;
                p = t.name + "/" + p;
            }
            return p;
        }

        // ---- Hurt trigger zones ----

        private static bool HurtPrefix(HurtTrigger __instance)
        {
            try
            {
                bool block = _enabled.Value && InTargetScene();
                if (_verbose.Value)
                {
                    // The key includes the block decision, so one zone is logged once while
                    // blocked and once more while allowed.
                    string key = "hurt:" + PathOf(__instance.transform) + ":" + block;
                    if (_seen.Add(key))
                        _log.Msg("HurtTrigger entered: " + PathOf(__instance.transform)
                                 + " damage=" + __instance.m_Damage + " type=" + __instance.m_DamageType
                                 + " defeatOnKill=" + __instance.m_DefeatPlayerOnKill
                                 + " scenes=[" + SceneList() + "] -> " + (block ? "BLOCKED" : "allowed"));
                }
                // Returning false skips the HurtTrigger handler entirely, so the zone does nothing
                // to the player.
                return !block;
            }
            catch (Exception e) { _log.Warning("hurt prefix: " + e.Message); return true; }
        }

        /// <summary>
        /// Only damage components under a PlayerController are handled. Other entities take damage
        /// normally.
        /// </summary>
        private static bool DamagePrefix(DamageComponent __instance, ref DamageInfo damageInfo, ref bool __result)
        {
            try
            {
                // only the player's own damage component
                if (__instance.GetComponentInParent<PlayerController>() == null) return true;
                bool block = _enabled.Value && InTargetScene();
                if (_verbose.Value)
                {
                    // Damage with no sender is logged as "none".
                    string senderPath = damageInfo.m_DamageSender != null ? PathOf(damageInfo.m_DamageSender.transform) : "none";
                    string key = "dmg:" + damageInfo.m_DamageType + ":" + senderPath + ":" + block;
                    if (_seen.Add(key))
                        _log.Msg("Player damage: type=" + damageInfo.m_DamageType + " amount=" + damageInfo.m_Damage
                                 + " sender=" + senderPath + " scenes=[" + SceneList() + "] -> " + (block ? "BLOCKED" : "allowed"));
                }
                // When the call is skipped, TakeDamage reports false to its caller through
                // __result.
                if (block) { __result = false; return false; }
                return true;
            }
            catch (Exception e) { _log.Warning("damage prefix: " + e.Message); return true; }
        }

        // ---- Player health: blocks changes that lower it ----

        private static bool HealthPrefix(HealthComponent_Base __instance, MethodBase __originalMethod, object[] __args)
        {
            try
            {
                // Health changes to components that are not under a PlayerController pass through
                // untouched.
                if (__instance.GetComponentInParent<PlayerController>() == null) return true;
                bool block = _enabled.Value && InTargetScene();
                string name = __originalMethod.Name;
                // DealDamage always counts as damage. Only the two checks below can clear this
                // flag.
                bool looksLikeDamage = true;
                if (name == "SetHealth" || name == "NetSetHealthServer")
                {
                    // Example: with Health 100, SetHealth(40) counts as damage and can be blocked,
                    // while SetHealth(100) passes. If the first argument is not a float, the call
                    // counts as damage.
                    if (__args != null && __args.Length > 0 && __args[0] is float f)
                        looksLikeDamage = f < __instance.Health;
                }
                // A negative amount counts as damage, so -25 can be blocked and +10 always passes.
                if (name == "DoHealthModificationOnOthers" && __args != null && __args.Length > 0 && __args[0] is float hm)
                    looksLikeDamage = hm < 0f;
                // Healing and unchanged values run without being logged, even in a target scene.
                if (!looksLikeDamage) return true;
                if (_verbose.Value)
                {
                    // Logged once per method name and block decision, not once per value.
                    string key = "hp:" + name + ":" + block;
                    if (_seen.Add(key))
                        _log.Msg("Player health change via " + name + " args=" + (__args == null ? "" : string.Join(",", __args))
                                 + " health=" + __instance.Health + " scenes=[" + SceneList() + "] -> " + (block ? "BLOCKED" : "allowed"));
                }
                return !block;
            }
            catch (Exception e) { _log.Warning("health prefix: " + e.Message); return true; }
        }

        // Runs before every trigger's event handling: logs it, and skips the listed
        // types entirely while the mod is active.
        private static bool TriggerPrefix(object __instance, MethodBase __originalMethod)
        {
            try
            {
                // If the instance is not a Component, the path is logged as "?".
                var c = __instance as Component;
                string type = __originalMethod.DeclaringType.Name;
                bool active = _enabled.Value && InTargetScene();
                bool block = false;
                // Example: "KillTrigger, HurtTrigger" is split and each part trimmed, then
                // compared with the declaring type's name ignoring case. A match skips the
                // handler.
                if (active && !string.IsNullOrWhiteSpace(_blockTypes.Value))
                    foreach (var want in _blockTypes.Value.Split(','))
                        if (want.Trim().Equals(type, StringComparison.OrdinalIgnoreCase)) block = true;
                // Logs only in target scenes, whether or not Enabled is on.
                if (_verbose.Value && InTargetScene())
                {
                    string path = c != null ? PathOf(c.transform) : "?";
                    string key = "trg:" + type + ":" + path;
                    if (_seen.Add(key))
                        _log.Msg("Trigger fired: " + type + "." + __originalMethod.Name + " at " + path + (block ? " -> BLOCKED" : ""));
                }
                return !block;
            }
            catch { return true; }
        }

        // Blocks the player being teleported back to the start area for leaving the bounds.
        private static bool TurnBackPrefix(MethodBase __originalMethod)
        {
            try
            {
                // Uses BlockTurnBack instead of Enabled, so turn-back blocking can be switched
                // separately from the damage blocking.
                bool block = _noTurnBack.Value && InTargetScene();
                // The first block of each method is logged even when Debug is off.
                if (block && _seen.Add("tb:" + __originalMethod.DeclaringType.Name + "." + __originalMethod.Name))
                    _log.Msg("Blocked " + __originalMethod.DeclaringType.Name + "." + __originalMethod.Name
                             + " scenes=[" + SceneList() + "]");
                return !block;
            }
            catch { return true; }
        }

        private static bool KillTriggerPrefix()
        {
            // Skips the kill handler only when Enabled is on and a target scene is loaded. It logs
            // nothing.
            try { return !_enabled.Value || !InTargetScene(); }
            catch { return true; }
        }

        private static bool KillPrefix()
        {
            try
            {
                bool block = _enabled.Value && InTargetScene();
                // Unlike the other prefixes, this logs every call because it does not use _seen.
                if (_verbose.Value)
                    _log.Msg("KillLocalPlayer called; scenes=[" + SceneList() + "] -> " + (block ? "BLOCKED" : "allowed"));
                return !block;
            }
            catch (Exception e) { _log.Warning("kill prefix: " + e.Message); return true; }
        }

    }
}
