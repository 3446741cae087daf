// Stand-in for the game's script hook API: peds, props, blips, models and the world that holds them.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA {
    public abstract class Entity {
        private float _heading;

        internal Entity(Model model, Vector3 position, float heading) {
            Handle = ++Host.LastHandle;
            Model = model;
            Position = position;
            Heading = heading;
            Host.Entities.Add(this);
        }

        public int Handle { get; }
        public Model Model { get; internal set; }
        public Vector3 Position { get; set; }
        public float Heading { get { return _heading; } set { _heading = ((value % 360f) + 360f) % 360f; } }
        /// <summary>Heading 0 faces +Y and 90 faces -X, as GET_HEADING_FROM_VECTOR_2D reads it.</summary>
        public Vector3 ForwardVector {
            get {
                double radians = _heading * System.Math.PI / 180.0;
                return new Vector3((float)-System.Math.Sin(radians), (float)System.Math.Cos(radians), 0f);
            }
        }
        public int MaxHealth { get; set; } = 200;
        public int Health { get; set; } = 200;
        public bool IsDead { get { return Health <= 0; } }
        internal bool Invincible;
        /// <summary>Handles of the entities that damaged this one since CLEAR_ENTITY_LAST_DAMAGE_ENTITY.</summary>
        internal readonly HashSet<int> DamagedBy = new HashSet<int>();
        internal Blip Blip;
        /// <summary>Set by SET_ENTITY_AS_MISSION_ENTITY: the game keeps the entity until it is no longer needed.</summary>
        internal bool IsMissionEntity;

        public bool Exists() { return Host.Entities.Contains(this); }

        public void Delete() {
            Blip?.Delete();
            Host.Entities.Remove(this);
        }

        /// <summary>
        /// Only clears the flag, so the entity stays in Host.Entities for good, whereas the game
        /// may clean up an entity that is no longer needed.
        /// </summary>
        public void MarkAsNoLongerNeeded() { IsMissionEntity = false; }

        public Blip AddBlip() {
            Blip = new Blip();
            return Blip;
        }
    }

    public sealed class Ped : Entity {
        internal Ped(Model model, Vector3 position, float heading) : base(model, position, heading) {
            Task = new PedTasks(this);
        }

        public int Armor { get; set; }
        public bool IsPlayer { get { return this == Host.PlayerPed; } }
        public PedTasks Task { get; }
        internal bool InVehicle;
        internal int PedType = 4;
        internal string Scenario;
        internal bool Fleeing;
        internal int CombatTarget;
        internal int SelectedWeapon = (int)StringHash.AtStringHash("WEAPON_UNARMED", 0u);
        internal readonly HashSet<int> Weapons = new HashSet<int>();

        public bool IsInVehicle() { return InVehicle; }

        internal void ClearTasks() { Scenario = null; Fleeing = false; CombatTarget = 0; }
    }

    public sealed class PedTasks {
        private readonly Ped _ped;
        internal PedTasks(Ped ped) { _ped = ped; }
        public void ClearAllImmediately() { _ped.ClearTasks(); }
    }

    public sealed class Prop : Entity {
        internal Prop(Model model, Vector3 position) : base(model, position, 0f) { }
    }

    /// <summary>Sprites are numbered by the game; the script casts the number.</summary>
    public enum BlipSprite { }

    public enum BlipColor { White = 0 }

    public sealed class Blip {
        private bool _deleted;
        public BlipSprite Sprite { get; set; }
        public BlipColor Color { get; set; }
        public float Scale { get; set; }
        public string Name { get; set; }
        public bool IsShortRange { get; set; }
        public bool Exists() { return !_deleted; }
        public void Delete() { _deleted = true; }
    }

    /// <summary>Any nonzero hash is a model of the stand-in's game; a request loads it at once.</summary>
    public struct Model {
        public Model(int hash) { Hash = hash; }

        public int Hash { get; }
        public bool IsInCdImage { get { return Hash != 0; } }
        public bool IsValid { get { return Hash != 0; } }
        public bool IsLoaded { get { return Host.LoadedModels.Contains(Hash); } }
        public bool Request(int timeout) {
            if (IsValid) Host.LoadedModels.Add(Hash);
            return IsLoaded;
        }
        public void MarkAsNoLongerNeeded() { Host.LoadedModels.Remove(Hash); }
    }

    public static class World {
        /// <summary>
        /// Returns null for a model not yet loaded and does not check that it is a ped, unlike
        /// ScriptHookVDotNet, which requests the model itself first.
        /// </summary>
        public static Ped CreatePed(Model model, Vector3 position, float heading) {
            return model.IsLoaded ? new Ped(model, position, heading) : null;
        }

        /// <summary>
        /// Both flags are ignored and the heading is always 0, so the prop stays exactly at
        /// position, where ScriptHookVDotNet's placeOnGround would set it on the ground.
        /// </summary>
        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround) {
            return model.IsLoaded ? new Prop(model, position) : null;
        }

        public static Ped[] GetAllPeds() { return Host.Entities.OfType<Ped>().ToArray(); }
    }
}
