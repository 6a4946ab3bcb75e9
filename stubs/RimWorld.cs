/*
 * A stand-in for the game's RimWorld API, not the game: the DefOf mechanism, the game's own defs
 * that the mod names (plain instances), skills, thoughts, factions and the sun.
 */
using System;
using System.Collections.Generic;
using Verse;

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    public static class DefOfHelper
    {
        /// <summary>Nothing to check: Host binds every DefOf field before mod code reads one.</summary>
        public static void EnsureInitializedInCtor(Type defOf) { }
    }

    public enum TechLevel { Undefined, Animal, Neolithic, Medieval, Industrial, Spacer, Ultra, Archotech }

    public class SkillDef : Def { }

    public class ThoughtDef : Def
    {
        public static ThoughtDef Named(string defName) => DefDatabase<ThoughtDef>.GetNamed(defName);
    }

    public static class JobDefOf
    {
        public static readonly JobDef AttackMelee = new JobDef { defName = "AttackMelee", label = "melee attack" };
    }

    public static class SkillDefOf
    {
        public static readonly SkillDef Social = new SkillDef { defName = "Social", label = "social" };
    }

    public static class PawnCapacityDefOf
    {
        public static readonly PawnCapacityDef Consciousness = new PawnCapacityDef { defName = "Consciousness" },
            Hearing = new PawnCapacityDef { defName = "Hearing" }, Sight = new PawnCapacityDef { defName = "Sight" };
    }

    public static class SoundDefOf
    {
        public static readonly SoundDef Tick_Tiny = new SoundDef { defName = "Tick_Tiny" },
            Tick_High = new SoundDef { defName = "Tick_High" }, Tick_Low = new SoundDef { defName = "Tick_Low" };
    }

    public static class MessageTypeDefOf
    {
        public static readonly MessageTypeDef RejectInput = new MessageTypeDef { defName = "RejectInput" },
            PositiveEvent = new MessageTypeDef { defName = "PositiveEvent" }, NegativeEvent = new MessageTypeDef { defName = "NegativeEvent" };
    }

    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction { name = "Colony" };
        public string name;
        private readonly Dictionary<Faction, int> goodwill = new Dictionary<Faction, int>();

        public int GoodwillWith(Faction other) => goodwill.TryGetValue(other, out int g) ? g : 0;

        /// <summary>Changes the goodwill of both factions toward each other.</summary>
        public bool TryAffectGoodwillWith(Faction other, int goodwillChange, bool canSendMessage = true, bool canSendHostilityLetter = true)
        {
            // Goodwill is not clamped in this stub, unlike RimWorld, which keeps it between -100
            // and 100.
            goodwill[other] = other.goodwill[this] = GoodwillWith(other) + goodwillChange;
            if (canSendMessage) GameOutput.Show($"Goodwill {name} / {other.name}: {goodwillChange:+0;-0} (now {goodwill[other]})");
            return true;
        }

        public bool HostileTo(Faction other) => other != null && other != this && GoodwillWith(other) <= -75;
    }

    public static class GenCelestial
    {
        public static float CurCelestialSunGlow(Map map) => map.sunGlow;
    }
}
