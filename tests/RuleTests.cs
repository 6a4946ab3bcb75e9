/*
 * The rules and branches the jobs rest on, grouped by part, each branch once.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace PickpocketMod.Tests
{
    /// <summary>
    /// These tests cover a pawn's float menu for a thief: which targets and thieves get no entry,
    /// and which greyed label wins when more than one reason applies.
    /// </summary>
    public class FloatMenuRules : ModTest
    {
        /// <summary>
        /// A greyed entry is the single option with a null action. Only asserts both and returns
        /// the label for comparison.
        /// </summary>
        private static string Only(Pawn target, Pawn thief)
        {
            FloatMenuOption option = Assert.Single(target.GetFloatMenuOptions(thief));
            Assert.Null(option.action);
            return option.Label;
        }

        [Fact]
        public void GreyedStatesComeInOrderReachPocketsCooldown()
        {
            // Gone is never spawned and also has empty pockets, yet its label names reach, so
            // reach is checked before pockets.
            Pawn thief = Thief(), victim = Victim(), away = MakePawn("Gone", visitors, spawn: false);
            Assert.Equal("Pickpocket Gone (can't reach)", Only(away, thief));
            Assert.Equal("Pickpocket Vic (empty pockets)", Only(victim, thief));
            Give(victim, "silver", 1, 1f);
            // After 600 of the 2500 cooldown ticks, 1900 remain, which shows as 31 seconds.
            PickpocketCooldown.Record(thief);
            Tick(600);
            Assert.Equal("Pickpocket Vic (cooldown: 31s)", Only(victim, thief));
        }

        [Fact]
        public void NoEntryForWrongTargetsOrThieves()
        {
            Pawn thief = Thief(), victim = Victim();
            Give(victim, "silver", 1, 1f);
            // A thing that is not a pawn, the thief itself, a null selector and a non-player pawn
            // acting as thief each give an empty list.
            Thing rock = new Thing { def = new ThingDef { defName = "rock", label = "rock" } };
            Assert.Empty(rock.GetFloatMenuOptions(thief));
            Assert.Empty(thief.GetFloatMenuOptions(thief));
            Assert.Empty(victim.GetFloatMenuOptions(null));
            Assert.Empty(victim.GetFloatMenuOptions(MakePawn("Guest", visitors)));

            // Without sets one condition, checks that the entry disappears, then unsets it. Each
            // line therefore tests one condition alone, and the final Single proves every reset
            // brought the entry back.
            void Without(System.Action<bool> set)
            {
                set(true);
                Assert.Empty(victim.GetFloatMenuOptions(thief));
                set(false);
            }
            Without(b => victim.Dead = b);
            // Humanlike is inverted, so true here means a non-humanlike victim.
            Without(b => victim.RaceProps.Humanlike = !b);
            Without(b => thief.Dead = b);
            Without(b => thief.Downed = b);
            // A thief with no skill tracker gets no entry; the reset gives a fresh tracker.
            Without(b => thief.skills = b ? null : new Pawn_SkillTracker());
            Assert.Single(victim.GetFloatMenuOptions(thief));
        }
    }

    /// <summary>
    /// These tests cover the selection window's row order, the minus button and Close.
    /// </summary>
    public class SelectionRules : ModTest
    {
        [Fact]
        public void RowsGoByStackValueMinusToZeroEmptiesTheCartAndCloseCloses()
        {
            Pawn thief = Thief(), victim = Victim();
            // The cloth stack is worth 5 × 2 = 10 and the single jade 12, so jade is listed first
            // even though it is one item.
            Give(victim, "cloth", 5, 2f);
            Give(victim, "jade", 1, 12f);
            Find.WindowStack.Add(new Dialog_PickpocketSelect(thief, victim));
            Find.WindowStack.Frame();
            var rows = Widgets.Drawn.Where(d => d.text != null && d.text.Contains(" silver)")).Select(d => d.text).ToList();
            Assert.Equal(new[] { "Jade (12 silver)", "Cloth x5 (10 silver)" }, rows);
            // Clicking the row puts one jade in the cart and minus takes it back to 0 of 1, so the
            // window draws the empty-cart prompt.
            Click("Jade");
            Click("-");
            Find.WindowStack.Frame();
            Assert.Contains(Widgets.Drawn, d => d.text == "0 / 1");
            Assert.Contains(Widgets.Drawn, d => d.text == "Add items to the cart to begin.");
            // Close removes the window and opens nothing else.
            Click("Close");
            Assert.Empty(Find.WindowStack.Windows);
        }
    }

    /// <summary>
    /// Each test isolates terms of the odds before checking the total.
    /// </summary>
    public class OddsRules : ModTest
    {
        [Fact]
        public void ArchotechRaisesTheDragAndWarns()
        {
            Pawn thief = Thief(), victim = Victim();
            // This uses the same 400 value as the silver in JobTests, but at archotech level. The
            // drag rises from 0.308 to 0.462, 1.5 times as much, and the security flag puts a
            // warning in the breakdown.
            var cart = new Dictionary<Thing, int> { [Give(victim, "core", 1, 400f, TechLevel.Archotech)] = 1 };
            var odds = PickpocketUtility.EvaluatedOdds(thief, victim, cart);
            Assert.Equal(0.462f, odds.payload, 3);
            Assert.True(odds.security);
            Assert.Contains("Archotech Security Tracking Active", PickpocketUtility.Breakdown(thief, victim, cart));
        }

        [Fact]
        public void DarknessAndADownedTargetHelpButNotWithoutAMap()
        {
            Pawn thief = Thief(), victim = Victim();
            var cart = new Dictionary<Thing, int>();
            // Half sun glow gives 0.075 and a downed victim 0.30. With no social skill on either
            // side and an empty cart, the outcome of 0.675 equals 0.30 + 0.075 + 0.30.
            Find.CurrentMap.sunGlow = 0.5f;
            victim.Downed = true;
            var odds = PickpocketUtility.EvaluatedOdds(thief, victim, cart);
            Assert.Equal(0.075f, odds.env, 3);
            Assert.Equal(0.30f, odds.incap, 3);
            Assert.Equal(0.675f, odds.outcome, 3);
            // An unspawned thief has no map to read light from, so the environment term is exactly
            // zero.
            Assert.Equal(0f, PickpocketUtility.EvaluatedOdds(MakePawn("Off", Faction.OfPlayer, spawn: false), victim, cart).env);
        }

        [Fact]
        public void ClampsHoldTheChanceAwarenessAndDrag()
        {
            // Social 20 against 20, a downed victim and full darkness push the sum past the top,
            // where it is held at 0.95.
            Pawn thief = Thief(20), victim = Victim(20);
            victim.Downed = true;
            Find.CurrentMap.sunGlow = 0f;
            Assert.Equal(0.95f, PickpocketUtility.Calculate(thief, victim, new Dictionary<Thing, int>()));

            // Consciousness 2 drives awareness past its bound of 0.20, and 100 gold at 100 each
            // drives the drag past its bound of 0.95. The outcome is held at its floor of 0.01.
            victim.health.capacities.levels[PawnCapacityDefOf.Consciousness] = 2f;
            var cart = new Dictionary<Thing, int> { [Give(victim, "gold", 100, 100f)] = 100 };
            var odds = PickpocketUtility.EvaluatedOdds(Thief(), victim, cart);
            Assert.Equal(0.20f, odds.targetDet, 3);
            Assert.Equal(0.95f, odds.payload, 3);
            Assert.Equal(0.01f, odds.outcome);
        }
    }

    /// <summary>
    /// These tests cover expiry at 2500 ticks, a game clock set backwards, and when expired entries
    /// are pruned.
    /// </summary>
    public class CooldownRules : ModTest
    {
        [Fact]
        public void CooldownEndsAt2500TicksAndSecondsLeftStopsAtZero()
        {
            Pawn thief = Thief();
            // A pawn with no entry reports zero seconds rather than failing.
            Assert.Equal(0, PickpocketCooldown.SecondsLeft(thief));
            PickpocketCooldown.Record(thief);
            // After 2499 ticks the cooldown still holds and the 2500th ends it. Later ticks keep
            // SecondsLeft at zero, not negative.
            Tick(2499);
            Assert.True(PickpocketCooldown.IsOnCooldown(thief));
            Tick(1);
            Assert.False(PickpocketCooldown.IsOnCooldown(thief));
            Tick(100);
            Assert.Equal(0, PickpocketCooldown.SecondsLeft(thief));
            // Setting the clock back from 2600 to 1000 puts the recorded tick in the future. The
            // pawn is then treated as off cooldown, with zero seconds left.
            PickpocketCooldown.Record(thief);
            Find.TickManager.TicksGame = 1000;
            Assert.False(PickpocketCooldown.IsOnCooldown(thief));
            Assert.Equal(0, PickpocketCooldown.SecondsLeft(thief));
        }

        [Fact]
        public void PruningWaitsForFiftyEntriesAndDropsOnlyExpiredOnes()
        {
            // The registry is read by reflection so its size can be checked directly.
            var registry = Registry(typeof(PickpocketCooldown), "cooldownRegistry");
            for (int i = 0; i < 49; i++) PickpocketCooldown.Record(new Pawn());
            // All 49 entries have expired, yet the lookup leaves them in place, because fewer than
            // 50 entries are never pruned.
            Tick(2501);
            Pawn fresh = Thief();
            Assert.False(PickpocketCooldown.IsOnCooldown(fresh));
            Assert.Equal(49, registry.Count);
            // Recording fresh brings the count to 50. The next lookup drops the 49 expired entries
            // and keeps the live one.
            PickpocketCooldown.Record(fresh);
            Tick(1);
            Assert.True(PickpocketCooldown.IsOnCooldown(fresh));
            Assert.Single(registry);
            // The registry is back at 50 entries, and the clock is set to 0, before every recorded
            // tick. The lookup treats all of them as expired and prunes them all, fresh included.
            for (int i = 0; i < 49; i++) PickpocketCooldown.Record(new Pawn());
            Find.TickManager.TicksGame = 0;
            Assert.False(PickpocketCooldown.IsOnCooldown(fresh));
            Assert.Empty(registry);
        }
    }

    /// <summary>
    /// These tests cover the minigame window: a miss, marker timing, Abort, and the two conditions
    /// that close it early.
    /// </summary>
    public class MinigameRules : ModTest
    {
        private Pawn thief, victim;
        private Thing silver;

        /// <summary>
        /// Each call makes a new thief, a new victim and a stack of ten silver, with one of them in
        /// the cart.
        /// </summary>
        private void Open(float coverage)
        {
            thief = Thief();
            victim = Victim();
            silver = Give(victim, "silver", 10, 1f);
            Find.WindowStack.Add(new Dialog_PickpocketMinigame(thief, victim, new Dictionary<Thing, int> { [silver] = 1 }, coverage));
        }

        /// <summary>
        /// The window is closed, the thief has no job and no cooldown is running: an abort or early
        /// close leaves nothing behind.
        /// </summary>
        private void AssertNothingRouted()
        {
            Assert.Empty(Find.WindowStack.Windows);
            Assert.Null(thief.jobs.curJob);
            Assert.False(PickpocketCooldown.IsOnCooldown(thief));
        }

        [Fact]
        public void MissStoresAFailureAfterTheVerdictDelay()
        {
            Open(0.1f);
            // A miss writes a Tick_Low line to GameOutput at once. The verdict text shows 83
            // frames later, but the job and the stored failure come only two frames after that.
            PressSpace(inZone: false);
            Assert.Contains(GameOutput.Lines, l => l.Contains("Tick_Low"));
            for (int i = 0; i < 83; i++) Find.WindowStack.Frame();
            Assert.Contains(Widgets.Drawn, d => d.text == "✗ COMPROMISED");
            Assert.Null(thief.jobs.curJob);
            Find.WindowStack.Frame();
            Find.WindowStack.Frame();
            Assert.False(PickpocketResults.Get(thief));
            Assert.Equal(SOH_JobDefOf.SOH_Pickpocket, thief.jobs.curJob.def);
        }

        [Fact]
        public void MarkerMovesAtTheSetSpeedWhateverTheEvents()
        {
            Open(0.5f);
            // computedSpeed is read by reflection so the expected step can be worked out as speed
            // × 460 × 1/60, where 1/60 is the deltaTime each Frame sets.
            float speed = (float)typeof(Dialog_PickpocketMinigame).GetField("computedSpeed",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Find.WindowStack.Windows[0]);
            Find.WindowStack.Frame();
            float start = MarkerX();
            Find.WindowStack.Frame();
            Assert.Equal(speed * 460f / 60f, System.Math.Abs(MarkerX() - start), 2);
            start = MarkerX();
            // A frame with an input event runs three passes instead of two, yet the marker must
            // move by the same one step.
            Find.WindowStack.Frame(new UnityEngine.Event { type = UnityEngine.EventType.MouseDown });
            Assert.Equal(speed * 460f / 60f, System.Math.Abs(MarkerX() - start), 2);
        }

        [Fact]
        public void AbortClosesWithoutAJob()
        {
            Open(0.5f);
            // Abort is a drawn button, so Click can reach it.
            Click("Abort");
            AssertNothingRouted();
        }

        [Fact]
        public void ADeadTargetOrAGoneItemClosesWithoutAJob()
        {
            Open(0.5f);
            // One frame after the victim dies, the window is gone. Open then builds a fresh set
            // for the second case, a destroyed item.
            victim.Dead = true;
            Find.WindowStack.Frame();
            AssertNothingRouted();
            Open(0.5f);
            silver.Destroyed = true;
            Find.WindowStack.Frame();
            AssertNothingRouted();
        }
    }

    /// <summary>
    /// These tests run the pickpocket job directly, with a stored verdict or with none.
    /// </summary>
    public class JobRules : ModTest
    {
        private Pawn thief, victim;

        /// <summary>
        /// Steal overwrites the thief and victim fields on each call, so asserts after a second
        /// call see only the second pair. The 71 ticks run past the 70th, where the job resolves.
        /// </summary>
        private void Steal(Faction victimFaction, bool? verdict, int seed = 0)
        {
            thief = Thief(10);
            victim = MakePawn("Vic", victimFaction);
            Thing silver = Give(victim, "silver", 1, 1f);
            if (verdict != null) PickpocketResults.Set(thief, verdict.Value);
            Rand.Seed = seed;
            thief.jobs.TryTakeOrderedJob(PickpocketJob(victim, silver, 1), JobTag.NoTag);
            Tick(71);
        }

        [Fact]
        public void FailureCostsGoodwillGivesTheVictimAThoughtAndSomeExperience()
        {
            Steal(visitors, false);
            Assert.Equal("SOH_PickpocketVictim", Assert.Single(victim.needs.mood.thoughts.memories.Memories).defName);
            // Goodwill starts at 0 here and drops by 15. The silver stays with the victim, and the
            // thief still gets 25 experience.
            Assert.Equal(-15, visitors.GoodwillWith(Faction.OfPlayer));
            Assert.Null(victim.jobs.curJob);
            Assert.Equal(25f, thief.skills.GetSkill(SkillDefOf.Social).xpSinceLastLevel);
            Assert.Single(victim.inventory.innerContainer);
            Assert.Contains(GameOutput.Lines, l => l.Contains("Thief was compromised while operating inside Vic's perimeter!"));
            Assert.Contains(GameOutput.Lines, l => l.Contains("Caught!"));
        }

        [Fact]
        public void FailureThatMakesTheFactionsHostileStartsAnAttack()
        {
            // Goodwill is first lowered by 60, so the failure's 15 takes it to −75, and the victim
            // starts a melee attack on the thief.
            visitors.TryAffectGoodwillWith(Faction.OfPlayer, -60);
            Steal(visitors, false);
            Assert.Equal(JobDefOf.AttackMelee, victim.jobs.curJob.def);
            Assert.Same(thief, victim.jobs.curJob.targetA.Thing);
        }

        [Fact]
        public void FailureWithinOneFactionCostsNoGoodwill()
        {
            // With thief and victim in the player's faction, no goodwill line is written and the
            // victim gets no reaction job.
            Steal(Faction.OfPlayer, false);
            Assert.DoesNotContain(GameOutput.Lines, l => l.StartsWith("Goodwill"));
            Assert.Null(victim.jobs.curJob);
        }

        [Fact]
        public void NoItemLeftEndsIncompletableAndClearsTheVerdict()
        {
            thief = Thief();
            victim = Victim();
            Thing silver = Give(victim, "silver", 1, 1f);
            PickpocketResults.Set(thief, true);
            thief.jobs.TryTakeOrderedJob(PickpocketJob(victim, silver, 1), JobTag.NoTag);
            // The inventory is emptied after the job is taken but before it runs. The job then
            // ends incompletable with a rejection message, and it still clears the stored verdict.
            victim.inventory.innerContainer.Clear();
            Tick(71);
            Assert.Equal(JobCondition.Incompletable, thief.jobs.lastJobEndCondition);
            Assert.Contains(GameOutput.Lines, l => l.StartsWith("Message (RejectInput)"));
            Assert.Null(PickpocketResults.Get(thief));
            Assert.Empty(thief.inventory.innerContainer);
        }

        [Fact]
        public void WithoutAVerdictTheChanceIsRolled()
        {
            // The chance is 0.535; seed 1 rolls 0.249 and seed 2 rolls 0.771.
            Steal(visitors, null, seed: 1);
            // With seed 1 the roll succeeds and the silver moves. With seed 2 it fails, so the
            // second victim gets the victim thought.
            Assert.Single(thief.inventory.innerContainer);
            Steal(visitors, null, seed: 2);
            Assert.Empty(thief.inventory.innerContainer);
            Assert.Single(victim.needs.mood.thoughts.memories.Memories);
        }
    }
}
