/*
 * Tests how the Nutcracker's settings change its config file, speeds, hits, gun, reload and
 * aiming. PluginFixture starts the plugin once for the whole collection. Each test then changes
 * synced entries through Set, which records the old value so that Dispose puts it back and the
 * next test starts from the defaults. The helpers build a fresh NutcrackerEnemyAI for each case
 * and read the result: agent speed after Update, HP lost after HitEnemy, or the wait times yielded
 * by a coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using CSync.Lib;
using UnityEngine;
using Xunit;
using static NutcrackerConfig.NutcrackerConfig;
using Plugin = NutcrackerConfig.NutcrackerConfig;

/// <summary>
/// Loads the plugin once, as BepInEx does, in a new folder: Harmony's patches hold for the whole run.
/// </summary>
public sealed class PluginFixture
{
    /// <summary>
    /// The current folder is set before Awake runs, so the plugin writes its config file under
    /// Folder/BepInEx/config, which the first test reads.
    /// </summary>
    public PluginFixture()
    {
        Folder = Directory.CreateTempSubdirectory("nutcracker").FullName;
        Directory.SetCurrentDirectory(Folder);
        // Awake is not public, so it is found and called through reflection on a new plugin
        // instance.
        typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Plugin(), null);
    }

    public string Folder { get; }
}

[CollectionDefinition("plugin")]
public class PluginCollection : ICollectionFixture<PluginFixture>
{
}

[Collection("plugin")]
public class PluginTests(PluginFixture fixture) : IDisposable
{
    /// <summary>
    /// The order of these cases matches the order of the six move speed settings in
    /// Each_move_speed_setting_drives_its_case_of_Update. Cases 1 and 4 give the vanilla walk and
    /// chase speeds.
    /// </summary>
    private static readonly Action<NutcrackerEnemyAI>[] MoveCases =
    [
        ai => ai.stunNormalizedTimer = 1f,
        ai => ai.currentBehaviourStateIndex = 0,
        ai => ai.currentBehaviourStateIndex = 1,
        ai => { ai.currentBehaviourStateIndex = 2; ai.reloadingGun = true; },
        ai => ai.currentBehaviourStateIndex = 2,
        ai => { ai.currentBehaviourStateIndex = 2; ai.targetDistance = 1f; },
    ];

    /// <summary>
    /// The order is inspecting, attacking, reloading, aiming, the same as the bool columns of the
    /// Ignore_timing theory.
    /// </summary>
    private static readonly Action<NutcrackerEnemyAI>[] HitCases =
    [
        ai => ai.isInspecting = true,
        ai => ai.currentBehaviourStateIndex = 2,
        ai => ai.reloadingGun = true,
        ai => ai.aimingGun = true,
    ];

    /// <summary>
    /// xUnit builds a new test class instance for each test, so this list holds only the undos of
    /// the current test.
    /// </summary>
    private readonly List<Action> restore = [];

    [Fact]
    public void Loading_writes_every_default_and_keeps_vanilla_behaviour()
    {
        var lines = File.ReadAllLines(Path.Combine(fixture.Folder, "BepInEx", "config", "zalleno.NutcrackerConfig.cfg"));
        // Six sections and 26 entries are expected, with IgnoreTiming stored by its enum member
        // name.
        Assert.Equal(["[Aim Setting]", "[Reload Setting]", "[Gun Setting]", "[Hit Setting]", "[Move Setting]", "[Debug]"], lines.Where(line => line.StartsWith('[')));
        Assert.Equal(26, lines.Count(line => line.Contains(" = ")));
        Assert.Contains("Ignore Timing = Vanilla", lines);

        Assert.Equal([5.5f, 7f], new[] { MoveCases[1], MoveCases[4] }.Select(Speed));
        var ai = Armed();
        Assert.Equal((60, 2), (ai.gun.scrapValue, ai.gun.shellsLoaded));
        // An unchanged armed Nutcracker waits 1.75 before its one shot and 0.35 after it. A second
        // aim waits 1.3, and at 1 HP the first wait is 0.5.
        Assert.Equal([1.75f, 0.35f], Run(ai.AimGun()));
        Assert.Equal([1.3f, 0.35f], Run(ai.AimGun()));
        var dying = Armed();
        dying.enemyHP = 1;
        Assert.Equal([0.5f, 0.35f], Run(dying.AimGun()));
    }

    [Fact]
    public void Saved_values_are_read_on_the_next_start_under_their_section_and_key()
    {
        var path = Path.Combine(fixture.Folder, "edited.cfg");
        _ = new NutConfig(new ConfigFile(path));
        // Renaming "Gun Value" to "Gun Worth" leaves the saved line with no matching key, so
        // GunValue falls back to its default of 60 while the two edited values are read back.
        File.WriteAllText(path, File.ReadAllText(path).Replace("Multi Shot = 1", "Multi Shot = 3")
            .Replace("Ignore Timing = Vanilla", "Ignore Timing = Aiming").Replace("Gun Value = 60", "Gun Worth = 90"));

        var next = new NutConfig(new ConfigFile(path));

        Assert.Equal((3, State.Aiming, 60), (next.MultiShot.Value, next.IgnoreTiming.Value, next.GunValue.Value));
    }

    [Fact]
    public void A_player_runs_on_the_host_settings_but_keeps_their_debug_log()
    {
        var path = Path.Combine(fixture.Folder, "player.cfg");
        File.WriteAllText(path, "[Aim Setting]\nMulti Shot = 1\n[Gun Setting]\nGun Shell = 2\n[Debug]\nLog (Un used) = true\n");
        Set(Config.MultiShot, 3);
        Set(Config.GunShell, 4);

        var player = new NutConfig(new ConfigFile(path));
        // Synced values are copied from the host Config to the player, which overrides the
        // player's 1 and 2. DebugLog is static and not synced, so the player's saved true remains.
        ConfigManager.SyncToPlayer(Config, player);

        Assert.Equal((3, 4, true), (player.MultiShot.Value, player.GunShell.Value, NutConfig.DebugLog.Value));
    }

    [Fact]
    public void Each_move_speed_setting_drives_its_case_of_Update()
    {
        Set(Config.MoveSpeed_Stun, 1f);
        Set(Config.MoveSpeed_Walk, 2f);
        Set(Config.MoveSpeed_Specter, 3f);
        Set(Config.MoveSpeed_Reload, 4f);
        Set(Config.MoveSpeed_Chase, 5f);
        Set(Config.MoveSpeed_NearChase, 6f);

        Assert.Equal([1f, 2f, 3f, 4f, 5f, 6f], MoveCases.Select(Speed));
    }

    [Fact]
    public void Ignore_timing_decides_whether_a_hit_lands_and_damage_clamp_caps_it()
    {
        Set(Config.IgnoreTiming, State.Aiming);
        Set(Config.DamageClamp, 3);

        // With Aiming, only the aiming case takes damage, and the hit of 5 is capped at 3.
        Assert.Equal([0, 0, 0, 3], HitCases.Select(HpLost));
    }

    [Theory]
    [InlineData(State.Vanilla, true, true, false, false)]
    [InlineData(State.Reloading, false, false, true, false)]
    [InlineData(State.Aiming, false, false, false, true)]
    [InlineData((State)7, true, true, false, false)]
    public void Ignore_timing_picks_the_state_in_which_a_hit_lands(State timing, bool inspecting, bool attacking, bool reloading, bool aiming)
    {
        Set(Config.IgnoreTiming, timing);

        Assert.Equal([inspecting, attacking, reloading, aiming], HitCases.Select(set => HpLost(set) > 0));
    }

    [Fact]
    public void Damage_clamp_0_passes_the_damage_through()
    {
        // With the default clamp of 0, the full 5 damage lands.
        Assert.Equal(5, HpLost(HitCases[0]));
    }

    [Fact]
    public void The_gun_and_its_reload_follow_their_settings()
    {
        Set(Config.GunValue, 90);
        Set(Config.GunShell, 4);
        Set(Config.ReloadTime_Start, 1f);
        Set(Config.ReloadTime_Main, 2f);
        Set(Config.ReloadTime_End, 3f);

        var ai = Armed();
        Assert.Equal((90, 4), (ai.gun.scrapValue, ai.gun.shellsLoaded));
        ai.gun.shellsLoaded = 0;
        // The client RPC refills an empty gun to the GunShell setting of 4.
        ai.ReloadGunClientRpc();
        Assert.Equal(4, ai.gun.shellsLoaded);
        Assert.Equal([1f, 2f, 3f], Run(ai.ReloadGun()));
    }

    [Fact]
    public void Aiming_follows_its_timings_waits_speeds_shots_and_pitch()
    {
        Set(Config.GunShell, 4);
        Set(Config.StartHuntTiming, 2);
        Set(Config.MoveSpeed_NormalAim, 1f);
        Set(Config.MoveSpeed_HuntAim, 4f);
        Set(Config.ShotWaitTime_Normal, 0.9f);
        Set(Config.SecondShotTiming, 3);
        Set(Config.ShotWaitTime_Second, 0.4f);
        Set(Config.FastShotTiming, 2);
        Set(Config.ShotWaitTime_Fast, 0.2f);
        Set(Config.MultiShot, 3);
        Set(Config.AfterWaitTime, 0.1f);
        Set(Config.SoundPitch_Min, 1.2f);
        Set(Config.SoundPitch_Max, 1.4f);
        var ai = Armed();

        // Three shots, each followed by the after-shot wait, cost one shell in all.
        Assert.Equal([0.9f, 0.1f, 0.1f, 0.1f], Run(ai.AimGun()));
        // The first aim uses the normal aim speed. The second aim uses the second-shot wait and
        // the hunt speed. At 2 HP, the fast-shot wait takes over.
        Assert.Equal((1f, 3, 3), (ai.agent.speed, ai.shotsFired, ai.gun.shellsLoaded));
        Assert.InRange(ai.gunshotPitch, 1.2f, 1.4f);
        Assert.Equal(0.4f, Run(ai.AimGun())[0]);
        Assert.Equal(4f, ai.agent.speed);
        ai.enemyHP = 2;
        Assert.Equal(0.2f, Run(ai.AimGun())[0]);
    }

    [Fact]
    public void Multi_shot_0_fires_no_shot()
    {
        Set(Config.MultiShot, 0);
        var ai = Armed();

        Assert.Equal([1.75f], Run(ai.AimGun()));
        Assert.Equal(0, ai.shotsFired);
    }

    [Fact]
    public void Nutcrackers_aiming_at_once_keep_their_own_shot_counts()
    {
        Set(Config.MultiShot, 2);
        var (first, second) = (Armed(), Armed());
        var (firstAim, secondAim) = (first.AimGun(), second.AimGun());

        // The single | evaluates both sides, so each loop step advances both coroutines in turn. A
        // || would leave the second coroutine idle until the first one finished.
        while (firstAim.MoveNext() | secondAim.MoveNext()) { }

        // Each Nutcracker fires 2 shots and spends one of its 2 shells, so neither one changes the
        // other's count.
        Assert.Equal((2, 1, 2, 1), (first.shotsFired, first.gun.shellsLoaded, second.shotsFired, second.gun.shellsLoaded));
    }

    public void Dispose() => restore.ForEach(undo => undo());

    private void Set<T>(SyncedEntry<T> entry, T value)
    {
        // The current value is captured before it is overwritten, and Dispose writes it back after
        // the test.
        var saved = entry.Entry.Value;
        restore.Add(() => entry.Entry.Value = saved);
        entry.Entry.Value = value;
    }

    private static NutcrackerEnemyAI Armed()
    {
        var ai = new NutcrackerEnemyAI();
        // GrabGun gives the AI its gun, with the gun value and shell count taken from the
        // settings.
        ai.GrabGun();
        return ai;
    }

    private static float Speed(Action<NutcrackerEnemyAI> set)
    {
        var ai = new NutcrackerEnemyAI();
        set(ai);
        ai.Update();
        return ai.agent.speed;
    }

    private static int HpLost(Action<NutcrackerEnemyAI> set)
    {
        var ai = new NutcrackerEnemyAI();
        set(ai);
        ai.HitEnemy(5);
        // The AI is hit for 5, and the result is 5 minus the remaining HP, so 0 means the hit did
        // not land.
        return 5 - ai.enemyHP;
    }

    private static List<float> Run(IEnumerator coroutine)
    {
        var waits = new List<float>();
        while (coroutine.MoveNext()) waits.Add(((WaitForSeconds)coroutine.Current).seconds);
        return waits;
    }
}
