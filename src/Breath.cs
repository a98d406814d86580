/*
 * Keeps an air supply for the tracked local player that drains by elapsed time underwater, raises
 * the diving skill and deals drowning damage once it is empty, and refills on the surface. Tick
 * owns the state in the static fields, and Present only reads it to show, place and label a bar
 * cloned from the native stamina bar. Present does nothing until Tick has set the tracked player.
 * Reset clears the state and destroys the clone, and Tick calls it whenever breathing is switched
 * off or the player changes.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUnified
{
    // An oxygen bar for diving, cloned from the native stamina bar. Its
    // placement is computed every frame from the rectangles of the native
    // stamina and eitr bars and clamped to the screen.
    internal static class Breath
    {
        // Air capacity in seconds: a base value plus a bonus per skill
        // level, adjusted by the stat modifiers.
        internal static float Capacity(float level)
        {
            // For example, with OxygenSeconds 60 and OxygenPerSkillLevel 0.5, level 40 gives 60 +
            // 40 × 0.5 = 80 before the modifiers. A level above 100 counts as 100, and a negative
            // level counts as 0.
            var c = Settings.Get<float>("Diving", "OxygenSeconds")
                + Mathf.Clamp(level, 0f, 100f) * Settings.Get<float>("Diving", "OxygenPerSkillLevel");
            return StatModifiers.Apply(Player.m_localPlayer, "Oxygen", c);
        }

        internal static void Reset()
        {
            tracked = null;
            // -1 marks the air as unset, so the next Tick fills it to the full capacity.
            oxygen = -1f;
            damageClock = xpClock = 0f;
            if (bar) Object.Destroy(bar);
            bar = null;
            hud = null;
            bars = null;
            labels = null;
            canvas = null;
            visibility = null;
            submerged = false;
            maximum = 0f;
            // -1 differs from any count shown for non-negative air, so the next Present rebuilds
            // the label.
            shownSeconds = shownMaximum = -1;
        }

        internal static void Tick(Player player, float dt, bool train = true)
        {
            // While breathing is off, every tick drops the state and the bar, so switching it back
            // on starts with a full supply.
            if (!Settings.Get<bool>("Diving", "Breathing"))
            {
                Reset();
                return;
            }
            // A different player gets fresh state, and the diving skill is registered once for
            // each newly tracked player.
            if (tracked != player)
            {
                Reset();
                tracked = player;
                DivingSkill.Register(player.GetSkills());
            }
            // The capacity is recomputed every tick so that skill gains and modifier changes apply
            // at once; the Min below trims stored air to a lowered capacity.
            maximum = Capacity(DivingSkill.Level(player));
            var under = DivingSpace.Read(player).Underwater;
            submerged = under;
            if (oxygen < 0f) oxygen = maximum;
            oxygen = Mathf.Min(oxygen, maximum);
            if (under)
            {
                // Air drains at one unit per second of dt and stops at zero.
                oxygen = Mathf.Max(0f, oxygen - dt);
                // Without training only the air is spent; no experience accrues.
                if (train) xpClock += dt; else xpClock = 0f;
                // Experience is paid in batches of at least one second: with dt 0.4, the third
                // tick reaches 1.2 and raises the skill by DivingXpPerSecond × 1.2, then the clock
                // starts again from 0.
                if (train && xpClock >= 1f)
                {
                    var earned = xpClock;
                    xpClock = 0f;
                    player.RaiseSkill(DivingSkill.Type,
                        Settings.Get<float>("Diving", "DivingXpPerSecond") * earned);
                }
                // Drowning works the same way: while the supply is empty, seconds collect, and at
                // 1.02 with DrowningDamage 10 a hit of 10.2 lands. A setting of 0 or less deals
                // nothing but still resets the clock.
                if (oxygen <= 0f)
                {
                    damageClock += dt;
                    if (damageClock >= 1f)
                    {
                        var loss = Settings.Get<float>("Diving", "DrowningDamage") * damageClock;
                        damageClock = 0f;
                        if (loss > 0f)
                        {
                            var hit = new HitData();
                            hit.m_damage.m_damage = loss;
                            hit.m_hitType = HitData.HitType.Drowning;
                            hit.m_point = player.GetEyePoint();
                            player.Damage(hit);
                        }
                    }
                }
            }
            else
            {
                // The surface refills at OxygenRecovery per second up to capacity, and clearing
                // both clocks keeps partial seconds from one dive out of the next.
                oxygen = Mathf.Min(maximum, oxygen + Settings.Get<float>("Diving", "OxygenRecovery") * dt);
                damageClock = xpClock = 0f;
            }
        }

        // Visible only when there is something to report: air is being
        // spent or the bar is not full. A capacity of zero never shows the bar.
        internal static bool Visible(bool hidden, bool underwater, float air, float capacity)
            => !hidden && capacity > 0f && (underwater || air < capacity - 0.1f);

        // The bar is centred on the stamina bar, at least as large as it,
        // and placed just above the stamina and eitr bars; it is kept four
        // pixels inside the screen.
        internal static Rect Layout(Rect stamina, Rect eitr, bool hasEitr, float scale,
                                    float screenWidth, float screenHeight)
        {
            // Example at scale 1 with no eitr: a stamina rect at x 800, y 900, 200 wide and 20
            // high gives width 200, height 24, x = 900 − 100 = 800 and y = 900 − 24 − 10 = 866.
            var width = Mathf.Max(160f * scale, stamina.width);
            var height = Mathf.Max(24f * scale, stamina.height);
            // With eitr shown, the smaller y of the two bars is used, so the oxygen bar clears
            // both.
            var top = hasEitr ? Mathf.Min(stamina.y, eitr.y) : stamina.y;
            // The Max inside each Clamp keeps the range from inverting when the bar is larger than
            // the screen; the position then falls back to 4.
            return new Rect(
                Mathf.Clamp(stamina.center.x - width / 2f, 4f, Mathf.Max(4f, screenWidth - width - 4f)),
                Mathf.Clamp(top - height - 10f * scale, 4f, Mathf.Max(4f, screenHeight - height - 4f)),
                width, height);
        }

        private static void Create(Hud current)
        {
            if (bar) Object.Destroy(bar);
            hud = current;
            // The canvas is kept for placement in Present and serves as the parent when the HUD
            // root is not a RectTransform.
            canvas = current.m_staminaBar2Root.GetComponentInParent<Canvas>();
            // A clone of the native stamina bar, so the oxygen bar shares its look.
            bar = Object.Instantiate(current.m_staminaBar2Root.gameObject,
                current.m_rootObject && current.m_rootObject.transform is RectTransform
                    ? current.m_rootObject.transform : canvas.transform);
            bar.name = "Welvotra Oxygen";
            // The stamina bar's animations are kept from playing on the clone.
            foreach (var anim in bar.GetComponentsInChildren<Animator>(true)) anim.enabled = false;
            // Every part of the clone is activated and given a usable scale.
            foreach (var t in bar.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.SetActive(true);
                // Parts with a near-zero scale would draw nothing, so they get unit scale.
                if (t.localScale.sqrMagnitude < 0.001f) t.localScale = Vector3.one;
            }
            var rect = (RectTransform)bar.transform;
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            foreach (var group in bar.GetComponentsInChildren<CanvasGroup>(true))
            {
                group.alpha = 1f;
                group.interactable = false;
                group.blocksRaycasts = false;
            }
            // An own group keeps the bar independent of the parents' fading.
            visibility = bar.GetComponent<CanvasGroup>();
            if (!visibility) visibility = bar.AddComponent<CanvasGroup>();
            visibility.alpha = 1f;
            visibility.interactable = false;
            visibility.blocksRaycasts = false;
            visibility.ignoreParentGroups = true;
            foreach (var image in bar.GetComponentsInChildren<Image>(true))
            {
                image.raycastTarget = false;
                image.enabled = true;
                if (image.sprite && image.color.a < 0.01f)
                {
                    // Images copied while faded out are made opaque again.
                    var tinted = image.color;
                    tinted.a = 1f;
                    image.color = tinted;
                }
            }
            // The bars and labels are cached for Present, which updates them every frame.
            bars = bar.GetComponentsInChildren<GuiBar>(true);
            foreach (var b in bars)
            {
                b.enabled = true;
                b.m_smoothDrain = b.m_smoothFill = false;
                // Values are fractions of the capacity.
                b.SetMaxValue(1f);
                b.SetValue(1f);
                // The blue fill sets the clone apart from the stamina bar it copies.
                b.SetColor(new Color(0.15f, 0.65f, 0.95f, 1f));
            }
            labels = bar.GetComponentsInChildren<TMP_Text>(true);
            foreach (var label in labels)
            {
                label.enabled = true;
                label.raycastTarget = false;
                var tint = label.color;
                tint.a = 1f;
                label.color = tint;
                label.transform.SetParent(bar.transform, false);
                // The text fills the bar with a small margin.
                var r = label.rectTransform;
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
                r.offsetMin = new Vector2(3f, 0f);
                r.offsetMax = new Vector2(-3f, 0f);
                label.alignment = TextAlignmentOptions.Center;
                label.enableAutoSizing = true;
                label.fontSizeMin = 10f;
                label.fontSizeMax = Mathf.Max(10f, label.fontSize);
            }
            // A rebuilt clone has default text, so the cached counts are cleared to force a new
            // label.
            shownSeconds = shownMaximum = -1;
        }

        internal static void Present()
        {
            // Present depends on Tick having tracked a player.
            if (!tracked || !Settings.Get<bool>("Diving", "Breathing")) return;
            var current = Hud.instance;
            if (!current || !current.m_staminaBar2Root) return;
            // An empty capacity, a HUD hidden by the user or a cutscene hides the bar without
            // destroying it.
            if (!Visible(Hud.IsUserHidden() || tracked.InCutscene(), submerged, oxygen, maximum))
            {
                if (bar) bar.SetActive(false);
                return;
            }
            // Scaled against a reference height of 1080 pixels.
            var scale = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2f);
            // A new Hud instance or a destroyed clone triggers a rebuild.
            if (hud != current || !bar) Create(current);
            if (!bar.activeSelf) bar.SetActive(true);
            visibility.alpha = 1f;
            var eitr = current.m_eitrBarRoot && current.m_eitrBarRoot.gameObject.activeInHierarchy;
            var staminaRect = InventoryPanel.Bounds(current.m_staminaBar2Root);
            // When eitr is hidden its rect is left default, and Layout ignores it through hasEitr.
            var eitrRect = eitr ? InventoryPanel.Bounds(current.m_eitrBarRoot) : default(Rect);
            var rect = Layout(staminaRect, eitrRect, eitr, scale, Screen.width, Screen.height);
            var transform = (RectTransform)bar.transform;
            InventoryPanel.Place(transform, canvas, rect);
            // With a capacity of zero the fill is 0 rather than a division by zero.
            var fraction = maximum > 0f ? oxygen / maximum : 0f;
            const float minimum = 1f;
            // The fill width is the placed width less the stamina bar's border buffer, but never
            // below 1 pixel.
            var width = Mathf.Max(minimum, transform.rect.width - current.m_staminaBarBorderBuffer);
            foreach (var b in bars)
            {
                b.SetWidth(width);
                b.SetValue(fraction);
            }
            // Rounding up shows 1 for 0.2 seconds left, so 0 appears only when the air is fully
            // gone; the text is rebuilt only when either whole number changes.
            var seconds = Mathf.CeilToInt(oxygen);
            var total = Mathf.CeilToInt(maximum);
            if (seconds != shownSeconds || total != shownMaximum)
            {
                shownSeconds = seconds;
                shownMaximum = total;
                var text = Lang.L("Дыхание ") + seconds + " / " + total;
                foreach (var label in labels) label.text = text;
            }
        }

        internal static void Draw() { }

        private static Player tracked;
        /// <summary>
        /// oxygen is -1 while unset; the two clocks collect seconds toward the next payout of
        /// experience or damage.
        /// </summary>
        private static float oxygen = -1f, damageClock, xpClock;
        private static GameObject bar;
        private static Hud hud;
        private static GuiBar[] bars;
        private static TMP_Text[] labels;
        private static Canvas canvas;
        private static CanvasGroup visibility;
        /// <summary>
        /// These copies of the last Tick's results are what Present draws from.
        /// </summary>
        private static bool submerged;
        private static float maximum;
        private static int shownSeconds = -1, shownMaximum = -1;
    }
}
