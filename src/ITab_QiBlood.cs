/*
 * Draws a scrollable inspect tab for the selected pawn's qi-blood hediff and lets the player edit
 * that hediff directly from the GUI. FillTab runs on every IMGUI pass: it sizes the scroll area
 * with ContentHeight, then stacks rows from the top down, and each Draw/Row method takes the
 * current y and returns the next one. Button clicks change the hediff during the same draw pass,
 * including the training preference, the drain ratio index, passive and technique levels, and
 * combatExp, which is spent or refunded at 50 per level. The tab keeps only three pieces of state
 * of its own across frames: the scroll position, the chosen batch-size index and which page is
 * shown. Most helpers set GUI.color and Text.Anchor back to white and UpperLeft when they finish,
 * so the next widget starts from those defaults.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace Wudao
{
    /// <summary>
    /// Page choice, batch size and scroll position are fields on this tab object, not on the
    /// hediff, so they are not saved with the pawn.
    /// </summary>
    public class ITab_QiBlood : ITab
    {
        // ── Pixel palette — Medieval Fractal ──
        static readonly Color C_BG = new Color(0.11f, 0.09f, 0.08f);
        static readonly Color C_PANEL = new Color(0.14f, 0.11f, 0.10f);
        static readonly Color C_CARD = new Color(0.16f, 0.12f, 0.10f);
        static readonly Color C_BLOOD = new Color(0.55f, 0.20f, 0.18f);
        static readonly Color C_BLOOD2 = new Color(0.68f, 0.25f, 0.22f);
        static readonly Color C_GOLD = new Color(0.79f, 0.60f, 0.22f);
        static readonly Color C_GOLD2 = new Color(0.92f, 0.74f, 0.36f);
        static readonly Color C_GOLD3 = new Color(0.65f, 0.48f, 0.15f);
        static readonly Color C_RED = new Color(0.88f, 0.15f, 0.10f);
        static readonly Color C_MAGMA = new Color(0.95f, 0.30f, 0.08f);
        static readonly Color C_MAGMA2 = new Color(1f,   0.55f, 0.12f);
        static readonly Color C_EMBER = new Color(1f,   0.72f, 0.18f);
        static readonly Color C_GREEN = new Color(0.24f, 0.58f, 0.36f);
        static readonly Color C_GREY = new Color(0.58f, 0.53f, 0.50f);
        static readonly Color C_CREAM = new Color(0.91f, 0.87f, 0.83f);
        static readonly Color C_BLACK = new Color(0.04f, 0.03f, 0.02f);
        /// <summary>
        /// C_SHADOW and C_HIGHLIGHT have alpha, so they blend over a panel fill when DrawPanel
        /// draws its 1-pixel bevel lines.
        /// </summary>
        static readonly Color C_SHADOW = new Color(0f, 0f, 0f, 0.45f);
        static readonly Color C_HIGHLIGHT = new Color(1f, 1f, 1f, 0.04f);

        /// <summary>
        /// Indexed by realm order minus one, so orders 1 to 6 map to these six entries.
        /// DrawRealmCard falls back to grey for other orders, while DrawRealmDots only indexes 0 to
        /// 5.
        /// </summary>
        static readonly Color[] RealmColors = new Color[]
        {
            new Color(.65f,.65f,.68f), new Color(.38f,.30f,.65f), new Color(.20f,.58f,.50f),
            new Color(.84f,.58f,.15f), new Color(.90f,.32f,.10f), new Color(.94f,.92f,.96f)
        };

        /// <summary>
        /// Passed by ref to BeginScrollView, which updates it each frame.
        /// </summary>
        private Vector2 scrollPos = Vector2.zero;
        /// <summary>
        /// Index into BatchLabels (0, 1 or 2), not a level count. RowPassive and RowTech map it to
        /// 1, 5 or 10 levels.
        /// </summary>
        private int batchLevel = 0;
        /// <summary>
        /// Raising a level to n costs n × 50. For example, going from level 3 up 2 levels costs
        /// 4×50 + 5×50 = 450.
        /// </summary>
        private const float CostPerLevel = 50f;

        /// <summary>
        /// FillTab still checks realm for null, because a hediff can exist here without a realm.
        /// </summary>
        public override bool IsVisible
            => SelPawn != null && QiBloodSystem.GetQiBlood(SelPawn) != null;

        private const float INNER_W = 588f;

        /// <summary>
        /// Sets the display order of passive rows. FillTab and ContentHeight both walk it and
        /// filter by Avail. A key missing from the Avail, MaxLv and StatStr switches would be
        /// always available, uncapped and shown with an empty stat line.
        /// </summary>
        static readonly string[] P_KEYS = new string[] {
            "Vajra","Reflect","Knockback","Pressure",
            "DarkJin","WuFaWuNian","ArmorPen","NoSlow","Immovable",
            "Regen","DiseaseImmune",
            "BladeAttack","BladeBlock",
            "Striker","GangQi"
        };
        /// <summary>
        /// A key with no entry here is shown as its raw key by RowPassive.
        /// </summary>
        static readonly Dictionary<string, string> P_LABEL = new Dictionary<string, string>{
            {"Vajra","金刚不坏"},{"Reflect","化劲反伤"},{"Knockback","暗劲打飞"},
            {"DarkJin","暗劲疤痕"},{"WuFaWuNian","无法无念"},
            {"ArmorPen","暗劲穿甲"},{"NoSlow","暗步"},{"Immovable","十地不动"},
            {"Regen","自愈"},{"DiseaseImmune","辟疫"},{"Pressure","拳意威压"},{"BladeAttack","刀罡反击"},{"BladeBlock","刀罡护体"},
            {"Striker","散手"},
            {"GangQi","罡气"}
        };

        /// <summary>
        /// true shows the passive page and false shows the technique page. DrawPageTabs switches
        /// it.
        /// </summary>
        private bool showPassives = true;

        public ITab_QiBlood()
        {
            batchLevel = 0; showPassives = true;
            // Fixed tab window size. FillTab's outer scroll rect uses the full size, and
            // ContentHeight uses size.x for text wrapping.
            size = new Vector2(620f, 650f);
            labelKey = "武道";
        }

        protected override void FillTab()
        {
            // The realm check below covers both a missing hediff and a hediff with no realm. Every
            // helper after it reads h.realm without a null check.
            Hediff_QiBlood h = QiBloodSystem.GetQiBlood(SelPawn);
            if (h?.realm == null)
            {
                // Returns before BeginScrollView, so no EndScrollView is needed on this path.
                Widgets.Label(new Rect(0f, 0f, size.x, 30f), "未入武道。");
                return;
            }

            // The view height is an estimate computed apart from the drawing code. A row added to
            // or removed from FillTab needs a matching change in ContentHeight, or the scroll
            // range will not match what is drawn.
            float contentH = ContentHeight(h);
            Rect outRect = new Rect(0f, 0f, size.x, size.y);
            // The view is 16 px narrower than the outer rect, which leaves room for the vertical
            // scrollbar.
            Rect viewRect = new Rect(0f, 0f, size.x - 16f, contentH);
            Widgets.BeginScrollView(outRect, ref scrollPos, viewRect);

            float y = 8f;
            y = DrawRealmCard(h, y);
            y += 8f;
            y = DrawBoneComprehensionRow(h, y);
            y += 4f;
            y = DrawPriorityRow(h, y);
            y += 6f;
            // The drain row and its extra 6 px gap appear only once the "QiDrain" technique is
            // unlocked. ContentHeight adds 38 px under the same condition.
            if (h.unlockedTechniques.Contains("QiDrain")) { y += 6f; y = DrawDrainRatioRow(h, y); }
            y += 6f;
            y = DrawBatchUpgradeRow(h, y);
            y += 4f;
            // DrawPageTabs can change showPassives during this pass, and the branch below reads it
            // afterwards, so a tab click switches the page in the same frame.
            y = DrawPageTabs(y);
            y += 6f;

            if (showPassives)
            {
                y = DrawSectionHeader("心  法", y);
                foreach (string k in P_KEYS) if (Avail(h, k)) y = RowPassive(h, k, y);
            }
            else
            {
                y = DrawSectionHeader("武  学", y);
                // RowTech writes into techVisibilityOverrides for every row, so the dictionary
                // must exist before the loop. A null one is created here.
                if (h.techVisibilityOverrides == null) h.techVisibilityOverrides = new Dictionary<string, bool>();
                // RowTech changes techLevels, techVisibilityOverrides and combatExp, but not
                // unlockedTechniques, so this enumeration is not disturbed.
                foreach (string t in h.unlockedTechniques) y = RowTech(h, t, y);
            }

            Widgets.EndScrollView();
        }

        // ────────── Page tab buttons (心法 / 武学) ──────────
        private float DrawPageTabs(float y)
        {
            // Each tab draws its look with DrawPixelButton and takes clicks through an invisible
            // button over the same rect. The active tab gets its colour and the other turns grey.
            Rect r = new Rect(14f, y, 560f, 32f);
            Widgets.DrawBoxSolid(r, new Color(C_CARD.r, C_CARD.g, C_CARD.b, .5f));
            // Left tab: 心法
            Rect t1 = new Rect(r.x + 40f, r.y + 3f, 220f, 26f);
            DrawPixelButton(t1, "心  法",
                showPassives ? C_GOLD : C_GREY,
                showPassives);
            if (Widgets.ButtonInvisible(t1)) showPassives = true;
            // Right tab: 武学
            Rect t2 = new Rect(r.x + 264f, r.y + 3f, 220f, 26f);
            DrawPixelButton(t2, "武  学",
                !showPassives ? C_GREEN : C_GREY,
                !showPassives);
            if (Widgets.ButtonInvisible(t2)) showPassives = false;
            return y + 36f;
        }

        // ────────── Bone + Comprehension row ──────────
        private float DrawBoneComprehensionRow(Hediff_QiBlood h, float y)
        {
            // Values are shown with one decimal place, so a boneTalent of 3.46 reads "3.5". The
            // row advances y by 30 px, 2 px more than its rect.
            Rect r = new Rect(14f, y, 560f, 28f);
            Text.Font = GameFont.Small; GUI.color = C_GOLD2;
            Widgets.Label(new Rect(r.x + 12f, r.y + 2f, 488f, 24f),
                string.Format("根骨：{0:F1}  悟性：{1:F1}", h.boneTalent, h.comprehension));
            GUI.color = Color.white;
            return y + 30f;
        }

        // Content height estimation (for scroll view)
        private float ContentHeight(Hediff_QiBlood h)
        {
            // Adds fixed block heights to text heights measured with Text.CalcHeight. The font is
            // set before each measurement because the measured height depends on the current font,
            // and these match the fonts DrawRealmCard uses (Small for the description, Tiny for
            // the effect text).
            Text.Font = GameFont.Small;
            float height = 0f;
            // Realm panel base + realm/effect text blocks
            string realmDesc = h.realm.description ?? "";
            string realmEffectDesc = h.realm.realmEffectDescription ?? "";
            float realmInner = size.x - 76f;
            height += 124f;
            if (realmDesc.Length > 0) { Text.Font = GameFont.Small; height += Text.CalcHeight(realmDesc, realmInner) + 6f; }
            if (realmEffectDesc.Length > 0) { Text.Font = GameFont.Tiny; height += Text.CalcHeight(realmEffectDesc, realmInner) + 6f; }
            Text.Font = GameFont.Small;
            // Example with no realm text, order 2, no QiDrain and one technique: 124 + 12 + 40 +
            // 38 + 14 + 44 = 272, plus 5 available passives × 56 = 552, plus 52 for the header =
            // 604, plus 56 for the technique = 660, plus 56 padding = 716. That is taller than the
            // 650 px window, so the view scrolls.
            height += 12f; // spacing after realm panel
            // Bone + comprehension row
            height += 40f;
            if (h.unlockedTechniques.Contains("QiDrain")) height += 38f; // drain ratio row
            height += 38f;
            height += 14f;
            // Batch upgrade row
            height += 44f;
            // Visible passives
            foreach (string k in P_KEYS) if (Avail(h, k)) height += 56f;
            height += 52f; // section header
            // Visible techniques
            foreach (string t in h.unlockedTechniques) height += 56f;
            height += 56f; // bottom padding
            return height;
        }

        // ────────── Pixel-art panel (thick border + double bevel) ──────────
        private void DrawPanel(Rect r, Color? fillColor = null)
        {
            // The boxes are layered from the outside in: a 2 px black outline, a 1 px translucent
            // blood-red ring, then the fill over the middle. Each later box overdraws the centre
            // of the one before, so the order matters.
            Widgets.DrawBoxSolid(r.ExpandedBy(2f), C_BLACK);
            Widgets.DrawBoxSolid(r.ExpandedBy(1f), new Color(C_BLOOD.r, C_BLOOD.g, C_BLOOD.b, .6f));
            Widgets.DrawBoxSolid(r, fillColor ?? C_PANEL);
            GUI.color = C_HIGHLIGHT;
            // The highlight and shadow lines are inset 2 px at each end so they stay inside the
            // ring corners.
            Widgets.DrawBoxSolid(new Rect(r.x + 2f, r.y, r.width - 4f, 1f), GUI.color);
            GUI.color = C_SHADOW;
            Widgets.DrawBoxSolid(new Rect(r.x + 2f, r.yMax - 1f, r.width - 4f, 1f), GUI.color);
            GUI.color = Color.white;
        }

        // ────────── Gold ornamental header bar ──────────
        private void DrawGoldHeader(Rect r, string text)
        {
            // The lower half keeps the solid dark gold, and the upper half gets half-alpha gold on
            // top, which gives a two-tone bar.
            Widgets.DrawBoxSolid(r, C_GOLD3);
            Widgets.DrawBoxSolid(new Rect(r.x, r.y, r.width, r.height / 2f), new Color(C_GOLD.r, C_GOLD.g, C_GOLD.b, .5f));
            Widgets.DrawLine(new Vector2(r.x, r.yMax), new Vector2(r.xMax, r.yMax), C_GOLD3, 1f);
            Text.Font = GameFont.Medium; Text.Anchor = TextAnchor.MiddleCenter;
            // Text.Font is left at Medium, so callers must reset it themselves.
            GUI.color = C_GOLD2; Widgets.Label(r, text); GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft;
        }

        // ────────── Corner rune decorations (pixel art diamonds) ──────────
        private void DrawCornerRune(Vector2 pos, float s)
        {
            // An s×s blood-red square with a black square inset by 1 px, which leaves a 1 px red
            // border under the glyph.
            Widgets.DrawBoxSolid(new Rect(pos.x, pos.y, s, s), C_BLOOD);
            Widgets.DrawBoxSolid(new Rect(pos.x + 1f, pos.y + 1f, s - 2f, s - 2f), C_BLACK);
            Text.Font = GameFont.Tiny; Text.Anchor = TextAnchor.MiddleCenter;
            // The label rect is 1 px wider on each side than the square, and the glyph is centred
            // in it. Text.Font is left at Tiny.
            GUI.color = C_GOLD; Widgets.Label(new Rect(pos.x - 1f, pos.y, s + 2f, s), "◆");
            GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft;
        }

        // ────────── Thin gold line ──────────
        private void DrawGoldLine(Rect r, float alpha = .5f)
        {
            // Uses only r.x, r.xMax and r.y, so the rect's height is ignored and the line sits on
            // its top edge.
            GUI.color = new Color(C_GOLD.r, C_GOLD.g, C_GOLD.b, alpha);
            Widgets.DrawLine(new Vector2(r.x, r.y), new Vector2(r.xMax, r.y), GUI.color, 1f);
            GUI.color = Color.white;
        }

        // Row for auto-meditate preference
        private float DrawPriorityRow(Hediff_QiBlood h, float y)
        {
            // Two toggle buttons for preferMeditation, then an optional aperture summary on the
            // right of the row.
            Rect r = new Rect(14f, y, 560f, 34f);
            Widgets.DrawBoxSolid(r, new Color(C_CARD.r, C_CARD.g, C_CARD.b, .5f));
            Widgets.DrawLine(new Vector2(r.x, r.y), new Vector2(r.xMax, r.y), new Color(C_GOLD.r, C_GOLD.g, C_GOLD.b, .4f), 1f);
            Widgets.DrawLine(new Vector2(r.x, r.yMax), new Vector2(r.xMax, r.yMax), new Color(C_GOLD.r, C_GOLD.g, C_GOLD.b, .3f), 1f);

            Text.Font = GameFont.Small;
            GUI.color = C_GREY;
            Widgets.Label(new Rect(r.x + 12f, r.y + 6f, 90f, 24f), "自动优先");
            GUI.color = Color.white;

            // The value is captured once, so both buttons compare against the state at the start
            // of the row. A click only writes when it would change the value.
            bool isMed = h.preferMeditation;
            Rect tTrain = new Rect(r.x + 100f, r.y + 4f, 60f, 26f);
            DrawPixelButton(tTrain, "练武", !isMed ? C_GOLD : C_GREY, !isMed);
            if (Widgets.ButtonInvisible(tTrain) & isMed) h.preferMeditation = false;

            Rect tMed = new Rect(r.x + 164f, r.y + 4f, 60f, 26f);
            DrawPixelButton(tMed, "冥想", isMed ? C_GOLD : C_GREY, isMed);
            if (Widgets.ButtonInvisible(tMed) && !isMed) h.preferMeditation = true;

            // RefinedBonus is shown as a whole percentage, so 0.15 reads "15".
            if (h.refinedApertures > 0)
            {
                GUI.color = C_GOLD; Text.Font = GameFont.Small;
                Widgets.Label(new Rect(r.x + 240f, r.y + 6f, 300f, 24f), "◆ 血窍凝练×" + h.refinedApertures + "  全属性+" + (h.RefinedBonus * 100f).ToString("F0") + "%");
                GUI.color = Color.white;
            }

            Text.Font = GameFont.Small;
            return y + 40f;
        }

        // ────────── Drain ratio row (噬身比例, 10/20/50/100%) ──────────
        private static readonly string[] DrainRatioLabels = new string[] { "10%", "20%", "50%", "100%" };

        private float DrawDrainRatioRow(Hediff_QiBlood h, float y)
        {
            // Button i sits 58 px to the right of button i-1 and is 52 px wide. The clicked index
            // is stored as is, so the order of DrainRatioLabels is what drainRatioIndex refers to.
            Rect r = new Rect(14f, y, 560f, 30f);
            Text.Font = GameFont.Small;
            GUI.color = C_GREY;
            Widgets.Label(new Rect(r.x + 12f, r.y + 4f, 120f, 24f), "噬身比例");
            GUI.color = Color.white;

            for (int i = 0; i < DrainRatioLabels.Length; i++)
            {
                Rect btn = new Rect(r.x + 135f + i * 58f, r.y + 2f, 52f, 26f);
                // A stored index outside 0 to 3 leaves every button unhighlighted.
                bool sel = h.drainRatioIndex == i;
                DrawPixelButton(btn, DrainRatioLabels[i], C_GREEN, sel);
                if (Widgets.ButtonInvisible(btn)) h.drainRatioIndex = i;
            }

            Text.Font = GameFont.Small;
            return y + 32f;
        }

        // ────────── Batch upgrade row (1/5/10 level selector) ──────────
        static readonly string[] BatchLabels = new string[] { "1级", "5级", "10级" };

        private float DrawBatchUpgradeRow(Hediff_QiBlood h, float y)
        {
            // Same layout as the drain row, but the selection goes into this tab's batchLevel
            // rather than into the hediff.
            Rect r = new Rect(14f, y, 560f, 30f);
            Text.Font = GameFont.Small;
            GUI.color = C_GREY;
            Widgets.Label(new Rect(r.x + 12f, r.y + 4f, 120f, 24f), "批量升级");
            GUI.color = Color.white;

            for (int i = 0; i < BatchLabels.Length; i++)
            {
                Rect btn = new Rect(r.x + 135f + i * 58f, r.y + 2f, 52f, 26f);
                DrawPixelButton(btn, BatchLabels[i], C_GOLD, batchLevel == i);
                if (Widgets.ButtonInvisible(btn)) batchLevel = i;
            }

            Text.Font = GameFont.Small;
            return y + 32f;
        }

        // ────────── Section header ──────────
        private float DrawSectionHeader(string label, float y)
        {
            // The title takes the top 26 px, and the gold underline sits at 30 px. The method
            // advances y by 44 px, 8 px more than the rect.
            Rect r = new Rect(14f, y, 560f, 36f);

            Text.Font = GameFont.Medium;
            Text.Anchor = TextAnchor.MiddleCenter;
            GUI.color = C_GOLD2;
            Widgets.Label(new Rect(r.x, r.y + 2f, r.width, 26f), label);
            GUI.color = Color.white;
            Text.Anchor = TextAnchor.UpperLeft;

            // Gold double underline under the title
            float ly = r.y + 30f;
            // Each segment is (560 - 160) / 2 = 200 px. With r.x = 14, the segments run from 54 to
            // 254 and from 334 to 534, which leaves an 80 px gap centred under the title.
            float lineW = (r.width - 160f) * 0.5f;
            Widgets.DrawLine(new Vector2(r.x + 40f, ly), new Vector2(r.x + 40f + lineW, ly), C_GOLD, 1f);
            Widgets.DrawLine(new Vector2(r.xMax - 40f - lineW, ly), new Vector2(r.xMax - 40f, ly), C_GOLD, 1f);
            // Blood red lower border
            Widgets.DrawLine(new Vector2(r.x + 20f, r.yMax), new Vector2(r.xMax - 20f, r.yMax), new Color(C_BLOOD.r, C_BLOOD.g, C_BLOOD.b, .6f), 1f);

            Text.Font = GameFont.Small;
            return y + 44f;
        }

        // ────────── Realm panel ──────────
        private float DrawRealmCard(Hediff_QiBlood h, float y)
        {
            // Text heights are measured before anything is drawn, so the panel background can be
            // sized to the card's final height before content is drawn on top of it.
            string desc = h.realm.description ?? "";
            string effectDesc = h.realm.realmEffectDescription ?? "";
            float textW = 524f;
            Text.Font = GameFont.Small;
            float descH = desc.Length > 0 ? Text.CalcHeight(desc, textW) + 4f : 0f;
            Text.Font = GameFont.Tiny;
            float effectH = effectDesc.Length > 0 ? Text.CalcHeight(effectDesc, textW) + 4f : 0f;
            Text.Font = GameFont.Small;
            // Panel base: dots + name + qi bar + cultivation row
            float baseH = 116f;
            // The card is 116 px high plus the height of each text block that is present. An empty
            // string adds nothing.
            float cardH = baseH + descH + effectH;

            Rect r = new Rect(14f, y, 560f, cardH);
            DrawPanel(r, C_CARD);

            Rect cardRect = r.ContractedBy(5f);
            // This range check keeps RealmColors from being indexed outside its six entries.
            Color realmC = (h.realm.order >= 1 && h.realm.order <= 6) ? RealmColors[h.realm.order - 1] : C_GREY;
            Widgets.DrawBoxSolid(cardRect, new Color(realmC.r, realmC.g, realmC.b, .15f));

            // realm dots (6-dot chain at the top)
            DrawRealmDots(cardRect, h.realm.order);

            // realm name
            Text.Font = GameFont.Medium; Text.Anchor = TextAnchor.MiddleCenter;
            GUI.color = realmC;
            Widgets.Label(new Rect(cardRect.x, cardRect.y + 20f, cardRect.width, 28f), h.realm.label);
            GUI.color = Color.white;
            Text.Anchor = TextAnchor.UpperLeft;

            // Qi blood bar — full inner width, 14px
            Rect qbRect = new Rect(cardRect.x + 14f, cardRect.y + 50f, cardRect.width - 28f, 14f);
            // The fill is current over effective cap, clamped to 0..1. For example, 250 / 500
            // draws a half bar. The cap is also passed to place the realm markers.
            DrawMagmaQiBar(qbRect, Mathf.Clamp01(h.qiBlood / h.EffectiveQiBloodCap), h.realm.order, h.EffectiveQiBloodCap);
            // Qi blood value, right-aligned under the bar
            Text.Font = GameFont.Tiny; Text.Anchor = TextAnchor.MiddleRight;
            GUI.color = C_GOLD2;
            Widgets.Label(new Rect(cardRect.x + 14f, cardRect.y + 64f, cardRect.width - 28f, 18f),
                "气血  " + h.qiBlood.ToString("F0") + " / " + h.EffectiveQiBloodCap.ToString("F0"));
            GUI.color = Color.white;
            Text.Anchor = TextAnchor.UpperLeft;

            // Cultivation + breakthrough
            float cultY = cardRect.y + 84f;
            Text.Font = GameFont.Small;
            GUI.color = C_GOLD;
            Widgets.Label(new Rect(cardRect.x + 16f, cultY, 200f, 24f),
                "武道经验  " + h.combatExp.ToString("F0"));
            GUI.color = Color.white;

            // Breakthrough (floating at right of cultivation row)
            if (h.CanBreakthrough)
            {
                float chance = RealmProgression.GetBreakthroughChance(SelPawn);
                Rect btnRect = new Rect(cardRect.xMax - 86f, cultY - 1f, 70f, 28f);
                DrawPixelButton(btnRect, "突破", C_RED, true);
                if (Widgets.ButtonInvisible(btnRect)) RealmProgression.TryBreakthrough(SelPawn);
                Text.Font = GameFont.Tiny; Text.Anchor = TextAnchor.MiddleCenter;
                GUI.color = Color.white;
                // The chance is drawn over the button as a whole percentage, so 0.42 shows "42%".
                Widgets.Label(btnRect, (chance * 100).ToString("F0") + "%");
                Text.Anchor = TextAnchor.UpperLeft;
                GUI.color = Color.white;
            }

            // Realm & effect descriptions
            float descY = cardRect.y + 112f;
            Text.Font = GameFont.Small;
            // descH and effectH were measured with the same fonts and width used here, so the text
            // blocks fill exactly the space the card reserved for them.
            if (descH > 0f)
            {
                GUI.color = C_GREY;
                Widgets.Label(new Rect(cardRect.x + 14f, descY, textW, descH), desc);
                descY += descH;
                GUI.color = Color.white;
            }
            Text.Font = GameFont.Tiny;
            if (effectH > 0f)
            {
                GUI.color = C_CREAM;
                Widgets.Label(new Rect(cardRect.x + 14f, descY, textW, effectH), effectDesc);
                descY += effectH;
                GUI.color = Color.white;
            }
            Text.Font = GameFont.Small;

            // 4 Corner pixel rune decorations (last, on top)
            float runeSize = 14f;
            // The runes are drawn after everything else, offset 4 px outward, so they overlap the
            // panel's outline at each corner.
            DrawCornerRune(new Vector2(r.x - 4f, r.y - 4f), runeSize);
            DrawCornerRune(new Vector2(r.xMax - runeSize + 4f, r.y - 4f), runeSize);
            DrawCornerRune(new Vector2(r.x - 4f, r.yMax - runeSize + 4f), runeSize);
            DrawCornerRune(new Vector2(r.xMax - runeSize + 4f, r.yMax - runeSize + 4f), runeSize);

            // The 16 px gap below the card leaves room for the runes that stick out past its
            // bottom edge.
            return y + cardH + 16f;
        }

        // ────────── Qi blood bar (blood-fire) ──────────
        private void DrawMagmaQiBar(Rect r, float pct, int currentOrder = 0, float hardCap = 1000f)
        {
            // The bar is drawn in layers. Because of the early return, an empty bar shows only its
            // dark recess: no fill, bevel or realm markers.
            pct = Mathf.Clamp01(pct);
            // Dark blood-red recess background
            Widgets.DrawBoxSolid(r, new Color(.08f, .02f, .01f));
            // The black box, 1 px larger, covers the fill drawn just before it. The next box
            // repaints the inside, which leaves a 1 px black frame around a dark-red trough.
            Widgets.DrawBoxSolid(r.ExpandedBy(1f), C_BLACK);
            Widgets.DrawBoxSolid(r, new Color(.25f, .04f, .02f));

            Rect inner = r.ContractedBy(2f);
            // The fill is measured inside a 2 px inset, so a full bar stops 2 px short of the
            // frame.
            float fillW = inner.width * pct;
            if (fillW <= 0f) return;

            Rect fill = new Rect(inner.x, inner.y, fillW, inner.height);

            // Thick pixel base (red blood)
            Widgets.DrawBoxSolid(fill, C_RED);
            // Mid orange core
            Widgets.DrawBoxSolid(new Rect(inner.x, inner.y + 2f, fillW, inner.height - 4f), C_MAGMA);
            // Inner warm orange
            Widgets.DrawBoxSolid(new Rect(inner.x, inner.y + 4f, fillW, inner.height - 8f), C_MAGMA2);
            // Top row gold-white blood surface shimmer
            Widgets.DrawBoxSolid(new Rect(inner.x, inner.y + 6f, fillW, inner.height - 12f), new Color(1f, .78f, .30f, .5f));

            // Ember specks in grid pattern (pixel stagger)
            int seed = 42;
            // Specks are placed on a grid of 5 px across and 4 px down, only over the filled
            // width. The seed restarts at 42 on each call, so the pattern is the same every frame
            // and only extends as the bar fills.
            for (float sx = inner.x + 2f; sx < inner.x + fillW - 2f; sx += 5f)
            {
                for (float sy = inner.y + 1f; sy < inner.yMax; sy += 4f)
                {
                    // The multiply wraps in C#'s default unchecked int arithmetic. Masking off the
                    // sign bit keeps seed non-negative, so the modulo tests below give values of
                    // zero or more.
                    seed = seed * 1103515245 + 12345 & 0x7FFFFFFF;
                    // About one grid cell in six gets a speck. When seed % 5 is also 0 the speck
                    // is 2 px, and when seed % 7 is 0 it uses the ember colour.
                    if (seed % 6 == 0)
                    {
                        float sz = (seed % 5 == 0) ? 2f : 1f;
                        Color c = (seed % 7 == 0) ? C_EMBER : new Color(1f, .85f, .45f);
                        Widgets.DrawBoxSolid(new Rect(sx, sy, sz, sz), c);
                    }
                    // Dark blood-red spots
                    if (seed % 11 == 0)
                        Widgets.DrawBoxSolid(new Rect(sx, sy, 1f, 1f), new Color(.50f, .08f, .02f, .7f));
                }
            }

            // Top bevel (lighter)
            GUI.color = new Color(1f, .9f, .6f, .3f);
            Widgets.DrawBoxSolid(new Rect(inner.x, inner.y, fillW, 1f), GUI.color);
            // Bottom bevel (darker)
            GUI.color = new Color(0f, 0f, 0f, .3f);
            Widgets.DrawBoxSolid(new Rect(inner.x, inner.yMax - 1f, fillW, 1f), GUI.color);
            GUI.color = Color.white;

            // Full bar glow when > 85%
            if (pct > .85f)
            {
                GUI.color = new Color(1f, .85f, .45f, .4f);
                Widgets.DrawBoxSolid(new Rect(inner.x, inner.y, fillW, 2f), GUI.color);
                GUI.color = Color.white;
            }

            // Realm split markers (vertical pixel lines at 100/200/300/400/500/1000 of hard cap)
            float[] marks = { 100f, 200f, 300f, 400f, 500f, 1000f };
            // Each mark is placed at mark / hardCap along the inner width. With a cap of 300,
            // marks 100, 200 and 300 land at 1/3, 2/3 and the end, and 400 and up are skipped.
            // Mark i turns gold once currentOrder reaches i + 1.
            for (int i = 0; i < marks.Length; i++)
            {
                float frac = marks[i] / hardCap;
                if (frac > 1.01f) continue;
                float mx = inner.x + inner.width * frac;
                Color c = (i + 1 <= currentOrder) ? C_GOLD : new Color(C_GREY.r, C_GREY.g, C_GREY.b, .25f);
                GUI.color = c;
                Widgets.DrawLine(new Vector2(mx, r.y - 1f), new Vector2(mx, r.yMax + 1f), GUI.color, 1f);
                GUI.color = Color.white;
            }
        }

        // ────────── Realm-stage chain (6 dots inside realm panel) ──────────
        private void DrawRealmDots(Rect card, int currentOrder)
        {
            // The chain is 6 × 10 + 5 × 18 = 150 px wide and centred in the card. On a 550 px card
            // that puts the first dot 200 px in.
            float dotW = 10f, gap = 18f;
            float totalW = dotW * 6f + gap * 5f;
            float x0 = card.x + (card.width - totalW) / 2f;
            float y = card.y + 5f;

            for (int o = 1; o <= 6; o++)
            {
                float x = x0 + (o - 1) * (dotW + gap);
                Rect dot = new Rect(x, y, dotW, dotW);
                Color c = RealmColors[o - 1];

                // Reached realms get a translucent glow, a filled dot and a core with each channel
                // raised by 30% and capped at 1. Unreached realms get a dim frame with a
                // background-coloured centre.
                if (o <= currentOrder)
                {
                    // Outer glow ring
                    Widgets.DrawBoxSolid(dot.ExpandedBy(2f), new Color(c.r, c.g, c.b, .3f));
                    // Filled dot
                    Widgets.DrawBoxSolid(dot, c);
                    // Inner bright core
                    Widgets.DrawBoxSolid(dot.ContractedBy(1f),
                        new Color(Mathf.Min(1f, c.r * 1.3f), Mathf.Min(1f, c.g * 1.3f), Mathf.Min(1f, c.b * 1.3f)));
                }
                else
                {
                    // Unfilled dot — faint outline
                    Widgets.DrawBoxSolid(dot, new Color(c.r * .3f, c.g * .3f, c.b * .3f, .5f));
                    Widgets.DrawBoxSolid(dot.ContractedBy(2f), C_BG);
                }
            }
        }

        // ────────── Pixel-style button ──────────
        private void DrawPixelButton(Rect r, string label, Color color, bool active)
        {
            // Only draws the button. Each caller places Widgets.ButtonInvisible on the same rect
            // to get clicks. When active is false the button has a dark fill and grey text.
            Widgets.DrawBoxSolid(r.ExpandedBy(1f), C_BLACK);
            Color bg = active ? color : new Color(.15f, .13f, .18f);
            Widgets.DrawBoxSolid(r, bg);

            if (active)
            {
                GUI.color = new Color(Mathf.Min(1f, bg.r * 1.3f), Mathf.Min(1f, bg.g * 1.3f), Mathf.Min(1f, bg.b * 1.3f), .5f);
                Widgets.DrawBoxSolid(new Rect(r.x, r.y, r.width, r.height / 2f), GUI.color);
                GUI.color = Color.white;
            }

            Widgets.DrawLine(new Vector2(r.x, r.y), new Vector2(r.xMax, r.y), new Color(1f, 1f, 1f, .15f), 1f);
            Widgets.DrawLine(new Vector2(r.x, r.yMax), new Vector2(r.xMax, r.yMax), new Color(0f, 0f, 0f, .35f), 1f);

            // Text.Font is left at Tiny, so callers set it again before drawing more text.
            Text.Font = GameFont.Tiny; Text.Anchor = TextAnchor.MiddleCenter;
            GUI.color = active ? Color.white : C_GREY;
            Widgets.Label(r, label);
            GUI.color = Color.white;
            Text.Anchor = TextAnchor.UpperLeft;
        }

        // ────────── Passive row ──────────
        private float RowPassive(Hediff_QiBlood h, string key, float y)
        {
            // A key with no entry counts as level 0 (not enabled).
            int cur = h.passiveLevels.TryGetValue(key, out int lv) ? lv : 0;
            bool enabled = cur > 0;
            string label = P_LABEL.TryGetValue(key, out string found) ? found : key;

            Rect row = new Rect(14f, y, 560f, 52f);
            if (cur > 0)
                Widgets.DrawBoxSolid(row, new Color(C_CARD.r, C_CARD.g, C_CARD.b, .5f));
            if (cur > 0)
                Widgets.DrawBoxSolid(new Rect(row.x, row.y + 3f, 3f, row.height - 6f), C_GOLD);
            DrawGoldLine(new Rect(row.x + 12f, row.yMax - 1f, row.width - 24f, 1f), .25f);

            // Checkbox
            Rect chk = new Rect(row.x + 10f, row.y + 8f, 18f, 18f);
            Widgets.Checkbox(chk.position, ref enabled, 24f);
            // Ticking the box sets the level to 1 at no cost. Unticking removes the entry whatever
            // its level, and combatExp is left unchanged.
            if (enabled && cur == 0) h.passiveLevels[key] = 1;
            if (!enabled && cur > 0) h.passiveLevels.Remove(key);

            // Level is read again after the checkbox so the rest of the row shows the toggle in
            // the same frame.
            cur = h.passiveLevels.TryGetValue(key, out int cur2) ? cur2 : 0;

            Text.Font = GameFont.Small;
            GUI.color = cur > 0 ? C_GOLD : C_GREY;
            Widgets.Label(new Rect(row.x + 34f, row.y + 6f, 140f, 22f), label);

            // Stat bonus preview (at current level)
            string stat = StatStr(key, cur);
            GUI.color = cur > 0 ? C_GREEN : C_GREY;
            Widgets.Label(new Rect(row.x + 34f, row.y + 28f, 438f, 20f),
                cur > 0 ? ("Lv." + cur + "  " + stat) : "未开启");
            GUI.color = Color.white;

            // Batch upgrade button
            if (cur > 0 && cur < MaxLv(key))
            {
                // maxAvail stops a batch at the key's cap. For example, BladeBlock at level 8 with
                // the 10-level batch gives 2 levels costing 9×50 + 10×50 = 950. A single-level
                // batch shows the cost on the button, and larger batches show the level count
                // instead.
                int lvsToBuy = batchLevel == 0 ? 1 : batchLevel == 1 ? 5 : 10;
                int maxAvail = Math.Min(lvsToBuy, MaxLv(key) - cur);
                float total = 0f;
                for (int b = 1; b <= maxAvail; b++) total += (cur + b) * CostPerLevel;
                string cost = batchLevel == 0 ? ("↑" + total.ToString("F0")) : ("↑" + maxAvail);
                Rect upRect = new Rect(482f, row.y + 12f, 70f, 28f);
                DrawPixelButton(upRect, cost, C_GOLD, h.combatExp >= total);
                // Because of &&, the invisible button is only tested when combatExp covers the
                // total, so a click on an unaffordable button does nothing.
                if (h.combatExp >= total && Widgets.ButtonInvisible(upRect))
                {
                    h.combatExp -= total;
                    h.passiveLevels[key] = cur + maxAvail;
                }
            }
            else if (cur > 0 && cur >= MaxLv(key))
            {
                Rect mr = new Rect(500f, row.y + 16f, 56f, 22f);
                Text.Font = GameFont.Tiny; Text.Anchor = TextAnchor.MiddleCenter;
                GUI.color = C_GOLD2;
                Widgets.Label(mr, "◆ 圆满");
                GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft;
            }

            Text.Font = GameFont.Small;
            return y + 56f;
        }

        // ────────── Technique row ──────────
        private float RowTech(Hediff_QiBlood h, string techName, float y)
        {
            // Visibility comes from the hediff. The checkbox result is written back into
            // techVisibilityOverrides every frame, even when it has not changed.
            bool vis = h.IsTechniqueVisible(techName);
            int cur = h.techLevels.TryGetValue(techName, out int lv) ? lv : 0;
            string name = WudaoMod.TechniqueNames.TryGetValue(techName, out string displayName) ? displayName : techName;

            Rect row = new Rect(14f, y, 560f, 52f);
            if (cur > 0)
                Widgets.DrawBoxSolid(row, new Color(.06f, .16f, .10f, .3f));
            if (cur > 0)
                Widgets.DrawBoxSolid(new Rect(row.x, row.y + 3f, 3f, row.height - 6f), C_GREEN);
            DrawGoldLine(new Rect(row.x + 12f, row.yMax - 1f, row.width - 24f, 1f), .25f);

            // Checkbox (show/hide)
            Rect chk = new Rect(row.x + 10f, row.y + 8f, 18f, 18f);
            Widgets.Checkbox(chk.position, ref vis, 24f);
            h.techVisibilityOverrides[techName] = vis;
            // Showing a technique with no level entry gives it level 1 at no cost. Hiding it
            // removes the entry only when that level is 0 or below.
            if (vis && !h.techLevels.ContainsKey(techName)) h.techLevels[techName] = 1;
            if (!vis && h.techLevels.TryGetValue(techName, out int cur2))
                if (cur2 <= 0) h.techLevels.Remove(techName);

            // Compute scaled effects
            float aoeMul = 1f + cur * 0.05f;
            float aoeNextMul = 1f + (cur + 1) * 0.05f;
            float dmgMul = 1f + cur * 0.10f;
            float dmgNextMul = 1f + (cur + 1) * 0.10f;

            Text.Font = GameFont.Small;
            GUI.color = cur > 0 ? new Color(.65f, .88f, .65f) : C_GREY;
            Widgets.Label(new Rect(row.x + 34f, row.y + 6f, 408f, 22f),
                cur > 0 ? (name + "  Lv." + cur) : (name + "  Lv.0"));
            GUI.color = C_GREEN;
            Widgets.Label(new Rect(row.x + 34f, row.y + 28f, 448f, 20f),
                "范围×" + aoeMul.ToString("F1") + "→×" + aoeNextMul.ToString("F1") + "  伤害×" + dmgMul.ToString("F1") + "→×" + dmgNextMul.ToString("F1"));
            GUI.color = Color.white;

            // Demote button
            float rightX = 384f;
            if (cur > 0)
            {
                // Each click refunds cur × 50 × 0.7 and lowers the level by one. At level 4 that
                // returns 140 and leaves level 3. Level 1 is not refunded, because a shown
                // technique gets it back for free.
                float refund = cur * CostPerLevel * 0.7f;
                Rect dnRect = new Rect(rightX, row.y + 12f, 44f, 28f);
                DrawPixelButton(dnRect, "退", new Color(.4f, .1f, .1f), cur > 1);
                if (cur > 1 && Widgets.ButtonInvisible(dnRect))
                {
                    h.combatExp += refund;
                    h.techLevels[techName] = cur - 1;
                }
                // Moves the upgrade button 50 px right so it sits beside the demote button.
                rightX += 50f;
            }

            // Upgrade button (Transfer has no levels — hide it)
            if (techName != "SoulTransfer")
            {
                int lvsToBuy = batchLevel == 0 ? 1 : batchLevel == 1 ? 5 : 10;
                float total = 0f;
                for (int b = 1; b <= lvsToBuy; b++) total += (cur + b) * CostPerLevel;
                string cost = batchLevel == 0 ? ("↑" + total.ToString("F0")) : ("↑" + lvsToBuy);
                Rect upRect = new Rect(rightX, row.y + 12f, 70f, 28f);
                DrawPixelButton(upRect, cost, C_GREEN, h.combatExp >= total);
                if (h.combatExp >= total && Widgets.ButtonInvisible(upRect))
                {
                    h.combatExp -= total;
                    h.techLevels[techName] = cur + lvsToBuy;
                }
            }

            Text.Font = GameFont.Small;
            return y + 56f;
        }

        // ────────── helpers ──────────
        private bool Avail(Hediff_QiBlood h, string k)
        {
            // Unlock thresholds by realm order. At order 2, five passives show: ArmorPen, NoSlow,
            // DarkJin, Knockback and Striker. Keys not listed here are always available.
            int o = h.realm.order;
            switch (k)
            {
                // 专精: 内练（罡侍+）
                case "Pressure": case "Reflect": case "BladeAttack": case "BladeBlock":
                    return o >= 3;
                // 专精: 外练（岳兵+）
                case "Vajra": case "DiseaseImmune": case "Regen": case "WuFaWuNian":
                    return o >= 4;
                // 专精: 劲（拳师+）
                case "ArmorPen": case "NoSlow": case "DarkJin": case "Knockback":
                    return o >= 2;
                // 十地破关
                case "Immovable":
                    return o >= 4;
                case "Striker":
                    return o >= 2; // unlocked at realm level 2
                case "GangQi":
                    return o >= 5;
                default: return true;
            }
        }

        private int MaxLv(string k)
        {
            // Only these three passives have a level cap. Every other key falls through to
            // int.MaxValue and can be upgraded without limit.
            switch (k)
            {
                case "Reflect": return 13;
                case "DiseaseImmune": return 13;
                case "BladeBlock": return 10;
                default: return int.MaxValue;
            }
        }

        private string StatStr(string k, int lv)
        {
            // Returns the stat summary for a passive at level lv, or an empty string at level 0 or
            // below. RowPassive only shows it once the passive is enabled.
            if (lv <= 0) return "";
            switch (k)
            {
                // Vajra at level 2 gives 2 + 6 = 8 for the first value and 6% for the second.
                case "Vajra": return "免疫≤" + (2 + lv * 3).ToString() + " 减伤" + (lv * 3).ToString() + "%";
                // The value is capped at 1, so level 13 (1.04) shows as a full 100% through the P0
                // format.
                case "Reflect": return "反伤" + Mathf.Min(lv * 0.08f, 1f).ToString("P0");
                case "Pressure": return "范围" + (5 + lv * 2).ToString() + "格 +" + (0.05f + lv * 0.03f).ToString("F2") + "/击 无限叠 移速-" + (0.05f * lv).ToString("F2");
                // lv / 2 is integer division, so levels 2 and 3 both give 2.
                case "DarkJin": return "每次" + (1 + lv / 2).ToString() + "疤 ×" + (lv * 0.05f).ToString("F2") + " 叠伤+" + 0.5f.ToString("F1");
                case "ArmorPen": return "穿甲" + (lv * 5).ToString() + "%";
                case "NoSlow": return "移速下限" + (70 + lv * 3).ToString() + "%";
                case "Regen": return "回复" + (lv * 0.5f).ToString("F1") + "/天";
                case "DiseaseImmune": return "免疫" + (lv * 8).ToString() + "%";
                // Integer division again: Knockback at level 5 shows 60% and 1 + 5 / 3 = 2 for its
                // second value.
                case "Knockback": return "击退" + (lv * 12).ToString() + "% " + (1 + lv / 3).ToString() + "格";
                case "WuFaWuNian": return "修炼" + (lv * 12).ToString() + "%";
                case "Immovable": return "全属性下限" + (200 + lv * 10).ToString() + "%";
                case "BladeAttack": return "反击" + (lv * 15).ToString() + "% " + (5 + lv * 3).ToString() + "伤";
                case "BladeBlock": return "抵挡" + (lv * 10).ToString() + "%";
                case "Striker": return "命中" + (lv + 1).ToString() + "部位";
                case "GangQi": return "引燃+" + (2 + lv).ToString() + "格灼烧";
                default: return "";
            }
        }
    }
}
