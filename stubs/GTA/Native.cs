// Stand-in for the game's script hook API: native calls. Every call is logged; the natives the
// script reads answer from the stand-in world, those that change it change it, the rest are only logged.
using System;
using System.Linq;
using GTA.Math;

namespace GTA.Native {
    /// <summary>The natives the script names, and no others.</summary>
    public enum Hash : ulong {
        /// <summary>
        /// Members are numbered from zero here, not by the natives' real hashes as in
        /// ScriptHookVDotNet, so a number cast from this enum names no game native.
        /// </summary>
        ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME,
        ANIMPOSTFX_PLAY,
        ANIMPOSTFX_STOP,
        ATTACH_ENTITY_TO_ENTITY,
        BEGIN_TEXT_COMMAND_DISPLAY_HELP,
        BEGIN_TEXT_COMMAND_THEFEED_POST,
        CLEAR_ENTITY_LAST_DAMAGE_ENTITY,
        CLEAR_PED_TASKS,
        CLEAR_PED_TASKS_IMMEDIATELY,
        CLEAR_TIMECYCLE_MODIFIER,
        DETACH_ENTITY,
        DISABLE_CONTROL_ACTION,
        END_TEXT_COMMAND_DISPLAY_HELP,
        END_TEXT_COMMAND_THEFEED_POST_TICKER,
        GET_HEADING_FROM_VECTOR_2D,
        GET_PED_BONE_INDEX,
        GET_PED_TYPE,
        GET_SELECTED_PED_WEAPON,
        GIVE_WEAPON_TO_PED,
        HAS_ANIM_DICT_LOADED,
        HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY,
        IS_CONTROL_JUST_PRESSED,
        IS_CONTROL_PRESSED,
        IS_DISABLED_CONTROL_PRESSED,
        IS_PED_FLEEING,
        IS_PED_IN_COMBAT,
        IS_PED_USING_ANY_SCENARIO,
        IS_PLAYER_FREE_AIMING_AT_ENTITY,
        IS_PLAYER_TARGETING_ENTITY,
        REMOVE_ANIM_DICT,
        REQUEST_ANIM_DICT,
        SET_AMMO_IN_CLIP,
        SET_BLOCKING_OF_NON_TEMPORARY_EVENTS,
        SET_CURRENT_PED_WEAPON,
        SET_ENTITY_AS_MISSION_ENTITY,
        SET_ENTITY_HEADING,
        SET_ENTITY_INVINCIBLE,
        SET_ENTITY_PROOFS,
        SET_PED_ACCURACY,
        SET_PED_AMMO,
        SET_PED_AS_ENEMY,
        SET_PED_CAN_SWITCH_WEAPON,
        SET_PED_COMBAT_ABILITY,
        SET_PED_COMBAT_ATTRIBUTES,
        SET_PED_COMBAT_MOVEMENT,
        SET_PED_COMBAT_RANGE,
        SET_PED_DROPS_WEAPONS_WHEN_DEAD,
        SET_PED_FLEE_ATTRIBUTES,
        SET_PED_KEEP_TASK,
        SET_PED_MOVE_RATE_OVERRIDE,
        SET_PED_RELATIONSHIP_GROUP_HASH,
        SET_PED_SHOOT_RATE,
        SET_PLAYER_INVINCIBLE,
        SET_PLAYER_MELEE_WEAPON_DAMAGE_MODIFIER,
        SET_PLAYER_WEAPON_DAMAGE_MODIFIER,
        SET_TIMECYCLE_MODIFIER,
        SET_TIMECYCLE_MODIFIER_STRENGTH,
        TASK_COMBAT_PED,
        TASK_GO_STRAIGHT_TO_COORD,
        TASK_PLAY_ANIM,
        TASK_SHOOT_AT_ENTITY,
        TASK_SMART_FLEE_PED,
        TASK_STAND_STILL,
        TASK_START_SCENARIO_IN_PLACE,
    }

    public sealed class InputArgument {
        internal readonly object Value;
        private InputArgument(object value) { Value = value; }

        public static implicit operator InputArgument(int value) { return new InputArgument(value); }
        public static implicit operator InputArgument(float value) { return new InputArgument(value); }
        public static implicit operator InputArgument(bool value) { return new InputArgument(value); }
        public static implicit operator InputArgument(string value) { return new InputArgument(value); }
    }

    public static class Function {
        public static void Call(Hash hash, params InputArgument[] arguments) { Call<object>(hash, arguments); }

        public static T Call<T>(Hash hash, params InputArgument[] arguments) {
            object[] a = arguments.Select(argument => argument.Value).ToArray();
            Host.Log.Add(new NativeCall(Host.GameTime, hash, a));
            object result = Run(hash, a);
            return result == null ? default(T) : (T)Convert.ChangeType(result, typeof(T));
        }

