/*
 * A stand-in for the game's Verse API, not the game: only the types and members that the mod calls,
 * doing their work plainly. There is no screen or speaker: what the game would show or play is
 * printed as one line and kept in GameOutput.Lines, and drawing calls are kept in Widgets.Drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public class Def
    {
        public string defName, label;
    }

    public class ThingDef : Def
    {
        /// <summary>Market value of one unit, in silver.</summary>
        public float BaseMarketValue;
        public TechLevel techLevel;
    }

    public class JobDef : Def
    {
        public Type driverClass;
        public string reportString;
    }

    public class SoundDef : Def { }
    public class MessageTypeDef : Def { }
    public class PawnCapacityDef : Def { }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defs = new Dictionary<string, T>();

        public static void Add(T def) => defs[def.defName] = def;

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            if (defs.TryGetValue(defName, out T def)) return def;
            if (errorOnFail) throw new KeyNotFoundException($"No {typeof(T).Name} named {defName} is loaded.");
            return null;
        }
    }

    public class Thing
    {
        private static int nextID = 1;
        public readonly int thingIDNumber = nextID++;
        public ThingDef def;
        public int stackCount = 1;
        /// <summary>The map it is spawned on, or null.</summary>
        public Map Map;
        public bool Destroyed;
        public Faction Faction;

        public bool Spawned => Map != null;
        public float MarketValue => def.BaseMarketValue;
        public virtual string LabelShort => def.label;
        public string Label => stackCount > 1 ? LabelShort + " x" + stackCount : LabelShort;
        public string LabelCap => LabelShort.CapitalizeFirst();
        public Vector3 DrawPos => new Vector3();

        /// <summary>Right-click options; the thing itself offers none. Not inlined, so a patch reaches every caller.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn)
        {
            yield break;
        }
    }

    public class Pawn : Thing
    {
        public string name;
        public bool Dead, Downed;
        public RaceProperties RaceProps = new RaceProperties();
        public Pawn_SkillTracker skills = new Pawn_SkillTracker();
        public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();
        public Pawn_HealthTracker health = new Pawn_HealthTracker();
        public Pawn_NeedsTracker needs = new Pawn_NeedsTracker();
        public Pawn_JobTracker jobs;

        public Pawn() { jobs = new Pawn_JobTracker(this); }

        public override string LabelShort => name;
    }

    public class RaceProperties { public bool Humanlike = true; }

    public class SkillRecord
    {
        public int Level;
        public float xpSinceLastLevel;
        public void Learn(float xp, bool direct = false, bool ignoreLearnRate = false) => xpSinceLastLevel += xp;
    }

    public class Pawn_SkillTracker
    {
        private readonly Dictionary<SkillDef, SkillRecord> records = new Dictionary<SkillDef, SkillRecord>();
        public SkillRecord GetSkill(SkillDef def) => records.TryGetValue(def, out SkillRecord r) ? r : records[def] = new SkillRecord();
    }

    public class ThingOwner : List<Thing>
    {
        /// <summary>Takes count of the stack out: the whole thing when count covers it, else a new split-off stack.</summary>
        public Thing Take(Thing thing, int count)
        {
            if (count >= thing.stackCount) { Remove(thing); return thing; }
            thing.stackCount -= count;
            return new Thing { def = thing.def, stackCount = count };
        }
    }

    public class Pawn_InventoryTracker
    {
        public ThingOwner innerContainer = new ThingOwner();

        /// <summary>Merges into a stack of the same def, which leaves the added thing at count zero.</summary>
        public void TryAddItemNotForSale(Thing item)
        {
            Thing same = innerContainer.FirstOrDefault(t => t.def == item.def);
            if (same != null) { same.stackCount += item.stackCount; item.stackCount = 0; }
            else innerContainer.Add(item);
        }
    }

    public class Pawn_HealthTracker { public PawnCapacitiesHandler capacities = new PawnCapacitiesHandler(); }

    public class PawnCapacitiesHandler
    {
        public readonly Dictionary<PawnCapacityDef, float> levels = new Dictionary<PawnCapacityDef, float>();
        public float GetLevel(PawnCapacityDef capacity) => levels.TryGetValue(capacity, out float v) ? v : 1f;
    }

    public class Pawn_NeedsTracker { public Need_Mood mood = new Need_Mood(); }
    public class Need_Mood { public ThoughtHandler thoughts = new ThoughtHandler(); }
    public class ThoughtHandler { public MemoryThoughtHandler memories = new MemoryThoughtHandler(); }

    public class MemoryThoughtHandler
    {
        public readonly List<ThoughtDef> Memories = new List<ThoughtDef>();
        public void TryGainMemory(ThoughtDef def, Pawn otherPawn = null) => Memories.Add(def);
    }

    public class Map
    {
        /// <summary>From 0 at night to 1 in full daylight.</summary>
        public float sunGlow = 1f;
        public readonly List<Pawn> mapPawns = new List<Pawn>();

        public void Spawn(Pawn pawn)
        {
            pawn.Map = this;
            mapPawns.Add(pawn);
        }
    }

    public enum Danger { None, Some, Deadly }

    public static class GenExtensions
    {
        /// <summary>There are no paths here: both pawns spawned on one map can reach each other.</summary>
        public static bool CanReach(this Pawn pawn, Thing dest, PathEndMode peMode, Danger maxDanger)
            => pawn.Spawned && dest.Spawned && pawn.Map == dest.Map;
        public static string CapitalizeFirst(this string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);
        public static bool NullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();
        public static bool DestroyedOrNull(this Thing t) => t == null || t.Destroyed;
    }

    public static class Find
    {
        public static TickManager TickManager;
        public static WindowStack WindowStack;
        public static Map CurrentMap;
    }

    public class TickManager
    {
        public int TicksGame;

        /// <summary>One game tick, ticking every pawn's job on the map; none passes while a window forces pause.</summary>
        public bool DoSingleTick()
        {
            if (Find.WindowStack.Windows.Any(w => w.forcePause)) return false;
            TicksGame++;
            foreach (Pawn pawn in Find.CurrentMap.mapPawns.ToList()) pawn.jobs.JobTrackerTick();
            return true;
        }
    }

    public class FloatMenuOption
    {
        public string Label;
        /// <summary>Null shows the option greyed out.</summary>
        public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
    }

    public static class Messages
    {
        public static void Message(string text, MessageTypeDef def, bool historical = true)
            => GameOutput.Show($"Message ({def.defName}): {text}");
        public static void Message(string text, Thing lookTarget, MessageTypeDef def, bool historical = true)
            => Message(text, def, historical);
    }

    public static class MoteMaker
    {
        public static void ThrowText(Vector3 loc, Map map, string text, Color color, float timeBeforeStartFadeout = -1f)
            => GameOutput.Show($"Floating text {color}: {text}");
    }

    public static class Rand
    {
        private static System.Random rng = new System.Random();
        public static int Seed { set => rng = new System.Random(value); }
        public static float Value => (float)rng.NextDouble();
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        public static void PlayOneShotOnCamera(this SoundDef def, Map onlyThisMap = null) => GameOutput.Show("Sound: " + def.defName);
    }
}
