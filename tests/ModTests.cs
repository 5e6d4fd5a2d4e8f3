/*
 * Drives the mod through the stubs. The static constructor captures console output, turns Debug on
 * and loads the mod once, and each test instance resets the other settings. Tests load scenes,
 * fire game methods on a player whose health starts at 100, and check health, distance or the
 * captured log. Settings, scenes and log are shared statics, so parallel runs are off.
 */
using System;
using System.IO;
using Il2Cpp;
using Il2CppKeepsake;
using Il2CppKeepsake.PlayerTurnBackBounds;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoKillFloor.Tests
{
    // Harmony patches and the mod's settings are process-wide: the mod is loaded once, with Debug on.
    public class ModTests
    {
        /// <summary>
        /// Holds every console line of the whole run, load messages included, and is never cleared,
        /// so checks use Contains or count matches over everything logged so far.
        /// </summary>
        private static readonly StringWriter _out = new StringWriter();
        private static readonly MelonPreferences_Category _settings;
        private static readonly string _sceneNamesAtLoad;

        static ModTests()
        {
            // Redirected before Load so the load-time messages, which the stub logger writes to
            // Console, end up in _out.
            Console.SetOut(TextWriter.Synchronized(_out));
            _settings = MelonPreferences.CreateCategory("NoKillFloor");
            // CreateEntry hands back the existing entry for a key, so when the mod later creates
            // Debug it gets this entry, already true.
            _settings.CreateEntry("Debug", false, "").Value = true;
            MelonMod.Load(typeof(Mod).Assembly);
            // Read after Load, so it returns the entry the mod created with its value; the empty
            // default here is ignored.
            _sceneNamesAtLoad = _settings.CreateEntry("SceneNames", "", "").Value;
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so these lines restore the four settings that
        /// tests change.
        /// </summary>
        public ModTests()
        {
            Set("Enabled", true);
            Set("SceneNames", "lobby,hangar");
            Set("BlockTriggerTypes", "");
            Set("BlockTurnBack", true);
        }

        private static string Log => _out.ToString();

        /// <summary>
        /// The value's type must match the type the entry was first created with, since CreateEntry
        /// casts the stored entry; a string for a bool entry throws InvalidCastException.
        /// </summary>
        private static void Set<T>(string key, T value) { _settings.CreateEntry(key, value, "").Value = value; }

        private static void Scene(params string[] names)
        {
            // Loading with Single clears the stub's scene list first, so afterwards only the given
            // names are loaded.
            SceneManager.LoadScene(names[0], LoadSceneMode.Single);
            for (int i = 1; i < names.Length; i++) SceneManager.LoadScene(names[i], LoadSceneMode.Additive);
        }

        private static PlayerController Player()
        {
            var o = new GameObject("Player");
            o.AddComponent<HealthComponent_Base>();
            o.AddComponent<DamageComponent>();
            return o.AddComponent<PlayerController>();
        }

        private static float Health(Component c) => c.gameObject.GetComponent<HealthComponent_Base>().Health;

        /// <summary>
        /// The room parent gives the danger a path such as HurtRoom/Lava, which the expected log
        /// lines use.
        /// </summary>
        private static T Danger<T>(string room, string name) where T : Component, new()
        {
            var o = new GameObject(name);
            o.transform.parent = new GameObject(room).transform;
            return o.AddComponent<T>();
        }

        /// <summary>
        /// Returns 100 when the kill was stopped and 0 when it went through, since the stub's
        /// KillLocalPlayer sets health to 0.
        /// </summary>
        private static float Kill(string scene)
        {
            Scene(scene);
            var player = Player();
            new GameObject("KillFloor").AddComponent<KillTrigger>().TriggerOnOnPlayerEntered(player);
            return Health(player);
        }

        [Fact]
        public void LoadingFindsTheModCreatesItsSettingsAndPatches()
        {
            Assert.Equal("lobby,hangar", _sceneNamesAtLoad);
            Assert.Contains("[NoKillFloor] Watching 3 trigger handlers", Log);
            Assert.Contains("[NoKillFloor] Patched turn-back bounds (4 methods)", Log);
            Assert.Contains("[NoKillFloor] Patched KillTrigger", Log);
            Assert.Contains("[NoKillFloor] Patched hurt, damage, health and kill methods", Log);
        }

        [Fact]
        public void KillFloorIsSkippedOnlyInListedScenesWhileEnabled()
        {
            // Hangar matches the listed hangar despite case. Mission is not listed. With Enabled
            // off, the kill goes through even in Hangar.
            Assert.Equal(100f, Kill("Hangar"));
            Assert.Equal(0f, Kill("Mission"));
            Set("Enabled", false);
            Assert.Equal(0f, Kill("Hangar"));
        }

        [Fact]
        public void TurnBackIsBlockedInListedScenesEvenWithEnabledOff()
        {
            // Sums the distance after the bounds check and after the respawn trigger: 80 + 80 =
            // 160 when both are blocked, 0 + 0 = 0 when both run.
            float TurnBack(string scene)
            {
                Scene(scene);
                var player = Player();
                var bounds = Danger<PlayerTurnBackBoundsController>("Bounds", "Edge");
                bounds.m_Player = player;
                bounds.m_MaxDistance = 50f;
                player.m_DistanceFromShip = 80f;
                bounds.SafeUpdate();
                float afterBounds = player.m_DistanceFromShip;
                Danger<PlayerRespawnTrigger>("Bounds", "Respawn").Handle_PlayerEntered(player);
                return afterBounds + player.m_DistanceFromShip;
            }

            // Enabled is off, yet Hangar still gives 160, so BlockTurnBack, not Enabled, decides
            // these two.
            Set("Enabled", false);
            Assert.Equal(160f, TurnBack("Hangar"));
            Assert.Equal(0f, TurnBack("Mission"));
            Set("BlockTurnBack", false);
            Assert.Equal(0f, TurnBack("Hangar"));
        }

        [Fact]
        public void EveryLoadedSceneIsLogged()
        {
            Scene("LogFirst", "LogSecond");
            Assert.Contains("[NoKillFloor] Scene loaded: LogSecond | active scenes: LogFirst, LogSecond", Log);
        }

        [Fact]
        public void SceneNamesChooseTheScenes()
        {
            // Expected: * matches any scene, and a blank list matches none. lobby matches
            // MainLobby as a case-blind part of the name, and an empty item between commas matches
            // nothing.
            Set("SceneNames", "*");
            Assert.Equal(100f, Kill("Anywhere"));
            Set("SceneNames", " ");
            Assert.Equal(0f, Kill("Hangar"));
            Set("SceneNames", "lobby");
            Assert.Equal(100f, Kill("MainLobby"));
            Set("SceneNames", "lobby,,hangar");
            Assert.Equal(0f, Kill("Mission"));
        }

        [Fact]
        public void DebugLogsEachTriggerOnceAndSkipsListedTypes()
        {
            // With BlockTurnBack off, only BlockTriggerTypes can block the respawn trigger; its
            // list has mixed case and a space after the comma.
            Set("BlockTurnBack", false);
            Set("BlockTriggerTypes", "KillTrigger, playerrespawntrigger");
            Scene("Hangar");
            var player = Player();
            var respawn = Danger<PlayerRespawnTrigger>("DebugRoom", "Respawn");
            player.m_DistanceFromShip = 80f;
            respawn.Handle_PlayerEntered(player);
            respawn.Handle_PlayerEntered(player);
            Assert.Equal(80f, player.m_DistanceFromShip);
            string line = "Trigger fired: PlayerRespawnTrigger.Handle_PlayerEntered at DebugRoom/Respawn -> BLOCKED";
            // Split gives two parts only if the line appears once in the whole log, so the second
            // firing must not log it again; distance 80 shows both firings were blocked.
            Assert.Equal(2, Log.Split(line).Length);

            Set("Enabled", false);
            respawn.Handle_PlayerEntered(player);
            Assert.Equal(0f, player.m_DistanceFromShip);
        }

        [Fact]
        public void HurtZonesAreBlockedInListedScenes()
        {
            // The player exists before the scene loads. In Mission, 25 damage goes through, from
            // 100 to 75. In Hangar it is blocked, so health stays at 75.
            var player = Player();
            var hurt = Danger<HurtTrigger>("HurtRoom", "Lava");
            hurt.m_Damage = 25f;
            Scene("Mission");
            hurt.TriggerOnOnPlayerEntered(player);
            Assert.Equal(75f, Health(player));
            Scene("Hangar");
            hurt.TriggerOnOnPlayerEntered(player);
            Assert.Equal(75f, Health(player));
            Assert.Contains("HurtTrigger entered: HurtRoom/Lava damage=25 type=Generic defeatOnKill=False scenes=[Mission] -> allowed", Log);
            Assert.Contains("HurtTrigger entered: HurtRoom/Lava damage=25 type=Generic defeatOnKill=False scenes=[Hangar] -> BLOCKED", Log);
        }

        [Fact]
        public void OnlyThePlayersDamageIsBlocked()
        {
            Scene("Hangar");
            var player = Player().gameObject.GetComponent<DamageComponent>();
            var crate = new GameObject("Crate");
            crate.AddComponent<HealthComponent_Base>();
            var other = crate.AddComponent<DamageComponent>();
            // Only the player's DamageComponent refuses the damage (false, health 100); the
            // crate's takes 10 and drops to 90.
            Assert.False(player.TakeDamage(new DamageInfo { m_Damage = 10f }));
            Assert.True(other.TakeDamage(new DamageInfo { m_Damage = 10f }));
            Assert.Equal(100f, Health(player));
            Assert.Equal(90f, Health(other));
        }

        [Fact]
        public void PlayerHealthMayRiseButNotFall()
        {
            Scene("Hangar");
            var health = Player().gameObject.GetComponent<HealthComponent_Base>();
            // In Hangar, every call that would lower the player's health leaves it at 100. Rises
            // go through: 120, then +5 gives 125. A non-player object can still drop to 10.
            health.SetHealth(80f);
            health.NetSetHealthServer(80f);
            health.DealDamage(10f);
            health.DoHealthModificationOnOthers(-5f);
            Assert.Equal(100f, health.Health);
            health.SetHealth(120f);
            health.DoHealthModificationOnOthers(5f);
            Assert.Equal(125f, health.Health);

            var crate = new GameObject("Barrel").AddComponent<HealthComponent_Base>();
            crate.SetHealth(10f);
            Assert.Equal(10f, crate.Health);
        }

        [Fact]
        public void KillLocalPlayerIsBlockedInListedScenes()
        {
            // Blocked in the listed Hangar, so health stays at 100; in Mission it goes through and
            // health drops to 0.
            Scene("Hangar");
            var player = Player();
            player.KillLocalPlayer();
            Assert.Equal(100f, Health(player));
            Scene("Mission");
            player.KillLocalPlayer();
            Assert.Equal(0f, Health(player));
        }
    }
}
