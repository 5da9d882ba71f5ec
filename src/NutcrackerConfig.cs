/*
 * Registers a BepInEx plugin that loads a set of enemy tuning values from the plugin's config file
 * and installs the Harmony patches in this assembly. Most of the values are wrapped as CSync
 * synced entries. Awake first builds the NutConfig instance into the static Config field and only
 * then applies the patches. The patches' helper getters read values through that field each time
 * the patched game code runs. The State enum selects which enemy condition the hit patch's branch
 * tests.
 */
using BepInEx;
using CSync.Lib;
using CSync.Extensions;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace NutcrackerConfig;

/// <summary>
/// The GUID string here is also the Harmony id and the name passed to the synced config base, so
/// the three stay identical.
/// </summary>
[BepInPlugin("zalleno.NutcrackerConfig", "NutcrackerConfig", "2.0.1")]
[BepInDependency("com.sigurd.csync", "5.0.1")]
public class NutcrackerConfig : BaseUnityPlugin
{
    /// <summary>
    /// PatchAll on this instance applies every class marked with HarmonyPatch in the assembly, so
    /// each patch class is picked up without being listed.
    /// </summary>
    private readonly Harmony harmony = new("zalleno.NutcrackerConfig");
    /// <summary>
    /// Assigned in Awake only after NutConfig is constructed, so it is still null while the
    /// NutConfig constructor runs.
    /// </summary>
    internal static ManualLogSource mls;
    /// <summary>
    /// Shared static that every patch getter dereferences; it has to be set before any patched game
    /// method executes.
    /// </summary>
    internal static NutConfig Config;

    /// <summary>
    /// The order matters: building Config before PatchAll means no patched method can run while
    /// Config is still null.
    /// </summary>
    private void Awake()
    {
        Config = new NutConfig(base.Config);
        mls = Logger;

        mls.LogInfo("Starting NutcrackerConfig...");
        harmony.PatchAll();
    }
    

