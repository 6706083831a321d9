/*
 * Checks the rules below the windows by calling the plug-in's static helpers directly. These are
 * RecycleMath for the counting, Recycling and BatchRecycling for blocking, planning and executing,
 * and SourceAccess for which inventories may be used. Each test after the first builds a Host only
 * for its world and items. Plans are always made before Execute, and a failed plan leaves the
 * inventory exactly as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RecycleCore.Example;
using UnityEngine;
using Xunit;

namespace RecycleCore.Tests
{
    public class RuleTests
    {
        [Fact]
        public void RecycleMathCountsBatchesLevelsAndLimits()
        {
            // 50 items at 20 per batch give 40 consumed, 10 left over and 2 batches.
            Assert.Equal((40, 10, 2), RecycleMath.Batches(50, 20));
            // The amounts 6 and 3 sum to 9, so 2 gives 18. At half the fraction, 1 gives 4 where
            // the exact value would be 4.5.
            Assert.Equal(18, RecycleMath.Returned(new[] { 6, 3 }, 2, 1f));
            Assert.Equal(4, RecycleMath.Returned(new[] { 6, 3 }, 1, 0.5f));
            // Large amounts throw instead of overflowing.
            Assert.Throws<ArgumentOutOfRangeException>(() => RecycleMath.Returned(new[] { 500_001 }, 2, 1f));
            // A zero stack, a zero batch size, a NaN fraction or a negative amount each throw
            // ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => RecycleMath.Batches(0, 20));
            Assert.Throws<ArgumentOutOfRangeException>(() => RecycleMath.Batches(5, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => RecycleMath.Returned(new[] { 1 }, 1, float.NaN));
            Assert.Throws<ArgumentOutOfRangeException>(() => RecycleMath.Returned(new[] { -1 }, 1, 1f));
        }

        [Fact]
        public void BlockReasonGuardsProtectedEquippedQuestHotbarAndExcludedItems()
        {
            using var host = new Host();
            var inventory = host.Player.GetInventory();
            var hammer = host.Stacks(inventory, host.Hammer)[0];
            var club = host.Stacks(inventory, host.Club)[0];
            // An empty string means nothing blocks the stack.
            Assert.Equal("", Recycling.BlockReason(club));
            // The protection mark is the ProtectionKey entry in the item's custom data.
            club.m_customData[Recycling.ProtectionKey] = "1";
            Assert.Equal(Text.Get("protected"), Recycling.BlockReason(club));
            club.m_customData.Clear();
            club.m_equipped = true;
            Assert.Equal(Text.Get("equipped"), Recycling.BlockReason(club));
            club.m_equipped = false;
            club.m_shared.m_questItem = true;
            Assert.Equal(Text.Get("quest"), Recycling.BlockReason(club));
            club.m_shared.m_questItem = false;

            Assert.Equal("", Recycling.BlockReason(hammer));
            Plugin.ProtectHotbar.Value = true;
            // With ProtectHotbar on, only the hammer in row 0 is blocked. Passing false as the
            // second argument skips that rule.
            Assert.Equal(new[] { Text.Get("hotbar"), "", "" }, new[] { Recycling.BlockReason(hammer), Recycling.BlockReason(hammer, false), Recycling.BlockReason(club) });
            // Spaces around an entry don't stop the match, and other entries such as Axe don't
            // matter.
            Plugin.ExcludedItems.Value = " club , Axe";
            Assert.Equal(Text.Get("blocked"), Recycling.BlockReason(club));
            // The item's own name token also matches.
            Plugin.ExcludedItems.Value = "$item_club";
            Assert.Equal(Text.Get("blocked"), Recycling.BlockReason(club));
        }

        [Fact]
        public void ReturnsUseTheFreedCellAndThoseThatDoNotFitChangeNothing()
        {
            using var host = new Host();
            var inventory = host.Player.GetInventory();
            host.Stacks(inventory, host.Wood)[0].m_stack = 50;
            // Fills every empty cell of the 8×4 grid with full Stone stacks, so the inventory
            // holds 32 stacks and Wood is full at 50.
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 8; x++)
                    if (!inventory.GetAllItems().Any(i => i.m_gridPos == new Vector2i(x, y))) host.Add(inventory, host.Stone, 50, x, y);
            var club = host.Stacks(inventory, host.Club)[0];
            // The club's 9 Wood cannot join the full stack, so they take the club's freed cell
            // (0,1).
            Assert.True(Recycling.Execute(Recycling.Plan(inventory, club, 1), false, out _));
            Assert.Equal(new Vector2i(0, 1), host.Stacks(inventory, host.Wood).Single(i => i.m_stack == 9).m_gridPos);

            var arrows = host.Stacks(inventory, host.Arrows)[0];
            // 50 arrows give 2 batches: 16 Wood fits on the stack of 9, but the 4 Feathers need a
            // new cell. The 10 arrows left over still hold (1,1), so no cell is freed.
            var plan = Recycling.Plan(inventory, arrows, 50);
            Assert.Equal(Text.Get("no_space"), plan.Unavailable);
            Assert.False(Recycling.Execute(plan, false, out var message));
            var batch = BatchRecycling.Plan(inventory, new HashSet<ItemDrop.ItemData> { arrows });
            Assert.Equal(Text.Get("no_space"), batch.Blocked);
            Assert.False(BatchRecycling.Execute(batch, out var batchMessage));
            Assert.Equal(new[] { Text.Get("no_space"), Text.Get("no_space") }, new[] { message, batchMessage });
            // Both refusals change nothing: the arrows stay at 50 and the count stays at 32.
            Assert.Equal(50, arrows.m_stack);
            Assert.Equal(32, inventory.GetAllItems().Count);
        }

        [Fact]
        public void InventoriesOtherThanThePlayersOrTheOpenChestAreRefused()
        {
            using var host = new Host();
            var chest = host.Chest.GetInventory();
            var club = host.Add(chest, host.Club, 1, 0, 0);
            host.Gui.Show(null);
            // The chest is not open, so Delete on a stack held from it only shows a message.
            host.PickUp(chest, club, 1);
            host.Frame(KeyCode.Delete);
            Assert.Equal(Text.Get("own_inventory"), MessageHud.LastMessage);
            Assert.Empty(host.Texts());
            Assert.False(Recycling.ToggleProtection(chest, club));
            // Planning directly on an inventory that may not be used throws rather than returning
            // a refusal.
            Assert.Throws<InvalidOperationException>(() => Recycling.Plan(chest, club, 1));
            host.Gui.Show(host.Chest);
            // Once the chest is open beside the inventory, its inventory may be used.
            Assert.True(SourceAccess.CanUse(chest));
        }
    }
}
