/*
 * Carries out a pickpocket attempt as a job: the thief walks up to touch the victim, then waits 70
 * ticks with a progress bar while Social is the active skill, then resolves. Resolution rebuilds
 * the cart from the job's parallel item and count queues and keeps only items still in the
 * victim's inventory. The verdict is the one cached for the thief by the minigame or, if none is
 * cached, a roll against a computed chance. Success moves the items and grants a thought and
 * experience. Failure brings a victim thought, a goodwill loss and a possible attack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;
using RimWorld;

namespace PickpocketMod
{
    public class JobDriver_Pickpocket : JobDriver
    {
        private Pawn Victim => (Pawn)job.targetA.Thing;

        /// <summary>
        /// No reservation is made on the victim or the items; this always reports success.
        /// </summary>
        public override bool TryMakePreToilReservations(bool errorOnFailed)
            => true;

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDestroyedOrNull(TargetIndex.A);

            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch)
                .FailOnDespawnedNullOrForbidden(TargetIndex.A);

            Toil processingToil = Toils_General.Wait(70, TargetIndex.A);
            processingToil.WithProgressBarToilDelay(TargetIndex.A);
            processingToil.activeSkill = () => SkillDefOf.Social;
            yield return processingToil;

            Toil evaluateResolution = ToilMaker.MakeToil("MakeNewToils");
            evaluateResolution.initAction = () =>
            {
                Pawn operative = evaluateResolution.actor;
                Pawn victim    = Victim;

                Dictionary<Thing, int> validPayload = new Dictionary<Thing, int>();
                if (job.targetQueueB != null && job.countQueue != null)
                {
                    for (int i = 0; i < job.targetQueueB.Count; i++)
                    {
                        Thing item  = job.targetQueueB[i].Thing;
                        int   count = job.countQueue[i];
                        // Items the victim has dropped, used or moved since they were chosen are
                        // skipped; a repeated item keeps the last count given for it.
                        if (item != null && victim.inventory.innerContainer.Contains(item))
                        {
                            validPayload[item] = count;
                        }
                    }
                }

                if (validPayload.Count == 0)
                {
                    Messages.Message("Interaction target items are no longer secure inside target parameters.",
                                     MessageTypeDefOf.RejectInput, false);
                    // The cached verdict is also cleared on this early exit, so it cannot carry
                    // over to a later attempt.
                    PickpocketResults.Clear(operative);
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                bool? cached = PickpocketResults.Get(operative);
                // A cached minigame result takes priority; without one, Calculate's value acts as
                // the success probability, so 0.3 succeeds about three times in ten.
                bool  success = cached ?? (Rand.Value < PickpocketUtility.Calculate(operative, victim, validPayload));

                PickpocketResults.Clear(operative);

                if (success) ResolveSuccess(operative, victim, validPayload);
                else         ResolveFailure(operative, victim);
            };
            yield return evaluateResolution;
        }

        private void ResolveSuccess(Pawn operative, Pawn victim, Dictionary<Thing, int> cart)
        {
            float cumulativeRevenueValue = 0f;
            string assetManifestList      = "";

            foreach (var kv in cart)
            {
                Thing item  = kv.Key;
                int   count = kv.Value;
                // The value counts the requested amount, while Take moves at most the stack's
                // current size.
                cumulativeRevenueValue += item.MarketValue * count;

                Thing extracted = victim.inventory.innerContainer.Take(item,
                                      Mathf.Min(count, item.stackCount));
                // The label is read before the add, which may merge the stack away.
                assetManifestList += extracted.Label + ", ";
                operative.inventory.TryAddItemNotForSale(extracted);
            }
            // Removes the separator left after the last label.
            assetManifestList = assetManifestList.TrimEnd(',', ' ');

            Messages.Message(
                operative.LabelShort.CapitalizeFirst() +
                " successfully liberated " + assetManifestList +
                " from " + victim.LabelShort.CapitalizeFirst() + ".",
                operative, MessageTypeDefOf.PositiveEvent, false);

            if (operative.Map != null)
            {
                MoteMaker.ThrowText(operative.DrawPos, operative.Map, "Stolen!",
                                    Color.green, -1f);
            }

            // Experience is 50 plus a fifth of the stolen value, capped at 500: a value of 30
            // gives 56, and any value of 2250 or more reaches the cap.
            float expContribution = Mathf.Clamp(50f + cumulativeRevenueValue * 0.2f, 50f, 500f);
            operative.skills?.GetSkill(SkillDefOf.Social)?.Learn(expContribution, false, false);

            operative.needs?.mood?.thoughts?.memories?.TryGainMemory(
                ThoughtDef.Named("SOH_PickpocketThiefSuccess"));
        }

        private void ResolveFailure(Pawn operative, Pawn victim)
        {
            Messages.Message(
                operative.LabelShort.CapitalizeFirst() +
                " was compromised while operating inside " +
                victim.LabelShort.CapitalizeFirst() + "'s perimeter!",
                operative, MessageTypeDefOf.NegativeEvent, false);

            if (operative.Map != null)
            {
                MoteMaker.ThrowText(operative.DrawPos, operative.Map, "Caught!",
                                    Color.red, -1f);
            }

            victim.needs?.mood?.thoughts?.memories?.TryGainMemory(
                ThoughtDef.Named("SOH_PickpocketVictim"));

            // Goodwill drops by 15 only between two different factions that both exist; thefts
            // within the same faction cost no goodwill.
            if (victim.Faction != null && operative.Faction != null &&
                victim.Faction != operative.Faction)
                victim.Faction.TryAffectGoodwillWith(operative.Faction, -15,
                    canSendMessage: true, canSendHostilityLetter: true);

            // Checked after the goodwill change, so a loss that makes the factions hostile can
            // also trigger the attack; the victim's current job is interrupted.
            if (victim.Faction != null && victim.Faction.HostileTo(operative.Faction))
                victim.jobs.StartJob(
                    JobMaker.MakeJob(JobDefOf.AttackMelee, operative),
                    JobCondition.InterruptForced, null, false, true);

            // Failure still grants a flat 25 Social experience.
            operative.skills?.GetSkill(SkillDefOf.Social)?.Learn(25f, false, false);
        }
    }
}
