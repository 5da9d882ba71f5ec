/*
 * Harmony transpilers that rewrite the IL of several NutcrackerEnemyAI methods and of a nested
 * ReloadGun iterator's MoveNext. Each transpiler copies the instruction stream into a list and
 * edits it at fixed positions. Mostly it removes one instruction and inserts, in its place, a call
 * to a parameterless static getter. As a result, values are read from NutcrackerConfig.Config each
 * time the game code runs rather than once at patch time. HitEnemy additionally gets a conditional
 * branch on a configurable state check and a filter on an int value.
 */
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using System.Reflection.Emit;
using UnityEngine;

namespace NutcrackerConfig
{
    /// <summary>
    /// Replaces six instructions in Update with calls to the movement-speed getters below.
    /// </summary>
    [HarmonyPatch(typeof(NutcrackerEnemyAI), "Update")]
    public class UpdatePatch
    {
        /// <summary>
        /// Each RemoveAt followed by Insert at the same index keeps the list length unchanged, so
        /// every later index still names its original position. For example, after the swap at 59,
        /// index 129 is still the original 129th instruction. Each replaced instruction must push
        /// exactly one float, because the inserted call takes nothing and pushes one float.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();

            //BehaviourState スタン状態
            code.RemoveAt(59);
            code.Insert(59, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UpdatePatch), nameof(GetMoveSpeed_Stun))));

            //BehaviourState 歩行
            //5.5f
            code.RemoveAt(129);
            code.Insert(129, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UpdatePatch), nameof(GetMoveSpeed_Walk))));

            //BehaviourState 探索
            code.RemoveAt(214);
            code.Insert(214, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UpdatePatch), nameof(GetMoveSpeed_Specter))));

            //BehaviourState リロード
            code.RemoveAt(297);
            code.Insert(297, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UpdatePatch), nameof(GetMoveSpeed_Reload))));

            //BehaviourState 追跡
            //7f
            code.RemoveAt(302);
            code.Insert(302, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UpdatePatch), nameof(GetMoveSpeed_Chase))));

            //BehaviourState(不明)
            code.RemoveAt(446);
            code.Insert(446, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UpdatePatch), nameof(GetMoveSpeed_NearChase))));

            return code;
        }
        /// <summary>
        /// Each getter reads Value at call time, so a changed or host-synced setting applies on the
        /// next Update without repatching.
        /// </summary>
        public static float GetMoveSpeed_Stun() => NutcrackerConfig.Config.MoveSpeed_Stun.Value;
        public static float GetMoveSpeed_Walk() => NutcrackerConfig.Config.MoveSpeed_Walk.Value; 
        public static float GetMoveSpeed_Specter() => NutcrackerConfig.Config.MoveSpeed_Specter.Value; 
        public static float GetMoveSpeed_Chase() => NutcrackerConfig.Config.MoveSpeed_Chase.Value; 
        public static float GetMoveSpeed_Reload() => NutcrackerConfig.Config.MoveSpeed_Reload.Value; 
        public static float GetMoveSpeed_NearChase() => NutcrackerConfig.Config.MoveSpeed_NearChase.Value;
    }

    /// <summary>
    /// Replaces a condition in HitEnemy with StateCheck and passes one int through DamageCheck.
    /// </summary>
    [HarmonyPatch(typeof(NutcrackerEnemyAI), "HitEnemy")]
    public class HitPatch
    {
        /// <summary>
        /// The FieldInfo handles are looked up once and read by reflection on every hit.
        /// </summary>
        static readonly FieldInfo inAiming = AccessTools.Field(typeof(NutcrackerEnemyAI), "aimingGun");
        static readonly FieldInfo inInspecting = AccessTools.Field(typeof(NutcrackerEnemyAI), "isInspecting");
        static readonly FieldInfo inReloading = AccessTools.Field(typeof(NutcrackerEnemyAI), "reloadingGun");

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            var code = instructions.ToList();

            Label skipHit = generator.DefineLabel();

            // Removing six instructions and inserting two shrinks the list by four. Index 25 below
            // therefore lands before original instruction 29. After that insert, index 28 lands
            // before original 31.
            code.RemoveRange(11, 6);
            // StateCheck takes one parameter, so this call pops the value on top of the stack as
            // the instance; the instruction just before index 11 must push it.
            code.Insert(11, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(HitPatch), nameof(StateCheck))));
            // Pops StateCheck's result. When it is false, execution jumps to the labelled Nop and
            // skips every instruction between here and that Nop.
            code.Insert(12, new CodeInstruction(OpCodes.Brfalse_S, skipHit));

            // DamageCheck pops the int on top of the stack at this point and pushes its possibly
            // clamped replacement, leaving the stack depth unchanged.
            code.Insert(25, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(HitPatch), nameof(DamageCheck))));


            // The Nop exists only to carry the skipHit label, giving the branch a target that has
            // no effect of its own.
            code.Insert(28, new CodeInstruction(OpCodes.Nop).WithLabels(skipHit));

            return code;
        }

        /// <summary>
        /// Vanilla requires the inspecting flag or behaviour state index 2. Reloading and Aiming
        /// each read a single flag. The default branch covers enum values outside the three named
        /// ones and falls back to the Vanilla condition.
        /// </summary>
        private static bool StateCheck(NutcrackerEnemyAI __instance)
        {
            // 設定で判定を切り替える
            switch (NutcrackerConfig.Config.IgnoreTiming.Value)
            {
                case NutcrackerConfig.State.Vanilla:
                    return (bool)inInspecting.GetValue(__instance) || (__instance.currentBehaviourStateIndex == 2);
                case NutcrackerConfig.State.Reloading:
                    return (bool)inReloading.GetValue(__instance);
                case NutcrackerConfig.State.Aiming:
                    return (bool)inAiming.GetValue(__instance);
                default:
                    return (bool)inInspecting.GetValue(__instance) || (__instance.currentBehaviourStateIndex == 2);
            }
            
        }
        /// <summary>
        /// With DamageClamp set to 2, a damage of 5 returns 2 and a damage of -3 returns 0. With
        /// DamageClamp set to 0, both values return unchanged.
        /// </summary>
        private static int DamageCheck(int damage)
        {
            if(NutcrackerConfig.Config.DamageClamp.Value == 0)
            {
                return damage;
            }
            else
            {
                return Mathf.Clamp(damage, 0, NutcrackerConfig.Config.DamageClamp.Value);
            }
        }

    }
    /// <summary>
    /// Swaps two instructions in GrabGun for calls to the getters below.
    /// </summary>
    [HarmonyPatch(typeof(NutcrackerEnemyAI), "GrabGun")]
    public class GrabPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();

            // The instruction at index 17 becomes a call pushing GunValue, and the one at 47
            // becomes a call pushing GunShell. Each swap keeps the list length, so 47 is still the
            // original position.
            code.RemoveAt(17);
            // GrabPatch and ReloadGunClientRpcPatch both read GunShell, so grabbing and reloading use
            // the same capacity.
            code.Insert(17, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(GrabPatch), nameof(GetGunValue))));

            code.RemoveAt(47);
            code.Insert(47, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(GrabPatch), nameof(GetGunShell))));

            return code;
        }
        public static int GetGunValue() => NutcrackerConfig.Config.GunValue.Value; 
        public static int GetGunShell() => NutcrackerConfig.Config.GunShell.Value;
    }
    /// <summary>
    /// Swaps one instruction in ReloadGunClientRpc for a call pushing the configured GunShell.
    /// </summary>
    [HarmonyPatch(typeof(NutcrackerEnemyAI), "ReloadGunClientRpc")]
    public class ReloadGunClientRpcPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();

            code.RemoveAt(58);
            code.Insert(58, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ReloadGunClientRpcPatch), nameof(GetGunShell))));

            return code;
        }
        public static int GetGunShell() => NutcrackerConfig.Config.GunShell.Value;
    }
    [HarmonyPatch]
    public class ReloadGunPatch
    {
        /// <summary>
        /// FirstInner returns the first nested type of NutcrackerEnemyAI whose name contains
        /// ReloadGun. The patch then targets that type's MoveNext, where the coroutine's steps run.
        /// If several nested names match, only the first is patched.
        /// </summary>
        static MethodBase TargetMethod()
        {
            var coroutineType = AccessTools.FirstInner(
                typeof(NutcrackerEnemyAI),
                t => t.Name.Contains("ReloadGun")
            );
            return AccessTools.Method(coroutineType, "MoveNext");
        }
        /// <summary>
        /// Three one-for-one swaps at indices 30, 48 and 71, each replacing an instruction with a
        /// call that pushes a float. Because list length is preserved, each index keeps its
        /// original meaning.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();

            code.RemoveAt(30);
            code.Insert(30, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ReloadGunPatch), nameof(GetReloadTime_Start))));

            code.RemoveAt(48);
            code.Insert(48, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ReloadGunPatch), nameof(GetReloadTime_Main))));

            code.RemoveAt(71);
            code.Insert(71, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ReloadGunPatch), nameof(GetReloadTime_End))));

            return code;
        }

        /// <summary>
        /// These are read on each pass through MoveNext, so every reload uses the current synced
        /// values.
        /// </summary>
        public static float GetReloadTime_Start() => NutcrackerConfig.Config.ReloadTime_Start.Value; 
        public static float GetReloadTime_Main() => NutcrackerConfig.Config.ReloadTime_Main.Value;
        public static float GetReloadTime_End() => NutcrackerConfig.Config.ReloadTime_End.Value;
    }
}
