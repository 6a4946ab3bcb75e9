/*
 * Runs a timing minigame in a paused, modal window: a marker sweeps back and forth across a bar
 * that holds one or three randomly placed green zones. Pressing Space while the marker is inside a
 * zone counts as success. The constructor sets the zone layout from the coverage argument and the
 * sweep speed from coverage and the thief's social factor. Each GUI pass first moves the marker
 * (on repaint passes only) and reads Space, then draws. After a press the verdict stays on screen
 * for a short delay, then the outcome and a pickpocket job carrying the cart go to the thief;
 * closing early issues no job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;
using RimWorld;

namespace PickpocketMod
{
    public class Dialog_PickpocketMinigame : Window
    {
        private readonly Pawn            thief;
        private readonly Pawn            target;
        /// <summary>
        /// Items to steal, mapped to how many of each to take; copied into the job's parallel
        /// target and count queues when the outcome is routed.
        /// </summary>
        private readonly Dictionary<Thing, int> cart;
        /// <summary>
        /// Marker position as a fraction of the bar, from 0 at the left edge to 1 at the right;
        /// compared directly against zone bounds.
        /// </summary>
        private float  markerPosition;
        /// <summary>
        /// Bar widths per second the marker travels; fixed once the window is built.
        /// </summary>
        private readonly float            computedSpeed;

        private const int   ZONES_COUNT        = 3;
        private const float VISUAL_ZONE_LIMIT  = 0.04f;
        private const float SINGLE_ZONE_CRIT   = 0.15f;
        private const float TIME_DELAY_OUTCOME = 1.4f;
        private const float METRIC_BAR_W       = 460f;
        private const float METRIC_BAR_H       = 32f;

        public override Vector2 InitialSize => new Vector2(540f, 320f);

        /// <summary>
        /// Each entry holds a zone's start in x and its end in y, in the same 0 to 1 units as the
        /// marker.
        /// </summary>
        private readonly List<Vector2> targetZones = new List<Vector2>();
        private int markerDirection      = 1;
        private bool isSettled           = false;
        private bool isSuccessful        = false;
        private float verdictTimer       = 0f;
        /// <summary>
        /// Set once the outcome has been routed, so later GUI passes before the window actually
        /// closes cannot issue a second job.
        /// </summary>
        private bool jobRouted           = false;

        public Dialog_PickpocketMinigame(
            Pawn thief, Pawn target,
            Dictionary<Thing, int> cart,
            float coverage)
        {
            this.thief  = thief;
            this.target = target;
            this.cart   = cart;

            doCloseButton          = false;
            absorbInputAroundWindow = true;
            forcePause              = true;
            preventCameraMotion     = true;
            closeOnClickedOutside   = false;
            closeOnAccept           = false;
            closeOnCancel           = false;

            // Higher coverage and a higher social factor both slow the marker. Example: coverage
            // 0.5 gives Lerp 0.65; a social factor of 10 gives socialShare 0.5 and socialSlowdown
            // 0.075, so the speed is 0.575, inside the 0.3 to 0.9 clamp.
            float socialShare = PickpocketUtility.SocialFactor(thief) / 20f;
            float socialSlowdown = socialShare * SINGLE_ZONE_CRIT;
            computedSpeed = Mathf.Clamp(Mathf.Lerp(0.85f, 0.45f, coverage) - socialSlowdown, 0.3f, 0.9f);

            MapZoneDistribution(coverage);
            // The marker starts at a random end and heads toward the other, so the first sweep
            // crosses the whole bar.
            markerPosition  = UnityEngine.Random.value < 0.5f ? 0f : 1f;
            markerDirection = markerPosition < 0.5f ? 1 : -1;
        }

        private void MapZoneDistribution(float coverage)
        {
            targetZones.Clear();

            // Below 0.15 coverage a single zone exactly coverage wide is used; its start is drawn
            // from [0, 1 - coverage] so it never runs past the bar's end.
            if (coverage < SINGLE_ZONE_CRIT)
            {
                float v = UnityEngine.Random.Range(0f, 1f - coverage);
                targetZones.Add(new Vector2(v, v + coverage));
            }
            else
            {
                // From 0.15 up, coverage (capped at 0.95) is split equally among three zones, and
                // the rest of the bar becomes four random gaps: one before, two between and one
                // after.
                float totalCoverage = Mathf.Clamp(coverage, 0.12f, 0.95f);
                float zoneWidth = totalCoverage / ZONES_COUNT;
                float gapSpace = 1f - totalCoverage;

                float[] gaps = new float[ZONES_COUNT + 1];
                float   weightSum = 0f;
                for (int g = 0; g < gaps.Length; g++) { gaps[g] = UnityEngine.Random.value; weightSum += gaps[g]; }
                // Normalising the weights makes the gaps sum to gapSpace, so gaps plus zones fill
                // the bar exactly. Example: coverage 0.6 gives zones 0.2 wide and 0.4 of gap space
                // shared by four gaps.
                for (int g = 0; g < gaps.Length; g++) gaps[g] = gaps[g] / weightSum * gapSpace;

                float cur = gaps[0];
                for (int i = 0; i < ZONES_COUNT; i++)
                {
                    targetZones.Add(new Vector2(cur, cur + zoneWidth));
                    // The next zone starts after this zone's width plus the following gap; the
                    // final gap is left as trailing space.
                    cur += zoneWidth + gaps[i + 1];
                }
            }
        }

        public override void DoWindowContents(Rect inRect)
        {
            // Ends the minigame as soon as the victim or any chosen item no longer exists, before
            // anything is routed, so no job is built from stale references.
            if (target.DestroyedOrNull() || target.Dead ||
                cart.Keys.Any(t => t.DestroyedOrNull()))
            {
                Close();
                return;
            }
            UpdateTiming();
            RenderGraphicsInterface(inRect);
        }

        private void UpdateTiming()
        {
            if (!isSettled)
            {
                // Movement scales with frame time, once a frame on its repaint event; on reaching
                // either end the marker is pinned there and reverses.
                if (Event.current.type == EventType.Repaint)
                    markerPosition += markerDirection * computedSpeed * Time.deltaTime;
                if (markerPosition >= 1f) { markerPosition = 1f; markerDirection = -1; }
                else if (markerPosition <= 0f) { markerPosition = 0f; markerDirection = 1; }

                if (Event.current.type == EventType.KeyDown &&
                    Event.current.keyCode == KeyCode.Space)
                {
                    // Zone bounds are inclusive, so a press exactly on an edge still counts as a
                    // hit.
                    isSuccessful = targetZones.Any(z => markerPosition >= z.x && markerPosition <= z.y);
                    isSettled    = true;
                    // Consuming the key event keeps Space from also reaching other GUI handlers.
                    Event.current.Use();
                    SoundStarter.PlayOneShotOnCamera(
                        isSuccessful ? SoundDefOf.Tick_High : SoundDefOf.Tick_Low);
                }
            }
            else
            {
                // After a press the marker freezes, and the verdict stays visible for
                // TIME_DELAY_OUTCOME seconds, counted on repaint events, before routing.
                if (Event.current.type == EventType.Repaint)
                    verdictTimer += Time.deltaTime;
                if (verdictTimer >= TIME_DELAY_OUTCOME && !jobRouted)
                {
                    jobRouted = true;
                    ExecuteJobRouting();
                    Close();
                }
            }
        }

        private void RenderGraphicsInterface(Rect canvas)
        {
            float layout_y = 6f;

            // Text anchor, font and GUI color are global drawing state; they are restored at the
            // end of this method so that later drawing is unaffected.
            Text.Anchor = TextAnchor.MiddleCenter;
            Text.Font   = GameFont.Medium;
            Widgets.Label(new Rect(0f, layout_y, canvas.width, METRIC_BAR_H),
                          "Tactical Sleight: " + target.LabelShort.CapitalizeFirst());

            Text.Font = GameFont.Small;
            layout_y += 38f;
            Widgets.Label(new Rect(0f, layout_y, canvas.width, 22f),
                isSettled ? " " : "Execute [SPACE] within optimal precision zones.");

            layout_y += 34f;
            // Centres the bar; the zone and marker fractions below are mapped onto its width from
            // this x.
            float barX = (canvas.width - METRIC_BAR_W) / 2f;
            Rect barRect = new Rect(barX, layout_y, METRIC_BAR_W, METRIC_BAR_H);

            Widgets.DrawBoxSolid(barRect, new Color(0.45f, 0.15f, 0.15f));

            foreach (Vector2 zone in targetZones)
            {
                Widgets.DrawBoxSolid(
                    new Rect(barX + zone.x * METRIC_BAR_W, layout_y,
                             (zone.y - zone.x) * METRIC_BAR_W, METRIC_BAR_H),
                    new Color(0.2f, 0.75f, 0.2f));
            }

            GUI.color = new Color(0.85f, 0.85f, 0.85f);
            Widgets.DrawBox(barRect, 2);
            GUI.color = Color.white;

            float arrowX = barX + markerPosition * METRIC_BAR_W;
            Color arrowColor = isSettled
                ? (isSuccessful ? new Color(0.3f, 0.9f, 0.3f) : new Color(0.9f, 0.3f, 0.3f))
                : Color.white;

            // The triangle is 12 units tall and starts 14 above the bar, so it ends where the
            // vertical marker line, starting 2 above the bar, begins.
            DrawIndicatorGeometry(arrowX, layout_y - 14f, arrowColor);
            Widgets.DrawBoxSolid(new Rect(arrowX - 1f, layout_y - 2f, 2f, METRIC_BAR_H + 4f), arrowColor);

            layout_y += 64f;
            Text.Font = GameFont.Medium;
            if (!isSettled)
            {
                GUI.color = new Color(1f, 0.9f, 0.4f);
                Widgets.Label(new Rect(0f, layout_y, canvas.width, METRIC_BAR_H), "[ SPACE ]");
            }
            else if (isSuccessful)
            {
                GUI.color = new Color(0.3f, 0.9f, 0.3f);
                Widgets.Label(new Rect(0f, layout_y, canvas.width, METRIC_BAR_H), "✓ COMPLETED");
            }
            else
            {
                GUI.color = new Color(0.9f, 0.3f, 0.3f);
                Widgets.Label(new Rect(0f, layout_y, canvas.width, METRIC_BAR_H), "✗ COMPROMISED");
            }
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;

            // Abort is offered only before a press; closing here skips routing, so neither the job
            // nor the cooldown is recorded.
            if (!isSettled)
            {
                if (Widgets.ButtonText(new Rect(canvas.width - 110f, canvas.height - 42f, 100f, METRIC_BAR_H), "Abort"))
                    Close();
            }
        }

        /// <summary>
        /// Stacks strips 2 units high that narrow by 2 per layer (12, 10, 8, 6, 4, 2), forming a
        /// downward-pointing triangle centred on anchorX.
        /// </summary>
        private void DrawIndicatorGeometry(float anchorX, float drawY, Color targetColor)
        {
            for (int layer = 0; layer < 6; layer++)
            {
                float lineLength = 12f - (layer * 2f);
                if (lineLength <= 0f) return;
                Widgets.DrawBoxSolid(
                    new Rect(anchorX - (lineLength / 2f), drawY + (layer * 2f),
                             lineLength, 2f),
                    targetColor);
            }
        }

        private void ExecuteJobRouting()
        {
            // The outcome is stored for the thief before the job starts, so the job driver uses
            // this result instead of rolling its own.
            PickpocketResults.Set(thief, isSuccessful);
            Job execJob = JobMaker.MakeJob(SOH_JobDefOf.SOH_Pickpocket, target);
            // Items and counts go into two parallel lists: entry i of countQueue is the amount for
            // entry i of targetQueueB, and the job driver reads them that way.
            execJob.targetQueueB = new List<LocalTargetInfo>();
            execJob.countQueue   = new List<int>();

            foreach (var kv in cart)
            {
                execJob.targetQueueB.Add(kv.Key);
                execJob.countQueue.Add(kv.Value);
            }

            thief.jobs.TryTakeOrderedJob(execJob, JobTag.NoTag);
            // The cooldown is recorded only here, so an aborted or invalidated minigame does not
            // start it.
            PickpocketCooldown.Record(thief);
        }
    }
}
