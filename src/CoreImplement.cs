/*
 * Adds a right-click "Pickpocket" entry for any living humanlike pawn. It is offered only to a
 * player-faction colonist who can act and can reach that pawn. Choosing it opens a selection
 * window that lists the target's inventory, where the player builds a cart of items and amounts.
 * Every frame the window recomputes a success estimate from the cart and both pawns, and on
 * Initiate it passes the cart and estimate to a Dialog_PickpocketMinigame window. Two static
 * registries keyed by thingIDNumber hold state shared across calls: a per-pawn cooldown start tick
 * and a stored success flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;
using HarmonyLib;

namespace PickpocketMod
{
    [StaticConstructorOnStartup]
    public static class PickpocketMod
    {
        /// <summary>
        /// Runs once at game startup because of StaticConstructorOnStartup. PatchAll applies every
        /// HarmonyPatch class in this assembly, including the float-menu postfix below.
        /// </summary>
        static PickpocketMod()
        {
            var harmony = new Harmony("ExampleAuthor.SleightOfHand");
            harmony.PatchAll();
        }
    }

    [DefOf]
    public static class SOH_JobDefOf
    {
        /// <summary>
        /// Filled by the DefOf mechanism with the JobDef whose defName matches this field name.
        /// </summary>
        public static JobDef SOH_Pickpocket;

        static SOH_JobDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(SOH_JobDefOf));
        }
    }

    [HarmonyPatch(typeof(Thing), "GetFloatMenuOptions")]
    public static class Patch_FloatMenuOptions
    {
        [HarmonyPostfix]
        public static IEnumerable<FloatMenuOption> Postfix(IEnumerable<FloatMenuOption> __result, Thing __instance, Pawn selPawn)
        {
            foreach (var opt in __result) yield return opt;

            // Non-pawns, the pawn itself, dead pawns and non-humanlike pawns get no entry at all.
            if (!(__instance is Pawn target) || target == selPawn || target.Dead || !target.RaceProps.Humanlike)
                yield break;

            // A thief missing from the call, outside the player faction, dead, downed or without
            // skills also gets no entry, because SocialFactor needs skills.
            if (selPawn == null || selPawn.Faction != Faction.OfPlayer || selPawn.Dead || selPawn.Downed || selPawn.skills == null)
                yield break;

            string label = "Pickpocket " + target.LabelShort.CapitalizeFirst();

            // Touch means the thief must be able to path next to the target, and Danger.Deadly
            // accepts any danger along the way.
            if (!selPawn.CanReach(target, Verse.AI.PathEndMode.Touch, Danger.Deadly))
            {
                // An option with a null action is shown greyed out and can't be chosen. Reach is
                // checked first, so an unreachable target reports "can't reach" even when its
                // pockets are empty.
                yield return new FloatMenuOption(label + " (can't reach)", null);
                yield break;
            }

            if (target.inventory?.innerContainer == null || target.inventory.innerContainer.NullOrEmpty())
            {
                yield return new FloatMenuOption(label + " (empty pockets)", null);
                yield break;
            }

            if (PickpocketCooldown.IsOnCooldown(selPawn))
            {
                // SecondsLeft gives the remaining whole seconds for the label.
                yield return new FloatMenuOption($"{label} (cooldown: {PickpocketCooldown.SecondsLeft(selPawn)}s)", null);
                yield break;
            }

            yield return new FloatMenuOption(label, () =>
            {
                Find.WindowStack.Add(new Dialog_PickpocketSelect(selPawn, target));
            });
        }
    }

    public static class PickpocketCooldown
    {
        /// <summary>
        /// Maps a pawn's thingIDNumber to the TicksGame value when Record was last called for it.
        /// Being static, it lasts for the whole process.
        /// </summary>
        private static readonly Dictionary<int, int> cooldownRegistry = new Dictionary<int, int>();
        /// <summary>
        /// 2500 ticks; at the 60 ticks per second used by SecondsLeft, that is about 41 seconds.
        /// </summary>
        private const int TICKS_DURATION = 2500;

        public static bool IsOnCooldown(Pawn p)
        {
            PruneOldEntries();
            // True only if a record exists and fewer than 2500 ticks have passed since it. A pawn
            // with no record is never on cooldown, nor is one whose record lies ahead of the
            // current tick, as after loading an earlier save.
            return cooldownRegistry.TryGetValue(p.thingIDNumber, out int t) && t <= Find.TickManager.TicksGame &&
                   Find.TickManager.TicksGame - t < TICKS_DURATION;
        }

        public static void Record(Pawn p)
        {
            cooldownRegistry[p.thingIDNumber] = Find.TickManager.TicksGame;
        }

        public static int SecondsLeft(Pawn p)
        {
            if (!cooldownRegistry.TryGetValue(p.thingIDNumber, out int t) || t > Find.TickManager.TicksGame) return 0;
            // Integer division truncates. Recorded at tick 1000 and read at tick 1600 gives (2500
            // - 600) / 60 = 31. Past expiry the negative result is clamped to 0.
            return Mathf.Max(0, (TICKS_DURATION - (Find.TickManager.TicksGame - t)) / 60);
        }

        private static void PruneOldEntries()
        {
            // Pruning waits until 50 entries exist. Stale entries below that are harmless because
            // IsOnCooldown compares ticks anyway.
            if (cooldownRegistry.Count < 50) return;
            int currentTick = Find.TickManager.TicksGame;
            // Keys are copied into a list first, because removing from a Dictionary while
            // enumerating it throws.
            var expired = cooldownRegistry.Where(kvp => currentTick - kvp.Value > TICKS_DURATION || kvp.Value > currentTick).Select(kvp => kvp.Key).ToList();
            foreach (var key in expired) cooldownRegistry.Remove(key);
        }
    }

    public static class PickpocketResults
    {
        /// <summary>
        /// Success flag per pawn thingIDNumber. Set overwrites any earlier value, Get returns null
        /// when nothing is stored, and Clear removes the entry.
        /// </summary>
        private static readonly Dictionary<int, bool> resultRegistry = new Dictionary<int, bool>();

        public static void Set(Pawn p, bool success)
        {
            resultRegistry[p.thingIDNumber] = success;
        }

        public static bool? Get(Pawn p)
        {
            return resultRegistry.TryGetValue(p.thingIDNumber, out bool val) ? val : null;
        }

        public static void Clear(Pawn p)
        {
            resultRegistry.Remove(p.thingIDNumber);
        }
    }

    public static class PickpocketUtility
    {
        private const float BASE_CHANCE = 0.30f;
        private const float THIEF_MAX_BONUS = 0.50f;
        private const float TARGET_MAX_DET = 0.20f;
        private const float SCALE_DIVISOR = 65f;
        private const float CEILING_PENALTY = 0.95f;
        private const float ENV_LIGHT_BONUS = 0.15f;
        private const float INCAP_BONUS = 0.30f;
        private const float FLOOR_LIMIT = 0.01f;
        private const float ROOF_LIMIT = 0.95f;

        /// <summary>
        /// Returns the final chance together with every term, so Calculate and Breakdown share one
        /// computation. Example: thief Social 10 gives 0.25, target Social 8 at full capacities
        /// gives 0.08, a 400-silver cart gives 0.308 drag, and with daylight and a standing target
        /// the chance is 0.30 + 0.25 - 0.08 - 0.308 = 0.162.
        /// </summary>
        public static (float outcome, float thiefAdv, float targetDet, float payload, float env, float incap, bool security) EvaluatedOdds(Pawn thief, Pawn target, Dictionary<Thing, int> cart)
        {
            // Linear in the Social level with no clamp; level 20 gives the full 0.50.
            float thiefAdv = (SocialFactor(thief) / 20f) * THIEF_MAX_BONUS;

            // A missing health or capacities object counts as full capacity 1.
            float consciousness = target.health?.capacities?.GetLevel(PawnCapacityDefOf.Consciousness) ?? 1f;
            float hearing = target.health?.capacities?.GetLevel(PawnCapacityDefOf.Hearing) ?? 1f;
            float sight = target.health?.capacities?.GetLevel(PawnCapacityDefOf.Sight) ?? 1f;
            
            // Consciousness is weighted 0.5 and hearing and sight 0.25 each. The clamp keeps
            // above-normal capacities from pushing awareness past its 0.20 maximum.
            float observationCapacity = Mathf.Clamp01((consciousness * 0.5f) + (hearing * 0.25f) + (sight * 0.25f));
            float targetDet = (SocialFactor(target) / 20f) * TARGET_MAX_DET * observationCapacity;

            float totalValue = 0f;
            bool securityTriggered = false;

            foreach (var entry in cart)
            {
                // Max(0, …) stops a negative value from lowering the total. A single Archotech
                // item is enough to set the flag.
                totalValue += Mathf.Max(0f, entry.Key.MarketValue * entry.Value);
                if (entry.Key.def.techLevel == TechLevel.Archotech)
                    securityTriggered = true;
            }

            float securityMult = securityTriggered ? 1.5f : 1f;
            // A square root makes drag grow slower than value: 400 silver gives 20/65 ≈ 0.308, or
            // 0.462 with the Archotech ×1.5. The 0.95 cap is reached at about 3813 silver without
            // Archotech.
            float payloadDrag = Mathf.Min(Mathf.Sqrt(totalValue) / SCALE_DIVISOR * securityMult, CEILING_PENALTY);

            // Full darkness (sun glow 0) adds 0.15, full daylight adds nothing, and a thief with
            // no map gets 0.
            float envBonus = thief.Map != null
                ? (1f - GenCelestial.CurCelestialSunGlow(thief.Map)) * ENV_LIGHT_BONUS
                : 0f;

            float incapBonus = target.Downed ? INCAP_BONUS : 0f;

            // Clamped to [0.01, 0.95], so an attempt is never certain to succeed or to fail.
            float outcome = Mathf.Clamp(BASE_CHANCE + thiefAdv + envBonus + incapBonus - targetDet - payloadDrag, FLOOR_LIMIT, ROOF_LIMIT);
            
            return (outcome, thiefAdv, targetDet, payloadDrag, envBonus, incapBonus, securityTriggered);
        }

        public static float Calculate(Pawn thief, Pawn target, Dictionary<Thing, int> cart)
        {
            return EvaluatedOdds(thief, target, cart).outcome;
        }

        public static string Breakdown(Pawn thief, Pawn target, Dictionary<Thing, int> cart)
        {
            // Recomputes everything rather than caching, and is called every frame through the
            // window's tooltip.
            var (outcome, thiefAdv, targetDet, payload, env, incap, security) = EvaluatedOdds(thief, target, cart);
            
            // A rich-text warning line is appended only when an Archotech item is in the cart.
            string securityAlert = security ? "\n\n<color=#ffaa00>Archotech Security Tracking Active</color>" : "";

            // The listed terms are unclamped, so their sum can differ from the clamped chance
            // shown in the window.
            return "Base Success Rate:      " + AsPercentage(BASE_CHANCE) +
                "\nThief Competence:       +" + AsPercentage(thiefAdv) +
                "\nEnvironmental Darkness: +" + AsPercentage(env) +
                "\nTarget Immobilized:     +" + AsPercentage(incap) +
                "\nTarget Awareness:       -" + AsPercentage(targetDet) +
                "\nPayload Valuation Drag: -" + AsPercentage(payload) + securityAlert;
        }

        public static float SocialFactor(Pawn p)
        {
            // A pawn with no skills or no Social skill counts as level 0.
            return p.skills?.GetSkill(SkillDefOf.Social)?.Level ?? 0f;
        }

        private static string AsPercentage(float v)
        {
            // One decimal place, so 0.1623 becomes "16.2%".
            return (v * 100f).ToString("F1") + "%";
        }
    }

    /// <summary>
    /// DoWindowContents redraws the whole window every frame, so the selection, cart and scroll
    /// position live in fields between frames.
    /// </summary>
    public class Dialog_PickpocketSelect : Window
    {
        private readonly Pawn thief, target;
        /// <summary>
        /// Item to amount to take. Entries exist only for amounts of 1 or more: an item is added at
        /// 1 on first selection and removed when its amount reaches 0.
        /// </summary>
        private readonly Dictionary<Thing, int> cart = new Dictionary<Thing, int>();
        /// <summary>
        /// Snapshot of the target's non-null inventory taken once at construction, sorted by stack
        /// value with the highest first.
        /// </summary>
        private readonly List<Thing> manifest;
        /// <summary>
        /// The single expanded row that shows the amount controls, or null.
        /// </summary>
        private Thing selection = null;
        private Vector2 scrollPos = Vector2.zero;

        private const float METRIC_ROW_HEIGHT = 38f;
        private const float BOUNDS_LIST_MAX = 230f;
        private const float WIDGET_BUTTON_W = 150f;
        private const float WIDGET_BUTTON_H = 36f;

        public override Vector2 InitialSize => new Vector2(490f, 570f);

        public Dialog_PickpocketSelect(Pawn thief, Pawn target)
        {
            this.thief = thief;
            this.target = target;
            doCloseButton = false;
            absorbInputAroundWindow = true;
            closeOnClickedOutside = true;

            manifest = target.inventory.innerContainer
                .Where(t => t != null)
                .OrderByDescending(t => t.MarketValue * t.stackCount)
                .ToList();
        }

        public override void DoWindowContents(Rect inRect)
        {
            float yPos = 0f;
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0, yPos, inRect.width, 32), "Infiltrate Pockets: " + target.LabelShort.CapitalizeFirst());
            Text.Font = GameFont.Small;
            yPos += 36f;

            // Read as int for display. The odds calculation reads the same level through
            // SocialFactor.
            int thiefSocial = thief.skills?.GetSkill(SkillDefOf.Social)?.Level ?? 0;
            int targetSocial = target.skills?.GetSkill(SkillDefOf.Social)?.Level ?? 0;

            GUI.color = new Color(0.7f, 0.85f, 1f);
            Widgets.Label(new Rect(0, yPos, inRect.width * 0.5f, 22f), $"Thief Social: {thiefSocial} / 20");
            GUI.color = new Color(1f, 0.7f, 0.55f);
            Widgets.Label(new Rect(inRect.width * 0.5f, yPos, inRect.width * 0.5f, 22f), $"Target Social: {targetSocial} / 20");
            GUI.color = Color.white;
            yPos += 24f;

            // The shown +30% matches INCAP_BONUS in PickpocketUtility.
            if (target.Downed)
            {
                GUI.color = new Color(0.5f, 1f, 0.5f);
                Widgets.Label(new Rect(0, yPos, inRect.width, 20f), "▲ Vulnerable: Target is incapacitated (+30%)");
                GUI.color = Color.white;
                yPos += 22f;
            }

            Widgets.DrawLineHorizontal(0, yPos, inRect.width);
            yPos += 8f;
            Widgets.Label(new Rect(0, yPos, inRect.width, 22f), "Select items to transfer:");
            yPos += 24f;

            float detailSpace = 0f;
            // 34 is the extra height of the expanded row (72 - 38).
            if (selection != null) detailSpace = 34f;
            // Eight items with one expanded gives 8 × 38 + 34 = 338, which the 230 cap turns into
            // a scrolling list.
            float listHeight = manifest.Count * METRIC_ROW_HEIGHT + detailSpace;
            float boundHeight = Mathf.Min(listHeight, BOUNDS_LIST_MAX);

            Rect scrollBounds = new Rect(0, yPos, inRect.width, boundHeight);
            // 20 px narrower than the view, leaving room for the scrollbar.
            Rect viewBounds = new Rect(0, 0, inRect.width - 20f, listHeight);

            Widgets.BeginScrollView(scrollBounds, ref scrollPos, viewBounds);
            
            float runner = 0f;
            int alternation = 0;

            foreach (Thing item in manifest)
            {
                bool isSelected = selection == item;
                float rowHeight = isSelected ? 72f : METRIC_ROW_HEIGHT;
                
                Rect rowRect = new Rect(0, runner, viewBounds.width, rowHeight);

                // stackVal stays 0 when the item is not in the cart.
                cart.TryGetValue(item, out int stackVal);

                // A faint stripe is drawn on odd rows only when no selection or hover highlight
                // covers the row.
                if (alternation % 2 == 1 && stackVal == 0 && !isSelected && !Mouse.IsOver(rowRect))
                {
                    Widgets.DrawBoxSolid(rowRect, new Color(1f, 1f, 1f, 0.03f));
                }

                if (stackVal > 0 || isSelected) Widgets.DrawHighlightSelected(rowRect);
                else if (Mouse.IsOver(rowRect)) Widgets.DrawHighlight(rowRect);

                // Tints the stack from green at 0 silver to red at 400 or more; a 200-silver stack
                // sits halfway.
                float valueLevel = Mathf.Clamp01((item.MarketValue * item.stackCount) / 400f);
                Widgets.DrawBoxSolid(new Rect(0, runner, 4f, rowHeight - 2f), Color.Lerp(new Color(0.4f, 0.7f, 0.4f), new Color(0.8f, 0.3f, 0.3f), valueLevel));

                Widgets.ThingIcon(new Rect(10, runner + 4f, 28, 28), item);
                bool isArchotech = item.def.techLevel == TechLevel.Archotech;
                string highlightColor = isArchotech ? "<color=#ffaa00>" : "";
                string labelEnd = isArchotech ? "</color>" : "";
                
                string valueLabel = item.stackCount > 1
                    ? $"{highlightColor}{item.LabelCap}{labelEnd} x{item.stackCount} ({item.MarketValue * item.stackCount:N0} silver)"
                    : $"{highlightColor}{item.LabelCap}{labelEnd} ({item.MarketValue:N0} silver)";

                // The button opens the info card itself, so its result is ignored.
                Widgets.InfoCardButton(viewBounds.width - 32f, runner + 7f, item);

                float labelMaxWidth = viewBounds.width - 80f;
                Text.Anchor = TextAnchor.MiddleLeft;
                Widgets.Label(new Rect(44f, runner, labelMaxWidth, METRIC_ROW_HEIGHT), valueLabel);

                if (stackVal > 0 && !isSelected)
                {
                    Text.Anchor = TextAnchor.MiddleRight;
                    GUI.color = Color.green;
                    Widgets.Label(new Rect(0, runner, viewBounds.width - 40f, METRIC_ROW_HEIGHT), $"{stackVal} selected");
                    GUI.color = Color.white;
                }
                Text.Anchor = TextAnchor.UpperLeft;

                // The click area covers only the label, leaving the info button and the right edge
                // free. Clicking the expanded row collapses it but keeps its cart amount.
                if (Widgets.ButtonInvisible(new Rect(44f, runner, labelMaxWidth, METRIC_ROW_HEIGHT)))
                {
                    selection = isSelected ? null : item;
                    if (selection != null && stackVal == 0)
                    {
                        // A newly selected item starts at 1. The detail controls appear on the
                        // next frame, because isSelected was computed before the click.
                        cart[item] = 1;
                        SoundDefOf.Tick_Tiny.PlayOneShotOnCamera();
                    }
                }

                if (isSelected)
                {
                    float detailY = runner + METRIC_ROW_HEIGHT;
                    Text.Anchor = TextAnchor.MiddleCenter;
                    Widgets.Label(new Rect(76f, detailY - 14f, viewBounds.width - 152f, 20f), $"{stackVal} / {item.stackCount}");
                    Text.Anchor = TextAnchor.UpperLeft;

                    // Minus, then slider, then plus all act on stackVal in that order, and the
                    // clamp below keeps the result within [0, stackCount].
                    if (Widgets.ButtonText(new Rect(44f, detailY, 24f, 24f), "-"))
                    {
                        stackVal--;
                        SoundDefOf.Tick_Tiny.PlayOneShotOnCamera();
                    }
                    stackVal = Mathf.RoundToInt(Widgets.HorizontalSlider(new Rect(76f, detailY + 2f, viewBounds.width - 152f, 20f), stackVal, 0f, item.stackCount));
                    if (Widgets.ButtonText(new Rect(viewBounds.width - 68f, detailY, 24f, 24f), "+"))
                    {
                        stackVal++;
                        SoundDefOf.Tick_Tiny.PlayOneShotOnCamera();
                    }
                    stackVal = Mathf.Clamp(stackVal, 0, item.stackCount);
                    // At 0 the entry is removed, so the cart never holds a zero amount while the
                    // row stays expanded.
                    if (stackVal > 0) cart[item] = stackVal;
                    else cart.Remove(item);
                }

                runner += rowHeight;
                alternation++;
            }
            Widgets.EndScrollView();
            yPos += boundHeight + 8f;

            Widgets.DrawLineHorizontal(0, yPos, inRect.width);
            yPos += 8f;

            // With an empty cart there is no estimate and no Initiate button, only a hint.
            if (cart.Count > 0)
            {
                float cartValue = 0f;
                foreach (var entry in cart) cartValue += entry.Key.MarketValue * entry.Value;

                // Carts worth more than 250 silver get an orange tint.
                GUI.color = cartValue > 250f ? new Color(1f, 0.6f, 0.4f) : new Color(1f, 0.9f, 0.5f);
                Widgets.Label(new Rect(0, yPos, inRect.width, 22f), $"Cart Valuation: {cartValue:N0} silver");
                GUI.color = Color.white;
                yPos += 26f;

                // Recomputed every frame, so it follows every cart change at once.
                float estimate = PickpocketUtility.Calculate(thief, target, cart);
                Color reportColor = EstimateColor(estimate);

                Widgets.FillableBar(new Rect(0, yPos, inRect.width, 10f), estimate, Texture2D.whiteTexture, Texture2D.blackTexture, true);
                yPos += 12f;

                GUI.color = reportColor;
                Text.Font = GameFont.Medium;
                Widgets.Label(new Rect(0, yPos, inRect.width, 28f), $"{estimate * 100f:F1}% Structural Success Probability");
                Text.Font = GameFont.Small;
                GUI.color = Color.white;

                // The tooltip area covers both the bar and the percentage label.
                TooltipHandler.TipRegion(new Rect(0, yPos - 12f, inRect.width, 40f), PickpocketUtility.Breakdown(thief, target, cart));

                yPos += 32f;
                if (Widgets.ButtonText(new Rect(0, yPos, WIDGET_BUTTON_W, WIDGET_BUTTON_H), "Initiate"))
                {
                    // The estimate shown is passed along with the cart, and this selection window
                    // closes.
                    Find.WindowStack.Add(new Dialog_PickpocketMinigame(thief, target, cart, estimate));
                    Close();
                }
            }
            else
            {
                GUI.color = Color.gray;
                Text.Anchor = TextAnchor.UpperCenter;
                Widgets.Label(new Rect(0, yPos + 20f, inRect.width, 30f), "Add items to the cart to begin.");
                Text.Anchor = TextAnchor.UpperLeft;
                GUI.color = Color.white;
            }

            DrawCloseButton(inRect);
        }

        /// <summary>
        /// Goes from red at 0 to yellow at 0.5 to green at 1; an estimate of 0.25 is halfway
        /// between red and yellow.
        /// </summary>
        private static Color EstimateColor(float val)
        {
            return val < 0.5f
                ? Color.Lerp(new Color(0.9f, 0.3f, 0.3f), Color.yellow, val / 0.5f)
                : Color.Lerp(Color.yellow, new Color(0.3f, 0.9f, 0.3f), (val - 0.5f) / 0.5f);
        }

        private void DrawCloseButton(Rect targetRect)
        {
            // Placed at the bottom-right corner, 6 px above the bottom edge, and drawn after all
            // other content.
            if (Widgets.ButtonText(new Rect(targetRect.width - WIDGET_BUTTON_W, targetRect.height - WIDGET_BUTTON_H - 6f, WIDGET_BUTTON_W, WIDGET_BUTTON_H), "Close"))
                Close();
        }
    }
}
