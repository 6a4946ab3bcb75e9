/*
 * The example host: plays the game's part for a person at the keyboard. It starts the mod as the
 * game does (stubs/Host.cs), with one map, then reads commands from standard input, one a line,
 * and prints what the game would show. See README for the commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace ExampleHost
{
    /// <summary>
    /// Keeps the session's state between commands: the pawns named so far, the options of the last
    /// menu, and one pending input for the next frame. Run applies each command to this state.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// A pawn declared again under a name already used replaces the entry, but the earlier pawn
        /// stays spawned on the map and is still ticked.
        /// </summary>
        private static readonly Dictionary<string, Pawn> pawns = new Dictionary<string, Pawn>();
        /// <summary>
        /// Every pawn not marked player joins this one faction, so the goodwill command moves all
        /// of them at once.
        /// </summary>
        private static readonly Faction visitors = new Faction { name = "Visitors" };
        /// <summary>
        /// Holds only the options from the last menu command. The choose command picks among these,
        /// and they stay until the next menu, even if the state has changed since.
        /// </summary>
        private static List<FloatMenuOption> menu = new List<FloatMenuOption>();
        /// <summary>
        /// One input for the next frame only; the frame command clears it after the first frame it
        /// runs.
        /// </summary>
        private static Event nextInput;

        public static void Main(string[] args)
        {
            // The first argument names the mod folder, whose Defs subfolder is loaded; without one
            // the working directory is used.
            Host.Start(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory(), typeof(PickpocketMod.PickpocketMod).Assembly);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Empty entries are dropped, so runs of spaces make no empty words, and a blank
                // line is skipped without being echoed.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                Console.WriteLine("> " + line);
                try
                {
                    if (!Run(words)) Console.WriteLine("Unknown command: " + words[0]);
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException)
                {
                    // Only these errors count as a mistyped line, such as a missing word, a
                    // non-number or an unknown pawn name; any other exception ends the program.
                    Console.WriteLine("Mistyped command (" + e.Message + "): " + line);
                }
            }
        }

        private static bool Run(string[] a)
        {
            // Joins the words with single spaces, so choose and click match the text however many
            // spaces were typed between words.
            string rest = string.Join(" ", a.Skip(1));
            switch (a[0])
            {
                case "pawn":
                    Pawn pawn = new Pawn { name = a[1], Faction = a.Contains("player") ? Faction.OfPlayer : visitors, Downed = a.Contains("downed") };
                    string social = a.FirstOrDefault(w => w.StartsWith("social="));
                    // For social=7, Substring(7) drops the seven characters of social= and sets
                    // the level to 7.
                    if (social != null) pawn.skills.GetSkill(SkillDefOf.Social).Level = int.Parse(social.Substring(7));
                    // A pawn marked away is never spawned, so CanReach to or from it is false.
                    if (!a.Contains("away")) Find.CurrentMap.Spawn(pawn);
                    pawns[a[1]] = pawn;
                    return true;
                case "item":
                    // The form is item <pawn> <name> <count> <value>. Each line makes a new
                    // ThingDef, so two items of one name are different defs, and
                    // TryAddItemNotForSale will not merge them.
                    ThingDef def = new ThingDef { defName = a[2], label = a[2], BaseMarketValue = Number(a[4]),
                        techLevel = a.Contains("archotech") ? TechLevel.Archotech : TechLevel.Industrial };
                    pawns[a[1]].inventory.innerContainer.Add(new Thing { def = def, stackCount = int.Parse(a[3]) });
                    return true;
                case "light":
                    Find.CurrentMap.sunGlow = Number(a[1]);
                    return true;
                case "goodwill":
                    // Sets goodwill to the given level by passing the difference: from 10,
                    // goodwill -80 passes -90.
                    visitors.TryAffectGoodwillWith(Faction.OfPlayer, int.Parse(a[1]) - visitors.GoodwillWith(Faction.OfPlayer));
                    return true;
                case "menu":
                    // The form is menu <actor> <target>: the options come from the target, asked
                    // on behalf of the actor.
                    menu = pawns[a[2]].GetFloatMenuOptions(pawns[a[1]]).ToList();
                    foreach (FloatMenuOption option in menu) Console.WriteLine("  " + option.Label + (option.action == null ? "  [greyed]" : ""));
                    if (menu.Count == 0) Console.WriteLine("  (no options)");
                    return true;
                case "choose":
                    // Takes the first option that is enabled and whose label holds the text as a
                    // case-sensitive substring.
                    FloatMenuOption chosen = menu.FirstOrDefault(o => o.action != null && o.Label.Contains(rest));
                    if (chosen == null) Console.WriteLine("  No enabled option holds: " + rest);
                    else chosen.action();
                    return true;
                case "frame":
                    // With no count, frame runs one frame; only the first frame run sees the
                    // pending input.
                    for (int i = a.Length > 1 ? int.Parse(a[1]) : 1; i > 0; i--)
                    {
                        Find.WindowStack.Frame(nextInput);
                        nextInput = null;
                    }
                    // Prints once, after all the frames have run.
                    PrintFrame();
                    return true;
                case "click":
                    nextInput = WindowStack.ClickOn(rest);
                    if (nextInput == null) Console.WriteLine("  Nothing drawn holds: " + rest);
                    return true;
                case "space":
                    nextInput = new Event { type = EventType.KeyDown, keyCode = KeyCode.Space };
                    return true;
                case "tick":
                    int passed = 0;
                    for (int i = int.Parse(a[1]); i > 0; i--)
                        if (Find.TickManager.DoSingleTick()) passed++;
                    // Fewer ticks than asked means DoSingleTick refused some because a window
                    // forces pause.
                    Console.WriteLine($"  {passed} ticks passed, now tick {Find.TickManager.TicksGame}" + (passed < int.Parse(a[1]) ? " (a window pauses the game)" : ""));
                    return true;
                case "show":
                    Show(pawns[a[1]]);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Parses with the invariant culture, so 0.5 reads the same whatever the machine's locale.
        /// </summary>
        private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static void PrintFrame()
        {
            if (Find.WindowStack.Windows.Count == 0) Console.WriteLine("  (no window open)");
            // The kind is padded to seven columns, and later lines of a multi-line text are
            // indented to stay under it.
            foreach (DrawnItem d in Widgets.Drawn)
                Console.WriteLine($"  {d.kind,-7} x {d.rect.x:0}-{d.rect.xMax:0} y {d.rect.y:0} {d.color}" +
                    (d.text == null ? "" : ": " + d.text.Replace("\n", "\n          ")));
        }

        private static void Show(Pawn pawn)
        {
            SkillRecord social = pawn.skills.GetSkill(SkillDefOf.Social);
            Console.WriteLine($"  {pawn.LabelShort} of {pawn.Faction?.name}: Social {social.Level}, experience {social.xpSinceLastLevel:0}");
            Console.WriteLine("  inventory: " + string.Join(", ", pawn.inventory.innerContainer.Select(t => $"{t.Label} ({t.MarketValue:0} each)")));
            Console.WriteLine("  memories: " + string.Join(", ", pawn.needs.mood.thoughts.memories.Memories.Select(m => m.defName)));
            // With no current job, shows how the last job ended instead.
            Console.WriteLine("  job: " + (pawn.jobs.curJob == null
                ? $"none (last ended {pawn.jobs.lastJobEndCondition})"
                : $"{pawn.jobs.curJob.def.defName} on {pawn.jobs.curJob.targetA.Thing?.LabelShort}"));
        }
    }
}
