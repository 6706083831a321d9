/*
 * Computes, checks and applies the recycling of inventory stacks back into their recipe
 * ingredients. Recycling.Plan reads an item's recipe, uses RecycleMath to count whole batches and
 * the rounded-down return of each ingredient across every quality level, and records why recycling
 * is blocked or unavailable; BatchRecycling.Plan does the same for a set of stacks and merges
 * their returns. Each plan captures an InventorySnapshot. Execution plans again, compares the
 * result with the previewed plan, and then lets InventoryTransaction simulate the changes on stack
 * counts and free cells before Commit writes them after checking the snapshot once more.
 * Protection flags live in each item's custom data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RecycleCore
{
    internal static class RecycleMath
    {
        internal const int MaximumReturn = 1_000_000;
        /// <summary>
        /// Splits a requested count into whole recipe batches. For example, 7 requested with a
        /// recipe yielding 3 gives 2 batches, 6 consumed and 1 remaining. An input below 1 throws.
        /// </summary>
        internal static (int Consumed, int Remaining, int Batches) Batches(int requested, int recipeAmount)
        {
            if (requested < 1 || recipeAmount < 1) throw new ArgumentOutOfRangeException();
            int batches = requested / recipeAmount;
            return (checked(batches * recipeAmount), requested % recipeAmount, batches);
        }

        /// <summary>
        /// Sums every cost entry into one per-batch cost, multiplies it by the batches and the
        /// fraction in decimal, and rounds down. For example, costs of 5 and 3 (quality 1 and 2)
        /// give 8 per batch, so 2 batches at 0.5 return floor(8 × 2 × 0.5) = 8. Negative batches or
        /// costs, a NaN, infinite or out-of-range fraction, or a result above MaximumReturn throw.
        /// </summary>
        internal static int Returned(IEnumerable<int> costsByQuality, int batches, float fraction)
        {
            if (batches < 0 || float.IsNaN(fraction) || float.IsInfinity(fraction) || fraction < 0 || fraction > 1) throw new ArgumentOutOfRangeException();
            long costPerBatch = 0;
            foreach (int cost in costsByQuality)
            {
                if (cost < 0) throw new ArgumentOutOfRangeException(nameof(costsByQuality));
                costPerBatch = checked(costPerBatch + cost);
            }
            decimal result = Math.Floor(costPerBatch * (decimal)batches * (decimal)fraction);
            if (result > MaximumReturn) throw new ArgumentOutOfRangeException(nameof(costsByQuality), "Recipe exceeds the safety limit.");
            return (int)result;
        }
    }

    /// <summary>
    /// One ingredient to give back: a template item, which is cloned when placed and never added
    /// itself, and the count.
    /// </summary>
    internal sealed class ReturnItem
    {
        internal ItemDrop.ItemData Template;
        internal int Amount;
    }

    /// <summary>
    /// Blocked holds a reason the item may not be touched at all, which also stops deletion;
    /// Unavailable holds a reason recycling cannot produce anything. An empty string means no
    /// reason. CanRecycle also needs at least one consumed item and one return.
    /// </summary>
    internal sealed class RecyclePlan
    {
        internal ItemDrop.ItemData Item;
        internal Inventory Inventory;
        internal InventorySnapshot Snapshot;
        internal int Requested, Consumed, Remaining;
        internal float Rate;
        internal string Blocked = "", Unavailable = "";
        internal readonly List<ReturnItem> Returns = new List<ReturnItem>();
        internal bool CanRecycle => Blocked.Length == 0 && Unavailable.Length == 0 && Consumed > 0 && Returns.Count > 0;
    }

    internal static class Recycling
    {
        /// <summary>
        /// Custom data key under which the value "1" marks a stack as protected; any other value,
        /// or a missing key, counts as unprotected.
        /// </summary>
        internal const string ProtectionKey = "Lanlavia.RecycleCore.Protected";
        /// <summary>
        /// If the m_questItem field is not found, QuestField is null and the quest check is
        /// skipped.
        /// </summary>
        private static readonly FieldInfo QuestField = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_questItem");
        private static readonly MethodInfo ChangedMethod = AccessTools.Method(typeof(Inventory), "Changed");

        internal static bool IsProtected(ItemDrop.ItemData item) => item.m_customData != null && item.m_customData.TryGetValue(ProtectionKey, out string value) && value == "1";

        /// <summary>
        /// Returns the new state, or false without any change when the inventory is not usable or
        /// no longer holds the item. It creates the custom data dictionary if it is absent and
        /// notifies the inventory so listeners see the change.
        /// </summary>
        internal static bool ToggleProtection(Inventory inventory, ItemDrop.ItemData item)
        {
            if (!SourceAccess.CanUse(inventory) || !inventory.ContainsItem(item)) return false;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            bool enabled = !IsProtected(item);
            if (enabled) item.m_customData[ProtectionKey] = "1";
            else item.m_customData.Remove(ProtectionKey);
            Notify(inventory);
            return enabled;
        }

        /// <summary>
        /// Returns the first matching reason, in this order: manual protection, equipped, quest
        /// item, first row (only for the player's inventory with ProtectHotbar on), then the
        /// excluded list. Excluded entries are trimmed, blanks are ignored, and an entry matches
        /// the drop prefab name ignoring case or the shared item name exactly. An empty result
        /// means the item is allowed.
        /// </summary>
        internal static string BlockReason(ItemDrop.ItemData item, bool playerInventory = true)
        {
            if (IsProtected(item)) return Text.Get("protected");
            if (item.m_equipped) return Text.Get("equipped");
            if (QuestField?.GetValue(item.m_shared) is true) return Text.Get("quest");
            if (playerInventory && Plugin.ProtectHotbar.Value && item.m_gridPos.y == 0) return Text.Get("hotbar");
            string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
            if (Plugin.ExcludedItems.Value.Split(',').Select(x => x.Trim()).Any(x => x.Length > 0 && (x.Equals(prefab, StringComparison.OrdinalIgnoreCase) || x == item.m_shared.m_name))) return Text.Get("blocked");
            return "";
        }

        /// <summary>
        /// Throws a stale error when the item or the amount no longer fits the inventory; otherwise
        /// it returns a plan, with Unavailable set at the first recipe check that fails. A blocked
        /// item still gets its returns computed, but the space check is skipped for it. Passing
        /// checkSpace as false lets batch planning check space once for all stacks together.
        /// </summary>
        internal static RecyclePlan Plan(Inventory inventory, ItemDrop.ItemData item, int requested, bool checkSpace = true)
        {
            if (!SourceAccess.CanUse(inventory) || !inventory.ContainsItem(item) || requested < 1 || requested > item.m_stack)
                throw new InvalidOperationException(Text.Get("stale"));
            // The hotbar rule is applied only when the item sits in the local player's own
            // inventory.
            var plan = new RecyclePlan
            {
                Item = item,
                Inventory = inventory,
                Requested = requested,
                Rate = Plugin.ReturnFraction.Value,
                Snapshot = new InventorySnapshot(inventory),
                Blocked = BlockReason(item, inventory == Player.m_localPlayer.GetInventory())
            };
            var recipe = ObjectDB.instance ? ObjectDB.instance.GetRecipe(item) : null;
            if (!recipe || recipe.m_amount <= 0 || recipe.m_resources == null || recipe.m_resources.Length == 0) { plan.Unavailable = Text.Get("no_recipe"); return plan; }
            // Recipes satisfied by any one of their ingredients are refused, because it would be
            // unclear which ingredient to return.
            if (recipe.m_requireOnlyOneIngredient) { plan.Unavailable = Text.Get("ambiguous"); return plan; }
            var batches = RecycleMath.Batches(requested, recipe.m_amount);
            plan.Consumed = batches.Consumed;
            plan.Remaining = batches.Remaining;
            // Fewer items than one recipe batch, such as 2 of a recipe yielding 3, leave Consumed
            // at 0 and mark the plan unavailable.
            if (batches.Batches == 0) { plan.Unavailable = Text.Get("small_batch", recipe.m_amount); return plan; }
            if (item.m_quality < 1 || item.m_quality > 100) throw new InvalidOperationException("Invalid item quality.");
            // Requirements are grouped by resource item, so repeated entries for one ingredient
            // are summed. For each entry, the cost of every quality level from 1 up to the item's
            // quality is added, so upgrade costs are returned too.
            foreach (var group in recipe.m_resources.GroupBy(r => r.m_resItem))
            {
                if (!group.Key) throw new InvalidOperationException("Recipe contains a missing resource.");
                var costPerQuality = new List<int>();
                foreach (var requirement in group) { for (var quality = 1; quality <= item.m_quality; quality++) costPerQuality.Add(requirement.GetAmount(quality)); }
                int amount = RecycleMath.Returned(costPerQuality, batches.Batches, plan.Rate);
                // Ingredients whose return rounds down to zero are left out of the plan.
                if (amount == 0) continue;
                // The return template is a clone of the resource's item data, tied to its prefab
                // and carrying the source item's cheated flag.
                var clone = Clone(group.Key.m_itemData);
                clone.m_dropPrefab = group.Key.gameObject;
                clone.m_cheated = item.m_cheated;
                if (clone.m_shared.m_maxStackSize < 1) throw new InvalidOperationException("Invalid resource stack size.");
                plan.Returns.Add(new ReturnItem { Template = clone, Amount = amount });
            }
            // Space is tested only for unblocked plans with returns, by simulating the full
            // transaction.
            if (plan.Returns.Count == 0) plan.Unavailable = Text.Get("zero_return");
            else if (checkSpace && plan.Blocked.Length == 0 && !InventoryTransaction.TryPrepare(plan, false, out _)) plan.Unavailable = Text.Get("no_space");
            return plan;
        }

        /// <summary>
        /// Refuses if the inventory changed since the preview, then plans again from the live
        /// state. Deletion needs AllowDelete and skips comparing returns. Recycling requires the
        /// new plan to match the old one in rate, consumed count and each return's amount, prefab,
        /// quality and variant, so a settings or recipe change after the preview ends in the stale
        /// message instead of different results.
        /// </summary>
        internal static bool Execute(RecyclePlan original, bool delete, out string message)
        {
            message = Text.Get("stale");
            if (!original.Snapshot.Matches(original.Inventory) || Player.m_localPlayer == null || !SourceAccess.CanUse(original.Inventory)) return false;
            RecyclePlan plan = Plan(original.Inventory, original.Item, original.Requested, true);
            if (plan.Blocked.Length > 0) { message = plan.Blocked; return false; }
            if (delete)
            {
                if (!Plugin.AllowDelete.Value) return false;
            }
            else
            {
                if (!plan.CanRecycle) { message = plan.Unavailable; return false; }
                if (plan.Rate != original.Rate || plan.Consumed != original.Consumed || plan.Returns.Count != original.Returns.Count) return false;
                for (int i = 0; i < plan.Returns.Count; i++)
                    if (plan.Returns[i].Amount != original.Returns[i].Amount || plan.Returns[i].Template.m_dropPrefab != original.Returns[i].Template.m_dropPrefab || plan.Returns[i].Template.m_quality != original.Returns[i].Template.m_quality || plan.Returns[i].Template.m_variant != original.Returns[i].Template.m_variant) return false;
            }
            if (!InventoryTransaction.TryPrepare(plan, delete, out var transaction)) { message = Text.Get("no_space"); return false; }
            // Usable access is checked again just before Commit, which compares against the fresh
            // plan's snapshot.
            if (!SourceAccess.CanUse(original.Inventory) || !transaction.Commit()) return false;
            // A deletion reports the requested count; a recycle reports the consumed count.
            message = Text.Get(delete ? "deleted" : "done", delete ? plan.Requested : plan.Consumed, Text.Item(plan.Item));
            return true;
        }

        /// <summary>
        /// Gives the copy its own custom data dictionary, empty when the source has none, so edits
        /// to one dictionary do not reach the other.
        /// </summary>
        internal static ItemDrop.ItemData Clone(ItemDrop.ItemData item)
        {
            var clone = item.Clone();
            clone.m_customData = item.m_customData == null ? new Dictionary<string, string>() : new Dictionary<string, string>(item.m_customData);
            return clone;
        }

        /// <summary>
        /// Calls Inventory.Changed through reflection, passing each parameter's default value or
        /// false. An exception from a listener is logged rather than rethrown, because the item
        /// changes are already applied.
        /// </summary>
        internal static void Notify(Inventory inventory)
        {
            object[] args = ChangedMethod.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue : false).ToArray();
            try { ChangedMethod.Invoke(inventory, args); }
            catch (Exception exception) { Plugin.Log.LogError("Inventory committed, but a change subscriber failed: " + exception); }
        }
    }

    /// <summary>
    /// Records the inventory's dimensions and, for every item in list order, the live reference
    /// together with a clone of its state at capture time.
    /// </summary>
    internal sealed class InventorySnapshot
    {
        private readonly int width, height;
        private readonly List<(ItemDrop.ItemData Live, ItemDrop.ItemData State)> items;

        internal InventorySnapshot(Inventory inventory)
        {
            width = inventory.GetWidth(); height = inventory.GetHeight();
            items = inventory.GetAllItems().Select(i => (i, Recycling.Clone(i))).ToList();
        }

        /// <summary>
        /// Matches only if the size and item count are equal, the same objects sit in the same
        /// order, and each live item still matches its captured clone; any move, stack change,
        /// added or removed item makes it fail.
        /// </summary>
        internal bool Matches(Inventory inventory)
        {
            var current = inventory.GetAllItems();
            if (inventory.GetWidth() != width || inventory.GetHeight() != height || current.Count != items.Count) return false;
            for (int i = 0; i < items.Count; i++)
                if (!ReferenceEquals(current[i], items[i].Live) || !Same(items[i].Live, items[i].State)) return false;
            return true;
        }

        /// <summary>
        /// Shared data is compared by reference. Custom data counts as equal when both hold the
        /// same pairs, and a null dictionary equals an empty one.
        /// </summary>
        private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (a.m_stack != b.m_stack || a.m_quality != b.m_quality || a.m_variant != b.m_variant || !a.m_durability.Equals(b.m_durability) || a.m_gridPos != b.m_gridPos || a.m_equipped != b.m_equipped || a.m_dropPrefab != b.m_dropPrefab || !ReferenceEquals(a.m_shared, b.m_shared) || a.m_crafterID != b.m_crafterID || a.m_crafterName != b.m_crafterName || a.m_worldLevel != b.m_worldLevel || a.m_cheated != b.m_cheated) return false;
            if ((a.m_customData?.Count ?? 0) != (b.m_customData?.Count ?? 0)) return false;
            return a.m_customData == null || a.m_customData.All(pair => b.m_customData != null && b.m_customData.TryGetValue(pair.Key, out string value) && value == pair.Value);
        }
    }

    internal static class SourceAccess
    {
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        internal static Container OpenContainer => InventoryGui.instance ? CurrentContainer(InventoryGui.instance) : null;

        /// <summary>
        /// True only for the local player's inventory or for the inventory of the container
        /// currently open in InventoryGui.
        /// </summary>
        internal static bool CanUse(Inventory inventory)
        {
            if (inventory == null || Player.m_localPlayer == null) return false;
            var container = OpenContainer;
            return inventory == Player.m_localPlayer.GetInventory() || container && inventory == container.GetInventory();
        }
    }

    /// <summary>
    /// Holds precomputed stack deltas and new stacks; the inventory is not touched until Commit.
    /// </summary>
    internal sealed class InventoryTransaction
    {
        private readonly Inventory inventory;
        private readonly InventorySnapshot snapshot;
        private readonly List<(ItemDrop.ItemData Stack, int Amount)> changes = new List<(ItemDrop.ItemData, int)>();
        private readonly List<(ItemDrop.ItemData Template, Vector2i Cell, int Amount)> added = new List<(ItemDrop.ItemData, Vector2i, int)>();

        private InventoryTransaction(Inventory inventory, InventorySnapshot snapshot) { this.inventory = inventory; this.snapshot = snapshot; }

        /// <summary>
        /// The single-item form takes Requested with no returns when deleting, and Consumed with
        /// the plan's returns otherwise.
        /// </summary>
        internal static bool TryPrepare(RecyclePlan plan, bool delete, out InventoryTransaction transaction) =>
            TryPrepare(plan.Inventory, plan.Snapshot, new[] { (plan.Item, delete ? plan.Requested : plan.Consumed) }, delete ? new List<ReturnItem>() : plan.Returns, out transaction);

        /// <summary>
        /// Simulates the change on a copy of the stack counts and, for each return, first tops up
        /// matching stacks (same name, quality and world level) to the max stack size, then fills
        /// free cells row by row from the top-left. For example, 25 returned with a max of 50 and
        /// an existing stack of 40 adds 10 there and places 15 in the first free cell. Returns
        /// false if any amount cannot be placed.
        /// </summary>
        internal static bool TryPrepare(Inventory inventory, InventorySnapshot snapshot, IEnumerable<(ItemDrop.ItemData Item, int Amount)> taken, List<ReturnItem> returns, out InventoryTransaction transaction)
        {
            transaction = new InventoryTransaction(inventory, snapshot);
            var stacks = inventory.GetAllItems().ToDictionary(i => i, i => i.m_stack);
            foreach (var (item, amount) in taken) { stacks[item] -= amount; transaction.changes.Add((item, -amount)); }
            // Cells of stacks taken down to zero count as free, so a fully consumed stack's cell
            // can receive returns.
            var used = new HashSet<Vector2i>(stacks.Where(s => s.Value > 0).Select(s => s.Key.m_gridPos));
            foreach (var returned in returns)
            {
                var template = returned.Template;
                int left = returned.Amount, max = template.m_shared.m_maxStackSize;
                foreach (var stack in stacks.Keys.Where(i => stacks[i] > 0 && i.m_shared.m_name == template.m_shared.m_name && i.m_quality == template.m_quality && i.m_worldLevel == template.m_worldLevel).ToList())
                {
                    int amount = Math.Min(left, max - stacks[stack]);
                    if (amount <= 0) continue;
                    stacks[stack] += amount; left -= amount; transaction.changes.Add((stack, amount));
                }
                for (int y = 0; y < inventory.GetHeight() && left > 0; y++)
                    for (int x = 0; x < inventory.GetWidth() && left > 0; x++)
                    {
                        // HashSet.Add returns false for an occupied cell; claiming the cell here
                        // keeps later returns out of it.
                        if (!used.Add(new Vector2i(x, y))) continue;
                        int amount = Math.Min(left, max);
                        left -= amount; transaction.added.Add((template, new Vector2i(x, y), amount));
                    }
                if (left > 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Refuses if the inventory no longer matches the snapshot. It then edits the list returned
        /// by GetAllItems in place: applies the deltas, removes stacks at zero or below, and adds a
        /// fresh clone of each template at its planned cell before notifying.
        /// </summary>
        internal bool Commit()
        {
            if (!snapshot.Matches(inventory)) return false;
            var items = inventory.GetAllItems();
            foreach (var (stack, amount) in changes) stack.m_stack += amount;
            items.RemoveAll(i => i.m_stack <= 0);
            foreach (var (template, cell, amount) in added)
            {
                var stack = Recycling.Clone(template);
                stack.m_stack = amount; stack.m_gridPos = cell;
                items.Add(stack);
            }
            Recycling.Notify(inventory);
            return true;
        }
    }

    /// <summary>
    /// Blocked holds the reason from a failing stack or a lack of space; returns are merged per
    /// prefab across all selected stacks.
    /// </summary>
    internal sealed class BatchPlan
    {
        internal Inventory Inventory;
        internal InventorySnapshot Snapshot;
        internal int Consumed, Remaining;
        internal string Blocked = "";
        internal readonly List<RecyclePlan> Items = new List<RecyclePlan>();
        internal readonly List<ReturnItem> Returns = new List<ReturnItem>();
        internal bool CanRecycle => Blocked.Length == 0 && Items.Count > 0 && Returns.Count > 0;
    }

    internal static class BatchRecycling
    {
        /// <summary>
        /// Walks the selected items in inventory order, plans each whole stack without its own
        /// space check, and sums the consumed and remaining counts. A stack that cannot be recycled
        /// sets Blocked, and a later one overwrites an earlier reason. Space is checked once for
        /// the combined transaction.
        /// </summary>
        internal static BatchPlan Plan(Inventory inventory, HashSet<ItemDrop.ItemData> selected)
        {
            var batch = new BatchPlan { Inventory = inventory, Snapshot = new InventorySnapshot(inventory) };
            foreach (var item in inventory.GetAllItems().Where(selected.Contains).ToList())
            {
                var plan = Recycling.Plan(inventory, item, item.m_stack, false);
                if (!plan.CanRecycle) batch.Blocked = plan.Blocked.Length > 0 ? plan.Blocked : plan.Unavailable;
                batch.Items.Add(plan); batch.Consumed += plan.Consumed; batch.Remaining += plan.Remaining;
                foreach (var returned in plan.Returns)
                {
                    // Returns with the same drop prefab merge into one entry that keeps the first
                    // template.
                    var same = batch.Returns.FirstOrDefault(r => r.Template.m_dropPrefab == returned.Template.m_dropPrefab);
                    if (same != null) same.Amount += returned.Amount;
                    else batch.Returns.Add(new ReturnItem { Template = returned.Template, Amount = returned.Amount });
                }
            }
            if (batch.CanRecycle && !Prepare(batch, out _)) batch.Blocked = Text.Get("no_space");
            return batch;
        }

        /// <summary>
        /// Requires an unchanged snapshot and a usable inventory, rebuilds the plan from the same
        /// items, and proceeds only if the item count, the consumed total and each merged return's
        /// amount and prefab match the preview.
        /// </summary>
        internal static bool Execute(BatchPlan original, out string message)
        {
            message = Text.Get("stale");
            if (!original.Snapshot.Matches(original.Inventory) || !SourceAccess.CanUse(original.Inventory)) return false;
            var plan = Plan(original.Inventory, new HashSet<ItemDrop.ItemData>(original.Items.Select(p => p.Item)));
            if (plan.Blocked.Length > 0) { message = plan.Blocked; return false; }
            if (!plan.CanRecycle || plan.Items.Count != original.Items.Count || plan.Consumed != original.Consumed || plan.Returns.Count != original.Returns.Count) return false;
            for (int i = 0; i < plan.Returns.Count; i++)
                if (plan.Returns[i].Amount != original.Returns[i].Amount || plan.Returns[i].Template.m_dropPrefab != original.Returns[i].Template.m_dropPrefab) return false;
            if (!Prepare(plan, out var transaction) || !transaction.Commit()) return false;
            message = Text.Get("batch_done", plan.Items.Count, plan.Consumed);
            return true;
        }

        /// <summary>
        /// Takes each stack's Consumed amount rather than its full stack, so remainders below one
        /// batch stay in place.
        /// </summary>
        private static bool Prepare(BatchPlan batch, out InventoryTransaction transaction) =>
            InventoryTransaction.TryPrepare(batch.Inventory, batch.Snapshot, batch.Items.Select(p => (p.Item, p.Consumed)), batch.Returns, out transaction);
    }
}