        private static object Run(Hash hash, object[] a) {
            switch (hash) {
                case Hash.IS_CONTROL_PRESSED: return Host.IsHeld((int)a[1]) && !Host.DisabledControls.Contains((int)a[1]);
                case Hash.IS_DISABLED_CONTROL_PRESSED: return Host.IsHeld((int)a[1]);
                case Hash.IS_CONTROL_JUST_PRESSED: return Host.IsJustPressed((int)a[1]) && !Host.DisabledControls.Contains((int)a[1]);
                case Hash.DISABLE_CONTROL_ACTION: Host.DisabledControls.Add((int)a[1]); return null;
                // The dictionary counts as loaded at once, so HAS_ANIM_DICT_LOADED is true on the
                // same frame; in the game loading takes frames.
                case Hash.REQUEST_ANIM_DICT: Host.AnimDictionaries.Add((string)a[0]); return null;
                case Hash.HAS_ANIM_DICT_LOADED: return Host.AnimDictionaries.Contains((string)a[0]);
                case Hash.REMOVE_ANIM_DICT: Host.AnimDictionaries.Remove((string)a[0]); return null;
                case Hash.GET_HEADING_FROM_VECTOR_2D:
                    double heading = System.Math.Atan2(-(float)a[0], (float)a[1]) * 180.0 / System.Math.PI;
                    return (float)(heading < 0 ? heading + 360.0 : heading);
                case Hash.GET_SELECTED_PED_WEAPON: return PedOf(a[0])?.SelectedWeapon ?? 0;
                case Hash.SET_CURRENT_PED_WEAPON: WithPed(a[0], p => p.SelectedWeapon = (int)a[1]); return null;
                // Only the weapon is recorded: ammo is ignored, and the force-in-hand argument
                // does not change SelectedWeapon as it does in the game.
                case Hash.GIVE_WEAPON_TO_PED: WithPed(a[0], p => p.Weapons.Add((int)a[1])); return null;
                case Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY: return Host.EntityOf((int)a[0])?.DamagedBy.Contains((int)a[1]) ?? false;
                case Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY: Host.EntityOf((int)a[0])?.DamagedBy.Clear(); return null;
                case Hash.TASK_COMBAT_PED: WithPed(a[0], p => { p.ClearTasks(); p.CombatTarget = (int)a[1]; }); return null;
                case Hash.IS_PED_IN_COMBAT: return PedOf(a[0])?.CombatTarget == (int)a[1];
                case Hash.TASK_SMART_FLEE_PED: WithPed(a[0], p => { p.ClearTasks(); p.Fleeing = true; }); return null;
                case Hash.IS_PED_FLEEING: return PedOf(a[0])?.Fleeing ?? false;
                case Hash.TASK_START_SCENARIO_IN_PLACE: WithPed(a[0], p => { p.ClearTasks(); p.Scenario = (string)a[1]; }); return null;
                case Hash.IS_PED_USING_ANY_SCENARIO: return PedOf(a[0])?.Scenario != null;
                case Hash.CLEAR_PED_TASKS:
                case Hash.CLEAR_PED_TASKS_IMMEDIATELY: WithPed(a[0], p => p.ClearTasks()); return null;
                case Hash.GET_PED_TYPE: return PedOf(a[0])?.PedType ?? 0;
                case Hash.IS_PLAYER_TARGETING_ENTITY:
                case Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY: return Host.AimTarget != null && Host.AimTarget.Handle == (int)a[1];
                case Hash.SET_PLAYER_INVINCIBLE: Host.PlayerPed.Invincible = (bool)a[1]; return null;
                case Hash.SET_ENTITY_INVINCIBLE: WithEntity(a[0], e => e.Invincible = (bool)a[1]); return null;
                case Hash.SET_ENTITY_AS_MISSION_ENTITY: WithEntity(a[0], e => e.IsMissionEntity = (bool)a[1]); return null;
                case Hash.SET_ENTITY_HEADING: WithEntity(a[0], e => e.Heading = (float)a[1]); return null;
                // The entity is moved to the point at once and speed and timeout are ignored,
                // whereas in the game the ped walks there over several frames.
                case Hash.TASK_GO_STRAIGHT_TO_COORD: WithEntity(a[0], e => e.Position = new Vector3((float)a[1], (float)a[2], (float)a[3])); return null;
                case Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP:
                case Hash.BEGIN_TEXT_COMMAND_THEFEED_POST: Host.PendingText = ""; return null;
                case Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME: Host.PendingText += (string)a[0]; return null;
                case Hash.END_TEXT_COMMAND_DISPLAY_HELP: Host.HelpText = Host.PendingText; return null;
                // Returns nothing, so Call<int> gives 0 here, whereas the game returns the posted
                // notification's id.
                case Hash.END_TEXT_COMMAND_THEFEED_POST_TICKER: Host.Feed.Add(new Notification(Host.GameTime, Host.PendingText)); return null;
                // Every other native is only logged, so a task such as TASK_STAND_STILL or
                // TASK_PLAY_ANIM leaves an earlier scenario, flight or combat in place, unlike the
                // game, where a new task replaces the old one.
                default: return null;
            }
        }

        private static Ped PedOf(object handle) { return Host.EntityOf((int)handle) as Ped; }

        private static void WithPed(object handle, Action<Ped> change) { Ped ped = PedOf(handle); if (ped != null) change(ped); }

        private static void WithEntity(object handle, Action<Entity> change) { Entity entity = Host.EntityOf((int)handle); if (entity != null) change(entity); }
    }
}