    /// <summary>
    /// Holds every tunable value for the enemy. Each property is bound to a section and key in the
    /// config file.
    /// </summary>
    public class NutConfig : SyncedConfig2<NutConfig>
    {
        /// <summary>
        /// The attribute is applied to each auto-property's backing field rather than the property,
        /// which is where CSync looks for entries to synchronize.
        /// </summary>
        [field: SyncedEntryField] public SyncedEntry<int> StartHuntTiming { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<int> FastShotTiming { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<int> SecondShotTiming { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> ShotWaitTime_Fast { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> ShotWaitTime_Second { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> ShotWaitTime_Normal { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> SoundPitch_Min { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> SoundPitch_Max { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<int> MultiShot { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> AfterWaitTime { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> ReloadTime_Start { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> ReloadTime_Main { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> ReloadTime_End { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<int> GunValue { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<int> GunShell { get; private set; }
        /// <summary>
        /// Read by HitPatch.StateCheck on every hit to choose which enemy flag decides whether the
        /// hit branch runs.
        /// </summary>
        [field: SyncedEntryField] public SyncedEntry<State> IgnoreTiming { get; private set; }
        /// <summary>
        /// Read by HitPatch.DamageCheck. Zero leaves the value unchanged, and any other value
        /// becomes the upper bound of a clamp.
        /// </summary>
        [field: SyncedEntryField] public SyncedEntry<int> DamageClamp { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> MoveSpeed_HuntAim { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> MoveSpeed_NormalAim { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> MoveSpeed_Stun { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> MoveSpeed_Walk { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> MoveSpeed_Specter { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> MoveSpeed_Chase { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> MoveSpeed_Reload { get; private set; }
        [field: SyncedEntryField] public SyncedEntry<float> MoveSpeed_NearChase { get; private set; }
        /// <summary>
        /// A plain static entry, not synced, so each machine keeps its own value rather than
        /// receiving one from the host.
        /// </summary>
        public static ConfigEntry<bool> DebugLog { get; private set; }

        /// <summary>
        /// The section and key pairs below are the identifiers stored in the config file. Changing
        /// a key's text means a previously saved value under the old key is no longer read, and the
        /// default is used instead.
        /// </summary>
        public NutConfig(ConfigFile cfg) : base("zalleno.NutcrackerConfig")
        {
            // Each BindSyncedEntry call takes a definition, a default value and a description, and
            // returns an entry whose Value the patches read later.
            StartHuntTiming = cfg.BindSyncedEntry(new ConfigDefinition("Aim Setting", "Start Hunt Timing"), 3, new ConfigDescription("The timing at which the character begins to shoot while moving (based on the number of times the character readies to shoot, not the number of shots fired; by default, this starts from the preparation for the third shot)"));
            FastShotTiming = cfg.BindSyncedEntry(new ConfigDefinition("Aim Setting", "Fast Shot Timing"), 1, new ConfigDescription("The timing at which the character is considered near death (when HP falls below this value; by default, this starts at 1 HP)"));
            SecondShotTiming = cfg.BindSyncedEntry(new ConfigDefinition("Aim Setting", "Second Shot Timing"), 1, new ConfigDescription("The timing at which shooting begins slightly earlier (when falls below this value; by default, when only one shot remains)"));
            ShotWaitTime_Fast = cfg.BindSyncedEntry(new ConfigDefinition("Aim Setting", "Shot Wait Time (Fast)"), 0.5f, new ConfigDescription("Delay when firing dying"));
            ShotWaitTime_Second = cfg.BindSyncedEntry(new ConfigDefinition("Aim Setting", "Shot Wait Time (Second)"), 1.3f, new ConfigDescription("Delay when firing slightly earlier"));
            ShotWaitTime_Normal = cfg.BindSyncedEntry(new ConfigDefinition("Aim Setting", "Shot Wait Time (Normal)"), 1.75f, new ConfigDescription("Delay when firing normally"));
            SoundPitch_Min = cfg.BindSyncedEntry(new ConfigDefinition("Aim Setting", "Sound Pitch (Min)"), 0.9f, new ConfigDescription("Minimum pitch of the sound that plays after firing"));
            SoundPitch_Max = cfg.BindSyncedEntry(new ConfigDefinition("Aim Setting", "Sound Pitch (Max)"), 1.1f, new ConfigDescription("Maximum pitch of the sound that plays after firing"));
            MultiShot = cfg.BindSyncedEntry(new ConfigDefinition("Aim Setting", "Multi Shot"), 1, new ConfigDescription("Number of shots fired per bullet (e.g., setting this to 3 fires 3 shots per bullet; the default is 1 shot)"));
            AfterWaitTime = cfg.BindSyncedEntry(new ConfigDefinition("Aim Setting", "After Shot Wait Time"), 0.35f, new ConfigDescription("The wait time after firing a shot. (If Multi Shot is set to 2 or higher, there will be a pause equal to this value between shots. (Example: 1st shot > 0.35 seconds > 2nd shot > 0.35 seconds))"));
            ReloadTime_Start = cfg.BindSyncedEntry(new ConfigDefinition("Reload Setting", "Reload Time (Start)"), 0.32f, new ConfigDescription("Duration of the animation when reloading begins (Since the animation may be skipped, changing this value is not recommended)"));
            ReloadTime_Main = cfg.BindSyncedEntry(new ConfigDefinition("Reload Setting", "Reload Time (Main)"), 0.92f, new ConfigDescription("Reload wait time"));
            ReloadTime_End = cfg.BindSyncedEntry(new ConfigDefinition("Reload Setting", "Reload Time (End)"), 0.50f, new ConfigDescription("Duration of the animation when reloading ends (Changing this value is not recommended, as the animation may be skipped.)"));
            GunValue = cfg.BindSyncedEntry(new ConfigDefinition("Gun Setting", "Gun Value"), 60, new ConfigDescription("Value of the gun"));
            // Both the GrabGun patch and the ReloadGunClientRpc patch read this entry, so the
            // count set here is what both patched methods use.
            GunShell = cfg.BindSyncedEntry(new ConfigDefinition("Gun Setting", "Gun Shell"), 2, new ConfigDescription("Maximum number of rounds the Nutcracker can hold"));


            // The Vanilla default makes StateCheck evaluate the inspecting flag or behaviour state
            // index 2, which is the same condition its default branch uses.
            IgnoreTiming = cfg.BindSyncedEntry(new ConfigDefinition("Hit Setting", "Ignore Timing"), State.Vanilla, new ConfigDescription("Timing at which damage is dealt"));
            DamageClamp = cfg.BindSyncedEntry(new ConfigDefinition("Hit Setting", "Damage Clamp"), 0, new ConfigDescription("Maximum damage dealt at one time (if set to 0, damage clamping is disabled)"));

            MoveSpeed_HuntAim = cfg.BindSyncedEntry(new ConfigDefinition("Move Setting", "Move Speed (HuntAim)"), 2.25f, new ConfigDescription("Movement speed while shooting while walking"));
            MoveSpeed_NormalAim = cfg.BindSyncedEntry(new ConfigDefinition("Move Setting", "Move Speed (NormalAim)"), 0f, new ConfigDescription("Movement speed while shooting while walking before starting to shoot"));
            MoveSpeed_Stun = cfg.BindSyncedEntry(new ConfigDefinition("Move Setting", "Move Speed (Stun)"), 0f, new ConfigDescription("Movement speed while stunned"));
            MoveSpeed_Walk = cfg.BindSyncedEntry(new ConfigDefinition("Move Setting", "Move Speed (Walk)"), 5.5f, new ConfigDescription("Movement speed while wandering"));
            MoveSpeed_Specter = cfg.BindSyncedEntry(new ConfigDefinition("Move Setting", "Move Speed (Specter)"), 0f, new ConfigDescription("Movement speed while scouting"));
            MoveSpeed_Chase = cfg.BindSyncedEntry(new ConfigDefinition("Move Setting", "Move Speed (Chase)"), 7f, new ConfigDescription("Movement speed while chasing"));
            MoveSpeed_Reload = cfg.BindSyncedEntry(new ConfigDefinition("Move Setting", "Move Speed (Reload)"), 0f, new ConfigDescription("Movement speed while reloading"));
            // The key text, including its nested parentheses, is the stored identifier and must
            // stay exactly as written to keep matching saved values.
            MoveSpeed_NearChase = cfg.BindSyncedEntry(new ConfigDefinition("Move Setting", "Move Speed (NearChase(Un used?))"), 0f, new ConfigDescription("Movement speed of something while chasing (I tested this but couldn’t figure it out, so I recommend leaving it as is)"));

            // Uses Bind rather than BindSyncedEntry, so this entry is local only.
            DebugLog = cfg.Bind(new ConfigDefinition("Debug", "Log (Un used)"), false, new ConfigDescription("Whether to output debug logs"));
            // Registration comes after every entry has been bound, so all synced properties
            // already hold their entries when CSync sees the instance.
            ConfigManager.Register(this);
        }
    }
    /// <summary>
    /// Selects which condition HitPatch.StateCheck evaluates. Vanilla, the configured default,
    /// tests the inspecting flag or behaviour state index 2. Reloading tests the reloading flag and
    /// Aiming tests the aiming flag.
    /// </summary>
    public enum State
    {
        Vanilla,
        Reloading,
        Aiming
    }   
}   
