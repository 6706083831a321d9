/*
 * Builds and runs an on-screen overlay for recycling items, in two forms: a single-item preview
 * opened with a prepared RecyclePlan, and a batch view that lists every stack of the player's
 * inventory or the open container for multi-selection. Both forms are built in code at runtime on
 * a screen-space canvas parented to the owning plugin, using the MakeRect, Box, Label and
 * MakeButton helpers, which place elements by top-left coordinates. Open and OpenBatch each begin
 * with Close, so any earlier overlay and its state are dropped first. Each selection or amount
 * change replans through Recycling or BatchRecycling and redraws. Tick closes the window when the
 * source can no longer be used or its snapshot no longer matches, and the actual work is handed
 * back to the owner through Execute and ExecuteBatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RecycleCore
{
    /// <summary>
    /// Holds at most one overlay root at a time. Fields for the single-item view (plan, count,
    /// quantity and so on) and for the batch view (batchInventory, batch, rows and so on) sit side
    /// by side, and Close resets the shared state.
    /// </summary>
    internal sealed class RecycleWindow : IDisposable
    {
        /// <summary>
        /// Shared palette. Panel also serves as the dark text color on Accent-colored buttons,
        /// Warning marks blocked reasons and the armed confirm button, and Danger marks the delete
        /// action.
        /// </summary>
        private static readonly Color Panel = new Color(0.045f, 0.075f, 0.105f, 0.99f);
        private static readonly Color Surface = new Color(0.09f, 0.14f, 0.18f, 1f);
        private static readonly Color Accent = new Color(0.25f, 0.89f, 0.83f, 1f);
        private static readonly Color Muted = new Color(0.64f, 0.72f, 0.76f, 1f);
        private static readonly Color Warning = new Color(1f, 0.73f, 0.37f, 1f);
        private static readonly Color Danger = new Color(0.76f, 0.23f, 0.23f, 1f);
        private readonly Plugin owner;
        private GameObject root, inventoryButton;
        private TMP_FontAsset font;
        private RecyclePlan plan;
        /// <summary>
        /// refreshing is raised while Refresh writes the slider, so its change listener does not
        /// start another replan. deleteMode switches the single-item view into its delete
        /// confirmation.
        /// </summary>
        private bool deleteMode, refreshing;
        private TMP_Text count, summary, status, receive, rate, primaryLabel, protectLabel;
        private Button primary, protect, deletion, less, more;
        private Slider quantity;
        private RectTransform rewards;
        /// <summary>
        /// Items ticked in the batch list. Close clears this set, so reopening the batch view,
        /// including after a protection toggle, starts with nothing selected.
        /// </summary>
        private readonly HashSet<ItemDrop.ItemData> selected = new HashSet<ItemDrop.ItemData>();
        private List<RecyclePlan> candidates = new List<RecyclePlan>();
        /// <summary>
        /// Row background and check mark for each item, so RefreshBatch can restyle the selection
        /// without rebuilding the rows.
        /// </summary>
        private readonly Dictionary<ItemDrop.ItemData, (Image Background, TMP_Text Mark)> rowViews = new Dictionary<ItemDrop.ItemData, (Image Background, TMP_Text Mark)>();
        private Inventory batchInventory;
        private BatchPlan batch;
        private RectTransform rows, batchRewards;
        private TMP_Text batchStats, batchStatus, batchAction;
        private Button batchConfirm;
        /// <summary>
        /// Set by the first click on the batch action button, so that the second click executes.
        /// Any selection change resets it.
        /// </summary>
        private bool confirming;
        /// <summary>
        /// Unscaled time of the next stale check in Tick, spaced 0.3 seconds apart.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// CanvasGroup of the batch overlay, faded in by Tick. The single-item overlay has none, so
        /// once the batch root is destroyed the check in Tick fails and nothing fades.
        /// </summary>
        private CanvasGroup fade;

        internal RecycleWindow(Plugin owner) { this.owner = owner; }

        /// <summary>
        /// With no source given, uses the open container when SourceAccess accepts its inventory,
        /// and otherwise the local player's inventory. A source that fails CanUse shows source_lost
        /// and returns before Close, leaving any current window untouched.
        /// </summary>
        internal void OpenBatch(Inventory source = null)
        {
            var container = SourceAccess.OpenContainer;
            if (source == null) source = container && SourceAccess.CanUse(container.GetInventory()) ? container.GetInventory() : Player.m_localPlayer.GetInventory();
            if (!SourceAccess.CanUse(source)) { Plugin.Message(Text.Get("source_lost")); return; }
            // Close runs first and clears selected, batch and plan, so switching tabs or reopening
            // starts with an empty selection. confirming is reset for the same reason.
            Close(); FindFont(InventoryGui.instance); InventoryAccess.ClearDrag(InventoryGui.instance); batchInventory = source; confirming = false;
            root = new GameObject("RecycleCoreOverlay", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(CanvasGroup));
            root.transform.SetParent(owner.transform, false);
            root.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order places this overlay above canvases with lower sorting orders.
            root.GetComponent<Canvas>().sortingOrder = 30000;
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Expand keeps the whole 1920×1080 reference area visible at any aspect ratio, so the
            // 1100×740 panel fits on screen.
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            fade = root.GetComponent<CanvasGroup>();
            // Starts transparent. Tick raises alpha toward 1 at 8 per second, which takes about an
            // eighth of a second.
            fade.alpha = 0f;
            Stretch(Box(root.transform, "Shade", 0, 0, 0, 0, new Color(0.015f, 0.02f, 0.03f, 0.78f)));
            // Re-anchoring to the parent's centre overrides the top-left anchor set by MakeRect,
            // so the panel stays centred at any screen size.
            var panel = Box(root.transform, "BatchPanel", 0, 0, 1100, 740, Panel); panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f); panel.anchoredPosition = Vector2.zero;
            Box(panel, "AccentLine", 0, 0, 1100, 3, Accent);
            Label(panel, "Title", 30, 15, 660, 46, "RECYCLECORE", 29, Accent, FontStyles.Bold);
            Label(panel, "Subtitle", 30, 62, 960, 30, Text.Get("batch_subtitle"), 18, Muted);
            MakeButton(panel, "Close", 1030, 23, 40, 40, "×", Surface, Close, out _);
            // player decides which tab is highlighted and which texts are used. The active tab
            // gets an Accent background with Panel-colored text.
            bool player = source == Player.m_localPlayer.GetInventory();
            MakeButton(panel, "PlayerTab", 30, 108, 260, 44, Text.Get("inventory_tab"), player ? Accent : Surface, () => SafeOpen(Player.m_localPlayer.GetInventory()), out var playerTab).GetComponentInChildren<TMP_Text>().color = player ? Panel : Color.white;
            // The chest tab reads the open container again at click time, because the container
            // may have closed since the window was built.
            var chest = MakeButton(panel, "ChestTab", 300, 108, 260, 44, Text.Get("chest_tab"), player ? Surface : Accent, () => { var c = SourceAccess.OpenContainer; if (c) SafeOpen(c.GetInventory()); }, out var chestTab);
            // Disabled unless a container is open and usable, which is the same rule used to pick
            // the default source above.
            chestTab.color = player ? Color.white : Panel; chest.interactable = container && SourceAccess.CanUse(container.GetInventory());
            Label(panel, "Destination", 590, 108, 480, 44, Text.Get(player ? "destination_player" : "destination_chest"), 17, Accent);
            // Select all adds only recyclable candidates, which are the same ones whose rows are
            // clickable.
            MakeButton(panel, "SelectAll", 30, 168, 350, 38, Text.Get(player ? "select_all" : "select_chest"), Surface, () => { confirming = false; selected.Clear(); foreach (var candidate in candidates.Where(c => c.CanRecycle)) selected.Add(candidate.Item); RefreshBatch(); }, out var all); all.fontSize = 17;
            MakeButton(panel, "ClearSelection", 390, 168, 170, 38, Text.Get("clear_selection"), Surface, () => { confirming = false; selected.Clear(); RefreshBatch(); }, out var clear); clear.fontSize = 17;
            // Rows and rewards live in scroll areas whose content height is set later from the
            // item count.
            rows = ScrollArea(panel, "Items", 30, 220, 530, 400);
            Box(panel, "Divider", 574, 168, 1, 452, new Color(.2f, .29f, .31f));
            Label(panel, "ReceiveHeading", 594, 164, 470, 34, Text.Get("receive"), 18, Muted, FontStyles.Bold);
            batchRewards = ScrollArea(panel, "BatchRewards", 594, 210, 476, 296);
            batchStats = Label(panel, "BatchStats", 594, 516, 476, 44, "", 18, Accent);
            batchStatus = Label(panel, "BatchStatus", 594, 564, 476, 66, "", 17, Warning); batchStatus.textWrappingMode = TextWrappingModes.Normal;
            Label(panel, "BatchHint", 30, 630, 530, 40, Text.Get("batch_hint"), 16, Muted);
            MakeButton(panel, "Cancel", 30, 680, 200, 42, Text.Get("cancel"), Surface, Close, out _);
            // RefreshBatch fills in batchAction's text and the button color according to
            // confirming.
            batchConfirm = MakeButton(panel, "BatchConfirm", 594, 664, 476, 58, "", Accent, ConfirmBatch, out batchAction); batchAction.color = Panel;
            // BuildRows must run before RefreshBatch, which restyles rowViews and counts blocked
            // candidates. The first stale check happens 0.3 seconds later.
            BuildRows(); RefreshBatch(); nextCheck = Time.unscaledTime + 0.3f;
        }

        /// <summary>
        /// Wraps OpenBatch for the tab buttons, so an exception is logged, the overlay is closed
        /// and a generic error is shown instead of leaving a half-built window.
        /// </summary>
        private void SafeOpen(Inventory source)
        {
            try { OpenBatch(source); }
            catch (Exception ex) { Plugin.Log.LogError(ex); Close(); Plugin.Message(Text.Get("error")); }
        }

        /// <summary>
        /// Builds a clipped, vertically scrolling region. The named box is the viewport with a
        /// RectMask2D, and the returned content rect is what callers fill and resize.
        /// </summary>
        private RectTransform ScrollArea(Transform parent, string name, float x, float y, float w, float h)
        {
            var viewport = Box(parent, name, x, y, w, h, new Color(0, 0, 0, .18f));
            viewport.gameObject.AddComponent<RectMask2D>();
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false; scroll.scrollSensitivity = 32f; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.viewport = viewport;
            // A top-left pivot with position zero pins the content's top edge to the viewport's
            // top, so raising its height extends it downward into scrollable space.
            var content = MakeRect(viewport, name + "Content", 0, 0, w, h); content.pivot = new Vector2(0, 1); content.anchoredPosition = Vector2.zero;
            scroll.content = content; return content;
        }

        /// <summary>
        /// Plans every stack in batchInventory at its full size, ordered by grid row and then
        /// column. It creates one clickable row per plan, spaced 78 units apart.
        /// </summary>
        private void BuildRows()
        {
            candidates = batchInventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => Recycling.Plan(batchInventory, i, i.m_stack, false)).ToList();
            rowViews.Clear();
            // Content height is 78 per row, but never less than the 400-unit viewport. For
            // example, 8 items give 624 and the list scrolls, while 3 items stay at 400.
            rows.sizeDelta = new Vector2(530, Math.Max(400, candidates.Count * 78));
            for (int index = 0; index < candidates.Count; index++)
            {
                var candidate = candidates[index];
                var item = candidate.Item;
                // Clicking toggles membership: HashSet.Add returns false when the item is already
                // selected, and the item is then removed. Any toggle disarms the confirm step.
                var row = MakeButton(rows, "SelectItem_" + index, 0, index * 78, 528, 72, "", Surface, () => { confirming = false; if (!selected.Add(item)) selected.Remove(item); RefreshBatch(); }, out _);
                // Blocked rows stay visible with their reason but cannot be selected.
                row.interactable = candidate.CanRecycle;
                var check = Label(row.transform, "Selected", 9, 20, 28, 32, "○", 22, Muted);
                var icon = Box(row.transform, "Icon", 43, 13, 46, 46, Color.white).GetComponent<Image>(); icon.sprite = item.GetIcon(); icon.preserveAspect = true; icon.raycastTarget = false;
                Label(row.transform, "ItemName", 102, 5, 370, 33, Text.Item(item) + " ×" + item.m_stack, 19, candidate.CanRecycle ? Color.white : Muted, FontStyles.Bold);
                // For rows that cannot be recycled, a blocked reason takes precedence over an
                // unavailability reason. Recyclable rows show quality, consumed and remaining
                // counts instead.
                string reason = candidate.Blocked.Length > 0 ? candidate.Blocked : candidate.Unavailable; Label(row.transform, "ItemDetail", 102, 38, 370, 28, candidate.CanRecycle ? Text.Get("row_detail", item.m_quality, candidate.Consumed, candidate.Remaining) : reason, 14, candidate.CanRecycle ? Muted : Warning);
                MakeButton(row.transform, "ProtectItem_" + index, 480, 19, 38, 34, Recycling.IsProtected(item) ? "◆" : "◇", Panel, () =>
                {
                    try
                    {
                        // Protection may only change while the planned batch still matches the
                        // inventory and the source is usable. Otherwise the view closes as stale.
                        if (batch == null || !batch.Snapshot.Matches(batchInventory) || !SourceAccess.CanUse(batchInventory)) { Close(); Plugin.Message(Text.Get("stale")); return; }
                        // The source is copied first because OpenBatch calls Close, which nulls
                        // batchInventory. Rebuilding the window makes every row's plan reflect the
                        // new protection, and it also empties the selection.
                        var source = batchInventory; Recycling.ToggleProtection(source, item); OpenBatch(source);
                    }
                    catch (Exception ex) { Plugin.Log.LogError(ex); Close(); }
                }, out var protectMark); protectMark.color = Accent;
                // row.image is the Box image that MakeButton created, and it is reused for the
                // selection highlight.
                rowViews[item] = (row.image, check);
            }
            if (candidates.Count == 0) Label(rows, "EmptyInventory", 20, 20, 480, 50, Text.Get("empty_inventory"), 20, Muted);
        }

        /// <summary>
        /// Replans the current selection, restyles each row, rebuilds the rewards list and updates
        /// the stats, status and action button. Any exception closes the window with a generic
        /// error.
        /// </summary>
        private void RefreshBatch()
        {
            try
            {
                if (batchInventory == null) return;
                // The previous batch's snapshot is compared before replanning, so a changed
                // inventory closes the view instead of planning against new contents.
                if (batch != null && !batch.Snapshot.Matches(batchInventory)) { Close(); Plugin.Message(Text.Get("stale")); return; }
                batch = BatchRecycling.Plan(batchInventory, selected);
                foreach (var view in rowViews)
                {
                    bool active = selected.Contains(view.Key);
                    view.Value.Background.color = active ? new Color(.1f, .27f, .28f) : Surface;
                    view.Value.Mark.text = active ? "✓" : "○";
                    view.Value.Mark.color = active ? Accent : Muted;
                }
                // Unity's Destroy only takes effect later in the frame, so old reward entries are
                // hidden first to keep them from overlapping the new ones.
                foreach (Transform child in batchRewards) { child.gameObject.SetActive(false); UnityEngine.Object.Destroy(child.gameObject); }
                // Each reward takes 49 units plus a 12-unit margin, with a 296-unit minimum
                // matching the viewport. For example, 7 rewards need 355 and scroll.
                batchRewards.sizeDelta = new Vector2(476, Math.Max(296, batch.Returns.Count * 49 + 12));
                for (int index = 0; index < batch.Returns.Count; index++)
                {
                    var row = batch.Returns[index];
                    var icon = Box(batchRewards, "RewardIcon", 12, 8 + index * 49, 36, 36, Color.white).GetComponent<Image>();
                    icon.sprite = row.Template.GetIcon();
                    icon.preserveAspect = true;
                    icon.raycastTarget = false;
                    Label(batchRewards, "RewardName", 61, 8 + index * 49, 304, 36, Text.Item(row.Template), 19, Color.white);
                    Label(batchRewards, "RewardCount", 363, 8 + index * 49, 98, 36, "+" + row.Amount, 21, Accent, FontStyles.Bold).alignment = TextAlignmentOptions.Right;
                }
                if (batch.Returns.Count == 0) Label(batchRewards, "SelectHint", 18, 20, 440, 64, Text.Get("select_hint"), 19, Muted).textWrappingMode = TextWrappingModes.Normal;
                // The return fraction is shown as a percentage with one decimal, so 0.333 becomes
                // 33.3.
                batchStats.text = Text.Get("batch_stats", batch.Items.Count, batch.Consumed, Math.Round(Plugin.ReturnFraction.Value * 100, 1));
                int blocked = candidates.Count(c => !c.CanRecycle);
                // Status shows a batch-level blocked reason first, then the confirmation warning
                // while armed, and otherwise how many candidates are blocked and what remains.
                batchStatus.text = batch.Blocked.Length > 0 ? batch.Blocked : confirming ? Text.Get("batch_confirm_warning", batch.Consumed) : Text.Get("batch_retained", blocked, batch.Remaining);
                // The armed state swaps the label text and turns the button Warning-colored. The
                // button stays disabled whenever the batch cannot recycle.
                batchConfirm.interactable = batch.CanRecycle; batchAction.text = Text.Get(confirming ? "batch_confirm" : "batch_review", batch.Consumed); batchConfirm.image.color = confirming ? Warning : Accent;
            }
            catch (Exception ex) { Plugin.Log.LogError(ex); Close(); Plugin.Message(Text.Get("error")); }
        }

        /// <summary>
        /// Two-step confirmation: the first click only arms and redraws, and the second hands the
        /// batch to the owner. Nothing happens without a recyclable batch.
        /// </summary>
        private void ConfirmBatch()
        {
            if (batch == null || !batch.CanRecycle) return;
            if (!confirming) { confirming = true; RefreshBatch(); return; }
            owner.ExecuteBatch(batch);
        }

        /// <summary>
        /// Fades the batch overlay in and closes the single-item view once its inventory can no
        /// longer be used. It checks the batch source at most every 0.3 seconds of unscaled time,
        /// so the timing does not depend on the game's time scale.
        /// </summary>
        internal void Tick()
        {
            if (fade) fade.alpha = Mathf.MoveTowards(fade.alpha, 1f, Time.unscaledDeltaTime * 8f);
            if (plan != null && !SourceAccess.CanUse(plan.Inventory)) { Close(); Plugin.Message(Text.Get("source_lost")); return; }
            if (batchInventory == null || batch == null || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + .3f;
            // A failed access or snapshot check closes the view as stale. An exception here is
            // logged as a warning and closes the view without a message.
            try { if (!SourceAccess.CanUse(batchInventory) || !batch.Snapshot.Matches(batchInventory)) { Close(); Plugin.Message(Text.Get("stale")); } }
            catch (Exception ex) { Plugin.Log.LogWarning(ex); Close(); }
        }
        /// <summary>
        /// False after Close, which nulls root. A deactivated root also counts as closed.
        /// </summary>
        internal bool IsOpen => root != null && root.activeSelf;

        /// <summary>
        /// Keeps the launcher button on the player inventory panel in step with configuration. It
        /// is removed when ShowButton is off, created once otherwise, and repositioned on every
        /// call so position changes apply without recreating it.
        /// </summary>
        internal void EnsureInventoryButton(InventoryGui gui)
        {
            if (!Plugin.ShowButton.Value) { if (inventoryButton) UnityEngine.Object.Destroy(inventoryButton); inventoryButton = null; return; }
            var ui = InventoryAccess.PlayerRoot(gui);
            if (!ui) return;
            FindFont(gui);
            if (!inventoryButton)
            {
                var button = MakeButton(ui, "RecycleCore", 0, 0, 180, 36, "RecycleCore", Surface, () => owner.RequestPreview(), out _);
                inventoryButton = button.gameObject; var textComponent = inventoryButton.GetComponentInChildren<TMP_Text>(); textComponent.color = Accent; textComponent.fontSize = 18;
            }
            // Anchored to the bottom-right corner of the inventory root, so ButtonPosition is an
            // offset from that corner. SetAsLastSibling draws it over earlier siblings.
            var rect = (RectTransform)inventoryButton.transform; rect.anchorMin = rect.anchorMax = new Vector2(1, 0); rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = Plugin.ButtonPosition.Value; rect.SetAsLastSibling();
        }

        /// <summary>
        /// Borrows the font of the first text under the inventory GUI that has one, inactive texts
        /// included, and falls back to TextMesh Pro's default asset.
        /// </summary>
        private void FindFont(InventoryGui gui)
        {
            font = gui.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.font != null)?.font ?? TMP_Settings.defaultFontAsset;
        }

        /// <summary>
        /// Shows the single-item view for a prepared plan. Open builds only the fixed layout, and
        /// the trailing Refresh call fills in every number and text.
        /// </summary>
        internal void Open(RecyclePlan value)
        {
            Close(); FindFont(InventoryGui.instance); plan = value; deleteMode = false;
            root = new GameObject("RecycleCoreOverlay", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            root.transform.SetParent(owner.transform, false);
            var canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 30000;
            // Unlike the batch overlay, this scaler weights width and height matching evenly. The
            // canvas has no CanvasGroup, so it appears without a fade.
            var scaler = root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight; scaler.matchWidthOrHeight = .5f;
            var shade = new GameObject("Shade", typeof(RectTransform), typeof(Image)); shade.transform.SetParent(root.transform, false); Stretch((RectTransform)shade.transform);
            var background = shade.GetComponent<Image>(); background.color = new Color(0.015f, 0.025f, 0.035f, 0.76f);
            var panel = Box(root.transform, "Panel", 0, 0, 560, 686, Panel); panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f); panel.anchoredPosition = Vector2.zero;
            Box(panel, "AccentLine", 0, 0, 560, 3, Accent);
            Label(panel, "Title", 28, 10, 470, 44, Text.Get("title"), 25, Accent, FontStyles.Bold).overflowMode = TextOverflowModes.Overflow;
            // Captures the plan's inventory, so the batch view opens on the same source.
            MakeButton(panel, "BatchMode", 28, 55, 470, 30, Text.Get("batch_open"), Surface, () => OpenBatch(value.Inventory), out var batchButton); batchButton.fontSize = 16;
            MakeButton(panel, "Close", 500, 16, 36, 36, "×", Surface, Close, out _);
            Box(panel, "ItemTile", 28, 99, 64, 64, Surface);
            var icon = Box(panel, "ItemIcon", 34, 105, 52, 52, Color.white).GetComponent<Image>(); icon.sprite = value.Item.GetIcon(); icon.preserveAspect = true; icon.raycastTarget = false;
            Label(panel, "ItemName", 108, 102, 420, 30, Text.Item(value.Item), 24, Color.white, FontStyles.Bold);
            Label(panel, "Quality", 108, 136, 410, 22, Text.Get("quality", value.Item.m_quality), 16, Muted);
            Label(panel, "AmountLabel", 28, 184, 100, 28, Text.Get("amount"), 17, Muted);
            less = MakeButton(panel, "Less", 130, 178, 36, 36, "−", Surface, () => ChangeQuantity(-1), out _);
            count = Label(panel, "Amount", 170, 180, 64, 34, "", 22, Color.white, FontStyles.Bold); count.alignment = TextAlignmentOptions.Center;
            more = MakeButton(panel, "More", 238, 178, 36, 36, "+", Surface, () => ChangeQuantity(1), out _);
            // The slider range runs from 1 to the stack size, with a maximum of at least 1 so a
            // single item still gives a valid range. Only whole numbers are allowed.
            quantity = MakeSlider(panel, 292, 183, 240, 26); quantity.minValue = 1; quantity.maxValue = Math.Max(1, value.Item.m_stack); quantity.wholeNumbers = true; quantity.value = value.Requested;
            // Refresh writes the slider value itself, and the refreshing guard keeps that write
            // from starting another replan.
            quantity.onValueChanged.AddListener(v => { if (!refreshing) Rebuild((int)v); });
            rate = Label(panel, "Rate", 28, 229, 500, 24, "", 17, Accent); summary = Label(panel, "Summary", 28, 256, 500, 24, "", 17, Muted); receive = Label(panel, "Receive", 28, 291, 500, 22, "", 16, Muted, FontStyles.Bold);
            var rewardScroll = Box(panel, "Scroll", 28, 321, 504, 146, new Color(0, 0, 0, .15f));
            rewardScroll.gameObject.AddComponent<RectMask2D>();
            var scroll = rewardScroll.gameObject.AddComponent<ScrollRect>(); scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 24; scroll.viewport = rewardScroll;
            rewards = MakeRect(rewardScroll, "Rewards", 0, 0, 504, 146); rewards.pivot = new Vector2(0, 1); rewards.anchoredPosition = Vector2.zero; scroll.content = rewards;
            status = Label(panel, "Status", 28, 481, 504, 50, "", 17, Warning); status.textWrappingMode = TextWrappingModes.Normal; status.overflowMode = TextOverflowModes.Ellipsis;
            protect = MakeButton(panel, "Protect", 28, 541, 504, 36, "", Surface, ToggleProtection, out protectLabel); protectLabel.fontSize = 17;
            MakeButton(panel, "Cancel", 28, 592, 152, 44, Text.Get("cancel"), Surface, Close, out _);
            // Reads the plan field at click time, so it acts on the latest replan rather than the
            // plan passed to Open.
            primary = MakeButton(panel, "Confirm", 192, 592, 340, 44, "", Accent, () => { if (plan != null) owner.Execute(plan, deleteMode); }, out primaryLabel);
            // Entering delete mode only redraws. The deletion itself runs when the primary button
            // is clicked, through owner.Execute with deleteMode set.
            deletion = MakeButton(panel, "Delete", 28, 648, 504, 24, Text.Get("delete"), new Color(0, 0, 0, 0), () => { deleteMode = true; Refresh(); }, out var deleteLabel); deleteLabel.color = Muted; deleteLabel.fontSize = 15;
            // Placed outside the centred panel, 370 units below the screen centre, just under the
            // panel's lower edge.
            var hint = Label(root.transform, "Hint", 0, 0, 700, 28, Text.Get("hint"), 15, Muted); hint.rectTransform.anchorMin = hint.rectTransform.anchorMax = new Vector2(.5f, .5f); hint.rectTransform.anchoredPosition = new Vector2(0, -370); hint.alignment = TextAlignmentOptions.Center;
            Refresh();
        }

        /// <summary>
        /// Steps the amount by one, clamped to the range 1 to stack. With a stack of 10 and 10
        /// requested, pressing + stays at 10.
        /// </summary>
        private void ChangeQuantity(int delta) { if (plan != null) Rebuild(Mathf.Clamp(plan.Requested + delta, 1, plan.Item.m_stack)); }

        /// <summary>
        /// Replans the same item at a new amount and leaves delete mode. A planning exception is
        /// treated as stale data, and the window closes.
        /// </summary>
        private void Rebuild(int amount)
        {
            if (plan == null) return;
            try { plan = Recycling.Plan(plan.Inventory, plan.Item, amount, true); deleteMode = false; Refresh(); }
            catch (Exception ex) { Plugin.Log.LogWarning(ex.Message); Close(); Plugin.Message(Text.Get("stale")); }
        }

        /// <summary>
        /// Checks the snapshot first, so protection never changes on an inventory that has moved
        /// on. It then replans at the same amount so the status and buttons show the new
        /// protection.
        /// </summary>
        private void ToggleProtection()
        {
            if (plan == null) return;
            try
            {
                if (!plan.Snapshot.Matches(plan.Inventory)) { Close(); Plugin.Message(Text.Get("stale")); return; }
                Recycling.ToggleProtection(plan.Inventory, plan.Item);
                Rebuild(plan.Requested);
            }
            catch (Exception ex) { Plugin.Log.LogError(ex); Close(); }
        }

        /// <summary>
        /// Redraws the single-item view from plan and deleteMode. It returns early when there is no
        /// plan or the overlay has been destroyed.
        /// </summary>
        private void Refresh()
        {
            if (plan == null || !root) return; refreshing = true;
            count.text = plan.Requested.ToString(); quantity.maxValue = Math.Max(1, plan.Item.m_stack); quantity.value = plan.Requested;
            // In delete mode the amount is frozen. The − and + buttons also disable at the ends of
            // the range from 1 to stack.
            quantity.interactable = !deleteMode && plan.Item.m_stack > 1; less.interactable = !deleteMode && plan.Requested > 1; more.interactable = !deleteMode && plan.Requested < plan.Item.m_stack;
            rate.text = Text.Get("rate", Math.Round(plan.Rate * 100, 1));
            summary.text = Text.Get("consume", plan.Consumed, plan.Remaining);
            receive.text = Text.Get(deleteMode ? "delete_final" : "receive");
            // Blocked reasons win. Delete mode hides the unavailability text, which blocks
            // recycling but not deletion.
            status.text = plan.Blocked.Length > 0 ? plan.Blocked : deleteMode ? "" : plan.Unavailable;
            // Deletion needs an empty Blocked reason and AllowDelete switched on. Recycling
            // depends only on the plan's CanRecycle.
            primary.interactable = deleteMode ? plan.Blocked.Length == 0 && Plugin.AllowDelete.Value : plan.CanRecycle;
            primary.image.color = deleteMode ? Danger : Accent; primaryLabel.color = deleteMode ? Color.white : Panel; primaryLabel.text = deleteMode ? Text.Get("delete_final") : Text.Get("recycle", plan.Consumed);
            protectLabel.text = Text.Get(Recycling.IsProtected(plan.Item) ? "unprotect" : "protect");
            protect.interactable = !deleteMode;
            // The delete link is shown only when deletion is allowed and not already chosen.
            deletion.gameObject.SetActive(Plugin.AllowDelete.Value && !deleteMode);
            deletion.interactable = plan.Blocked.Length == 0;
            // Old entries are cleared the same way as the batch rewards, hidden before the
            // deferred Destroy.
            foreach (Transform child in rewards) { child.gameObject.SetActive(false); UnityEngine.Object.Destroy(child.gameObject); }
            if (deleteMode)
            {
                Label(rewards, "DeleteWarning", 16, 14, 472, 120, Text.Get("delete_warning", plan.Requested, Text.Item(plan.Item)), 21, Warning).textWrappingMode = TextWrappingModes.Normal;
                rewards.sizeDelta = new Vector2(504, 146);
            }
            else if (plan.Returns.Count == 0) { Label(rewards, "Empty", 16, 18, 470, 32, Text.Get("empty"), 18, Muted); rewards.sizeDelta = new Vector2(504, 146); }
            else
            {
                // Each reward takes 46 units plus 12, with a minimum of 146. For example, 5
                // rewards give 242 and scroll.
                rewards.sizeDelta = new Vector2(504, Math.Max(146, plan.Returns.Count * 46 + 12));
                for (int i = 0; i < plan.Returns.Count; i++)
                {
                    var item = plan.Returns[i]; var icon = Box(rewards, "ResourceIcon", 12, 9 + i * 46, 32, 32, Color.white).GetComponent<Image>(); icon.sprite = item.Template.GetIcon(); icon.preserveAspect = true; icon.raycastTarget = false;
                    Label(rewards, "ResourceName", 56, 8 + i * 46, 340, 34, Text.Item(item.Template), 19, Color.white);
                    Label(rewards, "ResourceAmount", 400, 8 + i * 46, 86, 34, "+" + item.Amount, 20, Accent, FontStyles.Bold).alignment = TextAlignmentOptions.Right;
                }
            }
            // Scrolls back to the top, and lowers the guard only after all slider writes are done.
            rewards.anchoredPosition = Vector2.zero; refreshing = false;
        }

        /// <summary>
        /// Converts top-left coordinates with y pointing down into a top-left anchored rect with a
        /// centred pivot. For example, x=30, y=15 and 660×46 give an anchoredPosition of (360,
        /// -38).
        /// </summary>
        private static RectTransform MakeRect(Transform parent, string name, float x, float y, float width, float height)
        {
            var value = new GameObject(name, typeof(RectTransform));
            value.transform.SetParent(parent, false);
            var rect = (RectTransform)value.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(.5f, .5f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x + width / 2f, -y - height / 2f);
            return rect;
        }
        private static RectTransform Box(Transform parent, string name, float x, float y, float width, float height, Color color)
        {
            var rect = MakeRect(parent, name, x, y, width, height); rect.gameObject.AddComponent<Image>().color = color; return rect;
        }
        /// <summary>
        /// The text component is added and configured while its object is inactive, then activated.
        /// Rich text is off so strings appear literally, and labels ignore raycasts so clicks reach
        /// the buttons beneath them.
        /// </summary>
        private TMP_Text Label(Transform parent, string name, float x, float y, float width, float height, string text, float size, Color color, FontStyles style = FontStyles.Normal)
        {
            var rect = MakeRect(parent, name, x, y, width, height); rect.gameObject.SetActive(false);
            var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) label.font = font;
            label.text = text; label.fontSize = size; label.color = color; label.fontStyle = style; label.richText = false; label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap; label.overflowMode = TextOverflowModes.Ellipsis; label.alignment = TextAlignmentOptions.MidlineLeft;
            rect.gameObject.SetActive(true);
            return label;
        }
        /// <summary>
        /// Tints the box's own image on hover and press and turns off keyboard navigation. It adds
        /// a centred bold label inset 6 units on each side and returns it through label for
        /// recoloring.
        /// </summary>
        private Button MakeButton(Transform parent, string name, float x, float y, float width, float height, string text, Color color, Action action, out TMP_Text label)
        {
            var rect = Box(parent, name, x, y, width, height, color);
            var button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = rect.GetComponent<Image>();
            var colors = button.colors; colors.normalColor = Color.white; colors.highlightedColor = new Color(1.16f, 1.16f, 1.16f); colors.pressedColor = new Color(.7f, .85f, .85f); colors.disabledColor = new Color(.45f, .45f, .45f, .8f);
            button.colors = colors; button.navigation = new Navigation { mode = Navigation.Mode.None }; button.onClick.AddListener(() => action());
            label = Label(rect, "Label", 6, 0, width - 12, height, text, 19, Color.white, FontStyles.Bold); label.alignment = TextAlignmentOptions.Center;
            return button;
        }
        /// <summary>
        /// The handle area is inset 10 units on each side of the track, so the 16-unit handle's
        /// travel stays near the track ends.
        /// </summary>
        private Slider MakeSlider(Transform parent, float x, float y, float width, float height)
        {
            var sliderRect = MakeRect(parent, "QuantitySlider", x, y, width, height);
            var slider = sliderRect.gameObject.AddComponent<Slider>();
            Box(sliderRect, "Track", 0, height / 2f - 3, width, 6, Surface);
            var area = MakeRect(sliderRect, "HandleArea", 10, 0, width - 20, height);
            var handle = Box(area, "Handle", 0, 0, 16, height, Accent);
            slider.handleRect = handle; slider.targetGraphic = handle.GetComponent<Image>(); slider.direction = Slider.Direction.LeftToRight; slider.navigation = new Navigation { mode = Navigation.Mode.None };
            return slider;
        }
        /// <summary>
        /// Fills the parent exactly.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Hides the root before the deferred Destroy and clears the state of both views, so
        /// Refresh, RefreshBatch and the checks in Tick find nothing to act on. The inventory
        /// button is left in place.
        /// </summary>
        internal void Close()
        {
            if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
            root = null; plan = null; deleteMode = false; batch = null; batchInventory = null; selected.Clear();
        }
        /// <summary>
        /// Also removes the inventory button, which Close keeps.
        /// </summary>
        public void Dispose() { Close(); if (inventoryButton) UnityEngine.Object.Destroy(inventoryButton); inventoryButton = null; }
    }
}
