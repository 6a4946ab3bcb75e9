/*
 * Starts the mod through the stand-in's own start-up, as the example host does, and drives it
 * through ticks and frames with input events. The mod keeps static state, so tests run one at a
 * time and each starts from empty registries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PickpocketMod;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PickpocketMod.Tests
{
    public abstract class ModTest
    {
        protected readonly Faction visitors = new Faction { name = "Visitors" };

        protected ModTest()
        {
            string folder = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "Defs"))) folder = Path.GetDirectoryName(folder);
            Host.Start(folder, typeof(PickpocketMod).Assembly);
            Registry(typeof(PickpocketCooldown), "cooldownRegistry").Clear();
            Registry(typeof(PickpocketResults), "resultRegistry").Clear();
        }

        protected static IDictionary Registry(Type type, string name)
            => (IDictionary)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        protected Pawn MakePawn(string name, Faction faction, int social = 0, bool spawn = true)
        {
            Pawn pawn = new Pawn { name = name, Faction = faction };
            pawn.skills.GetSkill(SkillDefOf.Social).Level = social;
            if (spawn) Find.CurrentMap.Spawn(pawn);
            return pawn;
        }

        protected Pawn Thief(int social = 0) => MakePawn("Thief", Faction.OfPlayer, social);

        protected Pawn Victim(int social = 0) => MakePawn("Vic", visitors, social);

        protected static Thing Give(Pawn pawn, string label, int count, float value, TechLevel tech = TechLevel.Industrial)
        {
            Thing thing = new Thing { def = new ThingDef { defName = label, label = label, BaseMarketValue = value, techLevel = tech }, stackCount = count };
            pawn.inventory.innerContainer.Add(thing);
            return thing;
        }

        protected static Job PickpocketJob(Pawn victim, Thing item, int count)
        {
            Job job = JobMaker.MakeJob(SOH_JobDefOf.SOH_Pickpocket, victim);
            job.targetQueueB = new List<LocalTargetInfo> { item };
            job.countQueue = new List<int> { count };
            return job;
        }

        protected static void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
        }

        /// <summary>Draws a frame, then gives the next one a mouse-down on the drawn text.</summary>
        protected static void Click(string text)
        {
            Find.WindowStack.Frame();
            Event click = WindowStack.ClickOn(text);
            Assert.NotNull(click);
            Find.WindowStack.Frame(click);
        }

        /// <summary>The centre of the minigame's marker, the last box the last frame drew.</summary>
        protected static float MarkerX() => Widgets.Drawn.Last(d => d.kind == "box").rect.x + 1f;

        /// <summary>
        /// Draws frames until the minigame's marker sits well inside a green zone (or well outside
        /// all of them), so one more step keeps it there, then presses Space.
        /// </summary>
        protected static void PressSpace(bool inZone)
        {
            for (int frame = 0; frame < 2000; frame++)
            {
                Find.WindowStack.Frame();
                var boxes = Widgets.Drawn.Where(d => d.kind == "box").ToList();
                float marker = MarkerX();
                var zones = boxes.Where(d => d.color.g == 0.75f).Select(d => d.rect).ToList();
                bool inside = zones.Any(z => marker > z.x + 10f && marker < z.xMax - 10f);
                bool outside = zones.All(z => marker < z.x - 10f || marker > z.xMax + 10f);
                if (inZone ? inside : outside)
                {
                    Find.WindowStack.Frame(new Event { type = EventType.KeyDown, keyCode = KeyCode.Space });
                    return;
                }
            }
            throw new InvalidOperationException("The marker never reached the wanted spot.");
        }
    }
}
