// The start: plays the host's part. MelonLoader's stand-in loads the mod, the scenes named on the
// command line load, and the player walks into each danger in turn.
using System;
using Il2Cpp;
using Il2CppKeepsake;
using Il2CppKeepsake.PlayerTurnBackBounds;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

// Loads the mod, then additively loads each scene named in args, so the mod's scene hook sees them
// before any danger fires. The code then builds a player and fires each danger in turn. After each
// danger it prints the player's health or distance from the ship, so the output shows which
// effects the mod let through.
MelonMod.Load(typeof(NoKillFloor.Mod).Assembly);
foreach (var sceneName in args)
    SceneManager.LoadScene(sceneName, LoadSceneMode.Additive);

var playerObject = new GameObject("Player");
var player = playerObject.AddComponent<PlayerController>();
var health = playerObject.AddComponent<HealthComponent_Base>();
playerObject.AddComponent<DamageComponent>();
var dangers = new GameObject("Dangers");

T Danger<T>(string name) where T : Component, new()
{
    var danger = new GameObject(name);
    danger.transform.parent = dangers.transform;
    return danger.AddComponent<T>();
}

var hurt = Danger<HurtTrigger>("HurtZone");
hurt.m_Damage = 25f;
hurt.TriggerOnOnPlayerEntered(player);
Console.WriteLine("After HurtTrigger (25 damage): health " + health.Health);

// Lowers health directly, without any trigger or damage path, so the printout shows whether a
// plain drop in health is kept.
health.SetHealth(health.Health - 25f);
Console.WriteLine("After SetHealth (25 lower): health " + health.Health);

Danger<KillTrigger>("KillFloor").TriggerOnOnPlayerEntered(player);
Console.WriteLine("After KillTrigger: health " + health.Health);

var bounds = Danger<PlayerTurnBackBoundsController>("TurnBackBounds");
bounds.m_Player = player;
bounds.m_MaxDistance = 50f;
// 80 is over the 50 limit, so SafeUpdate reaches the teleport, which sets the distance to 0 unless
// that step is blocked.
player.m_DistanceFromShip = 80f;
bounds.SafeUpdate();
Console.WriteLine("After 80 m out of 50 m bounds: distance from ship " + player.m_DistanceFromShip);

// Reset to 80 because the bounds step may have already set it to 0.
player.m_DistanceFromShip = 80f;
Danger<PlayerRespawnTrigger>("RespawnTrigger").Handle_PlayerEntered(player);
Console.WriteLine("After PlayerRespawnTrigger: distance from ship " + player.m_DistanceFromShip);
