/*
 * One short test for each job in JOBS.md, through the mod's own code as the game joins it.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace PickpocketMod.Tests
{
    /// <summary>
    /// Each test goes through ModTest's constructor, which starts the mod and empties both
    /// registries, so every case begins with no cooldowns and no stored verdicts.
    /// </summary>
    public class JobTests : ModTest
    {
        [Fact]
        public void StartUpLoadsDefsBindsDefOfAndPatchesTheFloatMenu()
        {
            // Start-up must have bound the def class to its fields and must find both thoughts by
            // name. The single postfix on GetFloatMenuOptions shows the float-menu patch is
            // applied once, under the mod's own id.
            Assert.Equal(typeof(JobDriver_Pickpocket), SOH_JobDefOf.SOH_Pickpocket.driverClass);
            Assert.NotNull(ThoughtDef.Named("SOH_PickpocketThiefSuccess"));
            Assert.NotNull(ThoughtDef.Named("SOH_PickpocketVictim"));
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Thing), "GetFloatMenuOptions"));
            Assert.Equal("ExampleAuthor.SleightOfHand", Assert.Single(patches.Postfixes).owner);
        }

        [Fact]
        public void FloatMenuEntryOpensTheSelectionWindow()
        {
            Pawn thief = Thief(), victim = Victim();
            Give(victim, "silver", 10, 1f);
            // A victim with something in the inventory gives exactly one entry. Unlike the greyed
            // entries in FloatMenuRules, its action is set, and running it opens the selection
            // window as the only window.
            FloatMenuOption option = Assert.Single(victim.GetFloatMenuOptions(thief));
            Assert.Equal("Pickpocket Vic", option.Label);
            option.action();
            Assert.IsType<Dialog_PickpocketSelect>(Assert.Single(Find.WindowStack.Windows));
        }

        [Fact]
        public void SelectionWindowBuildsACartAndInitiateOpensTheMinigame()
        {
            Pawn thief = Thief(), victim = Victim();
            Give(victim, "silver", 10, 1f);
            Find.WindowStack.Add(new Dialog_PickpocketSelect(thief, victim));
            // Clicking the row puts one silver in the cart and the + button adds a second. The
            // next frame shows 2 of the 10 and, at a market value of 1 each, a valuation of 2.
            Click("Silver");
            Click("+");
            Find.WindowStack.Frame();
            Assert.Contains(Widgets.Drawn, d => d.text == "2 / 10");
            Assert.Contains(Widgets.Drawn, d => d.text == "Cart Valuation: 2 silver");
            // Initiate replaces the selection window with the minigame, so one window is still
            // open.
            Click("Initiate");
            Assert.IsType<Dialog_PickpocketMinigame>(Assert.Single(Find.WindowStack.Windows));
        }

        [Fact]
        public void OddsFollowTheExampleInTheComments()
        {
            // With social 10 against 8 and 400 silver at value 1 in the cart, the asserted figures
            // fit 0.30 + 0.25 − 0.08 − 0.308 = 0.162. The breakdown prints the drag as a negative
            // percentage.
            Pawn thief = Thief(10), victim = Victim(8);
            var cart = new Dictionary<Thing, int> { [Give(victim, "silver", 400, 1f)] = 400 };
            var odds = PickpocketUtility.EvaluatedOdds(thief, victim, cart);
            Assert.Equal(0.25f, odds.thiefAdv, 3);
            Assert.Equal(0.08f, odds.targetDet, 3);
            Assert.Equal(0.308f, odds.payload, 3);
            Assert.Equal(0.162f, PickpocketUtility.Calculate(thief, victim, cart), 3);
            Assert.Contains("Payload Valuation Drag: -30.8%", PickpocketUtility.Breakdown(thief, victim, cart));
        }

        [Fact]
        public void RegistriesHoldCooldownAndResultPerPawn()
        {
            Pawn thief = Thief(), other = Victim();
            PickpocketCooldown.Record(thief);
            Assert.True(PickpocketCooldown.IsOnCooldown(thief));
            Assert.False(PickpocketCooldown.IsOnCooldown(other));
            // Both 41 here and 31 in FloatMenuRules after 600 ticks equal the ticks left of the
            // 2500-tick cooldown divided by 60 and rounded down.
            Assert.Equal(41, PickpocketCooldown.SecondsLeft(thief));

            // A second Set overwrites the first, Get answers null for a pawn never set, and Clear
            // returns a pawn to that null state.
            PickpocketResults.Set(thief, true);
            PickpocketResults.Set(thief, false);
            Assert.False(PickpocketResults.Get(thief));
            Assert.Null(PickpocketResults.Get(other));
            PickpocketResults.Clear(thief);
            Assert.Null(PickpocketResults.Get(thief));
        }

        [Fact]
        public void MinigameHitRoutesTheJobAndStartsTheCooldown()
        {
            Pawn thief = Thief(), victim = Victim();
            Thing silver = Give(victim, "silver", 10, 1f);
            Find.WindowStack.Add(new Dialog_PickpocketMinigame(thief, victim, new Dictionary<Thing, int> { [silver] = 4 }, 0.5f));
            // While the minigame is open, a single game tick reports false.
            Assert.False(Find.TickManager.DoSingleTick());
            // PressSpace waits until the marker is well inside a green zone. The 85 frames after
            // it cover the verdict delay, after which the window has closed itself and given the
            // thief the job.
            PressSpace(inZone: true);
            for (int i = 0; i < 85; i++) Find.WindowStack.Frame();

            Assert.Empty(Find.WindowStack.Windows);
            Job job = thief.jobs.curJob;
            Assert.Equal(SOH_JobDefOf.SOH_Pickpocket, job.def);
            Assert.Same(victim, job.targetA.Thing);
            // The cart's one item and its count of 4 become the job's B queue and count queue. The
            // hit is stored as a true verdict, and the cooldown has started.
            Assert.Same(silver, Assert.Single(job.targetQueueB).Thing);
            Assert.Equal(4, Assert.Single(job.countQueue));
            Assert.True(PickpocketResults.Get(thief));
            Assert.True(PickpocketCooldown.IsOnCooldown(thief));
        }

        [Fact]
        public void JobMovesTheItemsOnSuccess()
        {
            Pawn thief = Thief(), victim = Victim();
            Thing silver = Give(victim, "silver", 10, 1f);
            // A true verdict stored in advance stands in for the minigame, so the job reads it
            // instead of rolling.
            PickpocketResults.Set(thief, true);
            thief.jobs.TryTakeOrderedJob(PickpocketJob(victim, silver, 4), JobTag.NoTag);
            // Nothing has moved after 69 ticks; the 70th tick completes the steal and splits 4 off
            // the stack of 10.
            Tick(69);
            Assert.Equal(10, silver.stackCount);
            Tick(1);

            Assert.Equal(6, silver.stackCount);
            Assert.Equal("silver x4", Assert.Single(thief.inventory.innerContainer).Label);
            Assert.Equal(JobCondition.Succeeded, thief.jobs.lastJobEndCondition);
            // Besides the split stack, success gives social experience, the thief's success
            // thought, a first log line naming thief, item and victim, and a line containing
            // Stolen!, then clears the stored verdict.
            Assert.Equal(50.8f, thief.skills.GetSkill(SkillDefOf.Social).xpSinceLastLevel, 3);
            Assert.Equal("SOH_PickpocketThiefSuccess", Assert.Single(thief.needs.mood.thoughts.memories.Memories).defName);
            Assert.Contains("Thief successfully liberated silver x4 from Vic.", GameOutput.Lines.First());
            Assert.Contains(GameOutput.Lines, l => l.Contains("Stolen!"));
            Assert.Null(PickpocketResults.Get(thief));
        }
    }
}
