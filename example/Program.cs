// The host's part: what BepInEx, the game and CSync do with the plugin, printing what came out.
// Run it in the folder where BepInEx/config/ is to be written or read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using CSync.Lib;
using UnityEngine;
using Plugin = NutcrackerConfig.NutcrackerConfig;

// As BepInEx does: create the plugin, and run its Awake as Unity does.
var plugin = new Plugin();
typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
var host = Plugin.Config;
Console.WriteLine($"Settings: {Path.GetFullPath(Path.Combine("BepInEx", "config", "zalleno.NutcrackerConfig.cfg"))}");

// As the game does: run the patched methods of a nutcracker.
var grabbing = new NutcrackerEnemyAI();
grabbing.GrabGun();
Console.WriteLine($"GrabGun: gun value {grabbing.gun.scrapValue}, shells {grabbing.gun.shellsLoaded}");

var speeds = new (string Case, Action<NutcrackerEnemyAI> Set)[]
{
    ("stunned", ai => ai.stunNormalizedTimer = 1f),
    ("walking", ai => ai.currentBehaviourStateIndex = 0),
    ("inspecting", ai => ai.currentBehaviourStateIndex = 1),
    ("reloading", ai => { ai.currentBehaviourStateIndex = 2; ai.reloadingGun = true; }),
    ("chasing", ai => ai.currentBehaviourStateIndex = 2),
    ("near chase", ai => { ai.currentBehaviourStateIndex = 2; ai.targetDistance = 1f; }),
};
Console.WriteLine("Update, move speed: " + string.Join(", ", speeds.Select(speed =>
{
    var ai = new NutcrackerEnemyAI();
    speed.Set(ai);
    ai.Update();
    return $"{speed.Case} {ai.agent.speed}";
})));

var hits = new (string Case, Action<NutcrackerEnemyAI> Set)[]
{
    ("inspecting", ai => ai.isInspecting = true),
    ("reloading", ai => ai.reloadingGun = true),
    ("aiming", ai => ai.aimingGun = true),
};
Console.WriteLine($"HitEnemy(5), Ignore Timing {host.IgnoreTiming.Value}, HP lost: " + string.Join(", ", hits.Select(hit =>
{
    var ai = new NutcrackerEnemyAI();
    hit.Set(ai);
    var hp = ai.enemyHP;
    ai.HitEnemy(5);
    return $"{hit.Case} {hp - ai.enemyHP}";
})));

var reloading = new NutcrackerEnemyAI();
reloading.GrabGun();
reloading.gun.shellsLoaded = 0;
reloading.ReloadGunClientRpc();
Console.WriteLine($"ReloadGunClientRpc: shells {reloading.gun.shellsLoaded}; ReloadGun waits: {string.Join(", ", Run(reloading.ReloadGun()))}");

var aims = new (string Case, Action<NutcrackerEnemyAI> Set)[]
{
    ("first aim", ai => { }),
    ($"aim {host.StartHuntTiming.Value}", ai => ai.timesAimed = host.StartHuntTiming.Value - 1),
    ($"HP {host.FastShotTiming.Value}", ai => ai.enemyHP = host.FastShotTiming.Value),
    ("one shell left", ai => ai.gun.shellsLoaded = 1),
};
foreach (var (name, set) in aims)
{
    var ai = new NutcrackerEnemyAI();
    ai.GrabGun();
    set(ai);
    var waits = Run(ai.AimGun());
    Console.WriteLine($"AimGun, {name}: waits {string.Join(", ", waits)}; shots {ai.shotsFired}, shells left {ai.gun.shellsLoaded}, speed while aiming {ai.agent.speed}, pitch {ai.gunshotPitch:0.00}");
}

// As CSync does when a player joins: the host's synced settings replace the player's own.
var player = new Plugin.NutConfig(new ConfigFile(Path.Combine("BepInEx", "config", "player.cfg")));
ConfigManager.SyncToPlayer(host, player);
Console.WriteLine("Player (player.cfg -> synced from the host):");
foreach (var property in typeof(Plugin.NutConfig).GetProperties().Where(property => property.PropertyType.Name.StartsWith("SyncedEntry")))
{
    dynamic entry = property.GetValue(player);
    Console.WriteLine($"  {property.Name}: {entry.Entry.Value} -> {entry.Value}");
}
Console.WriteLine($"  DebugLog, the player's own: {Plugin.NutConfig.DebugLog.Value}");

// Drives a coroutine as Unity does, returning the seconds of each WaitForSeconds it yields.
static List<float> Run(IEnumerator coroutine)
{
    var waits = new List<float>();
    while (coroutine.MoveNext()) waits.Add(((WaitForSeconds)coroutine.Current).seconds);
    return waits;
}
