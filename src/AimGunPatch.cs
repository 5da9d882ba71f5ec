/*
 * Harmony patch that rewrites the step method of the Nutcracker's AimGun coroutine so that its
 * timings, aim speeds, waits and sound pitch come from config values, and so that it fires several
 * shots in a row. The transpiler swaps fixed instructions for calls to the getter methods below.
 * It also adds a loop that calls MultiShotCheck after each shot and jumps back to fire again until
 * the configured count is reached. The two dictionaries carry per-coroutine state between those
 * calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using static NutcrackerConfig.NutcrackerConfig;

namespace NutcrackerConfig
{

    [HarmonyPatch]
    internal class AimGunPatch
    {

        /// <summary>
        /// Shots fired so far, keyed by the coroutine instance; an entry exists only while a
        /// multi-shot burst is in progress.
        /// </summary>
        private static Dictionary<object, int> shot_counter = new();
        /// <summary>
        /// Shells loaded when the burst began, added and removed together with the matching
        /// shot_counter entry.
        /// </summary>
        private static Dictionary<object, int> shell_memory = new();
  
        
        /// <summary>
        /// Picks the first nested type of NutcrackerEnemyAI whose name contains "AimGun" and
        /// patches its MoveNext, which runs each step of the coroutine.
        /// </summary>
        [HarmonyTargetMethod]
        static MethodBase TargetMethod()
        {
            var coroutineType = AccessTools.FirstInner(typeof(NutcrackerEnemyAI), t => t.Name.Contains("AimGun"));
            return AccessTools.Method(coroutineType, "MoveNext");
        }

        /// <summary>
        /// Every edit uses a fixed index into the current list, so each index depends on all
        /// earlier edits. A RemoveAt followed by an Insert at the same index keeps the length
        /// unchanged, but each bare Insert shifts everything after it by one. The two inserts at
        /// 116 and 117 therefore move later code by 2, and the five inserts at 138 to 142 move it
        /// by 5 more. Reordering, adding or dropping any edit would misplace all the edits that
        /// follow it.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            var all_instructions = instructions.ToList();
            var jump_shotdone = generator.DefineLabel();
            var jump_normal = generator.DefineLabel();
            all_instructions.RemoveAt(42);
            all_instructions.Insert(42, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AimGunPatch), nameof(AimGunPatch.GetStartHuntTiming))));
            all_instructions.RemoveAt(45);
            all_instructions.Insert(45, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AimGunPatch), nameof(AimGunPatch.GetAimMoveSpeed_Hunt))));
            all_instructions.RemoveAt(49);
            all_instructions.Insert(49, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AimGunPatch), nameof(AimGunPatch.GetAimMoveSpeed_Normal))));
            all_instructions.RemoveAt(60);
            all_instructions.Insert(60, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AimGunPatch), nameof(AimGunPatch.GetFastShotTiming))));
            all_instructions.RemoveAt(63);
            all_instructions.Insert(63, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AimGunPatch), nameof(AimGunPatch.GetWaitTime_Fast))));
            all_instructions.RemoveAt(78);
            all_instructions.Insert(78, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AimGunPatch), nameof(AimGunPatch.GetSecondShotTiming))));
            all_instructions.RemoveAt(81);
            all_instructions.Insert(81, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AimGunPatch), nameof(AimGunPatch.GetWaitTime_Second))));
            all_instructions.RemoveAt(94);
            all_instructions.Insert(94, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AimGunPatch), nameof(AimGunPatch.GetWaitTime_Normal))));

            // Straight-through execution jumps over the block that starts at the jump_shotdone
            // label. That block is reached by the branch back from the shot check.
            all_instructions.Insert(116, new CodeInstruction(OpCodes.Br, jump_normal));
            all_instructions.Insert(117, new CodeInstruction(OpCodes.Nop).WithLabels(jump_shotdone));

            all_instructions.RemoveAt(127);
            all_instructions.Insert(127, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AimGunPatch), nameof(AimGunPatch.GetAfterWaitTime))));
            //Jump-label
            all_instructions.Insert(138, new CodeInstruction(OpCodes.Nop).WithLabels(jump_normal));
            //Injected shot check
            all_instructions.Insert(139, new CodeInstruction(OpCodes.Ldarg_0));                     //Load the coroutine's "this"
            all_instructions.Insert(140, new CodeInstruction(OpCodes.Ldloc_1));                     //Load the coroutine's saved "this.nutcracker"
			// MultiShotCheck takes these two stack values and leaves a bool for the branch below.
			all_instructions.Insert(141, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AimGunPatch), nameof(AimGunPatch.MultiShotCheck)))); // yields: call 	MultiShotCheck
            all_instructions.Insert(142, new CodeInstruction(OpCodes.Brfalse_S, jump_shotdone));    //Jumping back to shoot again until all shots are done.
            
            // These indices already include the seven instructions inserted above.
            all_instructions.RemoveAt(157);
            all_instructions.Insert(157, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AimGunPatch), nameof(AimGunPatch.GetSoundPitch_Min))));
            all_instructions.RemoveAt(158);
            all_instructions.Insert(158, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AimGunPatch), nameof(AimGunPatch.GetSoundPitch_Max))));
            return all_instructions;
        }

		
        /// <summary>
        /// Called every iteration of our coroutine.
        /// Taking care that our coroutine gets called often enough to shoot everything we want.
        /// </summary>
        public static bool MultiShotCheck(object coroutine, NutcrackerEnemyAI nutcracker)
        {
            // The first call for a coroutine stores -1, so the increment below makes the first
            // count 0. It also remembers the current shell count.
            if (!shot_counter.ContainsKey(coroutine))
            {
                shot_counter.Add(coroutine, -1);
                shell_memory.Add(coroutine, nutcracker.gun.shellsLoaded);
            }
            shot_counter[coroutine]++;

            // With MultiShot = 3, successive calls give counts 0, 1, 2 and 3. The first three
            // return false, so the patched code jumps back and fires three more times. If
            // MultiShot is 0 or less, the first call already returns true.
            bool returnval = shot_counter[coroutine] >= Config.MultiShot.Value;
            if (returnval)
            {
                shot_counter.Remove(coroutine);
                // The burst leaves the gun with one shell fewer than at its start, no matter how
                // many shots were fired.
                nutcracker.gun.shellsLoaded = shell_memory[coroutine] - 1;
                shell_memory.Remove(coroutine);
            }
            return returnval;
        }

        
        // ++++++++++++++++++++++++++++++++++++++++
        // Helper functions to set our own config.
        // ++++++++++++++++++++++++++++++++++++++++
        public static int GetStartHuntTiming() => Config.StartHuntTiming.Value;
        /// <summary>
        /// Each getter's return type matches the value the replaced instruction pushed: int for the
        /// timing values and float for the speeds, waits and pitches.
        /// </summary>
        public static int GetFastShotTiming() => Config.FastShotTiming.Value;
        public static int GetSecondShotTiming() => Config.SecondShotTiming.Value;
        public static float GetAimMoveSpeed_Hunt() => Config.MoveSpeed_HuntAim.Value;
        public static float GetAimMoveSpeed_Normal() => Config.MoveSpeed_NormalAim.Value;
        public static float GetWaitTime_Fast() => Config.ShotWaitTime_Fast.Value;
        public static float GetWaitTime_Second() => Config.ShotWaitTime_Second.Value;
        public static float GetWaitTime_Normal() => Config.ShotWaitTime_Normal.Value;
        public static float GetAfterWaitTime() => Config.AfterWaitTime.Value;
        public static float GetSoundPitch_Min() => Config.SoundPitch_Min.Value;
        public static float GetSoundPitch_Max() => Config.SoundPitch_Max.Value;
    }
}
