/*
 * Each test builds a fresh Host, opens the inventory screen, picks stacks up with the cursor, runs
 * frames with keys held and presses buttons by name. It then checks the labels in the plug-in's
 * windows, the last hud message and the inventories. Preview is the shared way into the
 * single-stack window. The batch window is reached through the RecycleCore button or a Delete
 * press with nothing held. Plugin's settings are static, so a test that changes one sets it
 * through the same Plugin fields that the next Host's plug-in reads.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using RecycleCore.Example;
using ServerSync;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The game's singletons are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecycleCore.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Opens the inventory screen, on the player's inventory when chest is null, or else beside
        /// that chest. It then takes `amount` from the first stack of the prefab on the cursor and
        /// runs one frame with Delete held, which is what opens the preview window for the held
        /// stack.
        /// </summary>
        internal static void Preview(Host host, ItemDrop prefab, int amount = 1, Container chest = null)
        {
            var inventory = chest ? chest.GetInventory() : host.Player.GetInventory();
            host.Gui.Show(chest);
            host.PickUp(inventory, host.Stacks(inventory, prefab)[0], amount);
            host.Frame(KeyCode.Delete);
        }

        [Fact]
        public void LoadingBindsSyncsAndPatchesAndUnloadingUnpatchesAndSaves()
        {
            var host = new Host();
            // The defaults right after loading: full returns, deletion allowed, hotbar not
            // protected, nothing excluded, language following the game, and the button shown at
            // (-90, -28).
            Assert.Equal((1f, true, false, "", "Auto", true, new Vector2(-90, -28)), (Plugin.ReturnFraction.Value, Plugin.AllowDelete.Value, Plugin.ProtectHotbar.Value, Plugin.ExcludedItems.Value, Plugin.Language.Value, Plugin.ShowButton.Value, Plugin.ButtonPosition.Value));
            Assert.Equal(("Delete", "Delete + LeftControl"), (Plugin.RecycleKey.Value.ToString(), Plugin.ProtectionKey.Value.ToString()));
            // `sync` is a private field of the plug-in, so Traverse reads it.
            var sync = Traverse.Create(host.Plugin).Field<ConfigSync>("sync").Value;
            Assert.Equal("LockConfiguration", sync.LockingConfig.Key);
            // Only these four settings are marked for server sync, in this order. The language,
            // button and key settings stay local to each player.
            Assert.Equal(new[] { "ReturnResources", "AllowPermanentDeletion", "ProtectHotbar", "ExcludedPrefabs" }, sync.Entries.Where(e => e.SynchronizedConfig).Select(e => e.BaseConfig.Key));
            var hooked = new[] { "Show", "Hide", "Update" }.Select(name => AccessTools.Method(typeof(InventoryGui), name)).ToArray();
            Assert.All(hooked, method => Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(method).Owners));
            var path = host.Plugin.Config.ConfigFilePath;
            // The file is deleted before unloading, so its presence afterwards shows that Dispose
            // wrote the settings again.
            File.Delete(path);
            host.Dispose();
            // GetPatchInfo can give null once a method has no patches left, so an empty owner list
            // stands in for it.
            Assert.All(hooked, method => Assert.DoesNotContain(Plugin.Guid, Harmony.GetPatchInfo(method)?.Owners.ToArray() ?? new string[0]));
            // ReturnFraction is saved under the key ReturnResources, with its default of 1.
            Assert.Contains("ReturnResources = 1", File.ReadAllLines(path));
        }

        [Fact]
        public void InventoryButtonFollowsItsSettingsAndOpensTheBatchWindow()
        {
            using var host = new Host();
            host.Gui.Show(null);
            Assert.Equal(Plugin.ButtonPosition.Value, ((RectTransform)host.Find<Button>("RecycleCore").transform).anchoredPosition);
            Assert.True(host.Press("RecycleCore"));
            Assert.NotNull(host.Find<RectTransform>("BatchPanel"));
            Plugin.ShowButton.Value = false;
            host.Gui.Show(null);
            // Find also searches inactive objects. So null means the button no longer exists under
            // the loader or the screen, not merely that it is hidden.
            Assert.Null(host.Find<Button>("RecycleCore"));
        }

        [Fact]
        public void PreviewShowsTheRecipeReturnsForTheChosenAmount()
        {
            using var host = new Host();
            // The arrow recipe makes 20 per craft from 8 Wood and 2 Feathers. Taking all 50 gives
            // 2 batches: 40 consumed and 10 left over, so 16 Wood and 4 Feathers come back.
            Preview(host, host.Arrows, 50);
            Assert.Equal(new[] { "Wood", "Feathers" }, host.Texts("ResourceName"));
            Assert.Equal(new[] { "+16", "+4" }, host.Texts("ResourceAmount"));
            Assert.Equal("Consumed: 40 · left over: 10", host.Texts("Summary").Single());
            // The whole stack of 50 is already chosen, so More cannot be pressed.
            Assert.False(host.Press("More"));
            Assert.True(host.Press("Less"));
            // At 49 there are still 2 batches, so only the leftover drops to 9.
            Assert.Equal(new[] { "49", "Consumed: 40 · left over: 9" }, host.Texts("Amount").Concat(host.Texts("Summary")));
            host.Find<Slider>("QuantitySlider").value = 20;
            // Setting the slider to 20 leaves 1 batch, which halves the returns.
            Assert.Equal(new[] { "+8", "+2" }, host.Texts("ResourceAmount"));
            Assert.True(host.Press("More"));
            // At 21 there is still 1 batch: 20 consumed and 1 left over.
            Assert.Equal(new[] { "21", "Consumed: 20 · left over: 1" }, host.Texts("Amount").Concat(host.Texts("Summary")));
        }

        [Fact]
        public void ConfirmRecyclesTheStackIntoItsResources()
        {
            using var host = new Host();
            var inventory = host.Player.GetInventory();
            Preview(host, host.Club);
            // The club has quality 2, so its return is 6 Wood plus 3 per level above the first, 9
            // in all. That tops the 45-Wood stack up to 50 and puts the other 4 in a new stack.
            Assert.True(host.Press("Confirm"));
            Assert.Empty(host.Stacks(inventory, host.Club));
            Assert.Equal(new[] { 50, 4 }, host.Stacks(inventory, host.Wood).Select(i => i.m_stack));
            Assert.Equal("Recycled 1 × Club.", MessageHud.LastMessage);
            // No text is left under the loader, so the window closed after the action.
            Assert.Empty(host.Texts());
        }

        [Fact]
        public void DeletionRemovesTheStackWithoutReturnsAndCanBeSwitchedOff()
        {
            using var host = new Host();
            var inventory = host.Player.GetInventory();
            Preview(host, host.Hammer);
            Assert.True(host.Press("Delete"));
            // Pressing Delete switches the window to deletion, and the Receive label says so.
            Assert.Equal("Delete permanently", host.Texts("Receive").Single());
            Assert.True(host.Press("Confirm"));
            Assert.Empty(host.Stacks(inventory, host.Hammer));
            // The hammer's 3 Wood and 2 Stone are not returned when it is deleted.
            Assert.Equal(45, host.Stacks(inventory, host.Wood).Single().m_stack);
            Assert.Empty(host.Stacks(inventory, host.Stone));
            Assert.Equal("Deleted 1 × Hammer.", MessageHud.LastMessage);
            Plugin.AllowDelete.Value = false;
            Preview(host, host.Club);
            // With AllowDelete off, the Delete button is missing, inactive or not interactable.
            Assert.False(host.Press("Delete"));
        }

        [Fact]
        public void ProtectionShortcutProtectsTheHeldStack()
        {
            using var host = new Host();
            var inventory = host.Player.GetInventory();
            host.Gui.Show(null);
            host.PickUp(inventory, host.Stacks(inventory, host.Club)[0], 1);
            // Control held together with Delete toggles protection on the held stack instead of
            // opening the preview.
            host.Frame(KeyCode.LeftControl, KeyCode.Delete);
            Assert.Equal("Item protected.", MessageHud.LastMessage);
            Assert.Empty(host.Texts());
            Preview(host, host.Club);
            Assert.Equal("This item is protected.", host.Texts("Status").Single());
            // A protected stack can be neither recycled nor deleted from the preview.
            Assert.False(host.Press("Confirm"));
            Assert.False(host.Press("Delete"));
        }

        [Fact]
        public void BatchRecyclesTheSelectedStacksOfTheInventoryOrTheChest()
        {
            using var host = new Host();
            var inventory = host.Player.GetInventory();
            host.Gui.Show(null);
            // Delete with nothing on the cursor opens the batch window.
            host.Frame(KeyCode.Delete);
            // The player holds four stacks, yet there is no pressable SelectItem_3.
            Assert.False(host.Press("SelectItem_3"));
            Assert.True(host.Press("SelectAll"));
            Assert.True(host.Press("ClearSelection"));
            // With nothing selected, the batch cannot be confirmed.
            Assert.False(host.Press("BatchConfirm"));
            Assert.True(host.Press("SelectItem_0"));
            Assert.True(host.Press("SelectItem_1"));
            // Hammer (3 Wood, 2 Stone) plus the quality-2 club (9 Wood) gives 12 Wood and 2 Stone.
            Assert.Equal(new[] { "+12", "+2" }, host.Texts("RewardCount"));
            // The first press only arms the batch and asks for a second press. The second press
            // does the recycling.
            Assert.True(host.Press("BatchConfirm"));
            Assert.Equal("Press again to recycle 2 items. This can't be undone.", host.Texts("BatchStatus").Single());
            Assert.True(host.Press("BatchConfirm"));
            Assert.Equal("Recycled 2 stacks, 2 items.", MessageHud.LastMessage);
            // 5 of the 12 Wood fill the 45-stack at (2,1), and the other 7 take the freed cell
            // (0,0). The 2 Stone go to (1,0).
            Assert.Equal(new[] { "Inventory: Wood arrow ×50 (1,1), Wood ×50 (2,1), Wood ×7 (0,0), Stone ×2 (1,0)" }, new[] { Host.Describe(inventory) });

            var chest = host.Chest.GetInventory();
            host.Add(chest, host.Club, 1, 0, 0);
            host.Add(chest, host.Wood, 50, 1, 0);
            host.Gui.Show(host.Chest);
            Assert.True(host.Press("RecycleCore"));
            Assert.Equal("Resources go to the chest.", host.Texts("Destination").Single());
            Assert.True(host.Press("SelectAll"));
            Assert.True(host.Press("BatchConfirm"));
            Assert.True(host.Press("BatchConfirm"));
            // With a chest open, the club's 6 Wood cannot join the full 50-stack, so they take the
            // club's freed cell in the chest.
            Assert.Equal("Chest: Wood ×50 (1,0), Wood ×6 (0,0)", Host.Describe(chest));
            // The player's two Wood stacks from the first half are untouched, so nothing from the
            // chest went to the player.
            Assert.Equal(2, host.Stacks(inventory, host.Wood).Length);
        }

        [Fact]
        public void WindowsRefuseStaleOrLostSourcesAndCloseWithTheInventory()
        {
            using var host = new Host();
            var inventory = host.Player.GetInventory();
            Preview(host, host.Club);
            // Changing a different stack is enough for Confirm to refuse, so the check covers the
            // whole inventory and not only the previewed stack.
            host.Stacks(inventory, host.Arrows)[0].m_stack--;
            Assert.True(host.Press("Confirm"));
            Assert.Equal("The inventory changed; nothing was done.", MessageHud.LastMessage);
            Assert.Single(host.Stacks(inventory, host.Club));

            var lost = new GameObject("Chest").AddComponent<Container>();
            host.Add(lost.GetInventory(), host.Club, 1, 0, 0);
            Preview(host, host.Club, 1, lost);
            // The window's container is destroyed while the window is open. The next frame closes
            // the window and reports it.
            Object.Destroy(lost.gameObject);
            host.Frame();
            Assert.Equal("The inventory is no longer available.", MessageHud.LastMessage);
            Assert.Empty(host.Texts());
            host.Gui.Show(host.Chest);
            Assert.True(host.Press("RecycleCore"));
            Object.Destroy(host.Chest.gameObject);
            // A destroyed chest behind the open batch window closes it within four frames.
            for (int frame = 0; frame < 4; frame++) host.Frame();
            Assert.Empty(host.Texts());

            Preview(host, host.Club);
            // Escape closes the plug-in's window but leaves the inventory screen open.
            host.Frame(KeyCode.Escape);
            Assert.Empty(host.Texts());
            Assert.True(InventoryGui.IsVisible());
            Preview(host, host.Club);
            host.Gui.Hide();
            Assert.Empty(host.Texts());

            host.Gui.Show(null);
            // Setting the craft timer to 0 counts as crafting in progress, so the preview is
            // refused with a message and no window opens.
            host.StartCrafting();
            Preview(host, host.Club);
            Assert.Equal("Wait until crafting is finished.", MessageHud.LastMessage);
            Assert.Empty(host.Texts());
        }

        [Fact]
        public void TextsFollowTheLanguageSetting()
        {
            using var host = new Host();
            // An explicit language setting overrides the game's language.
            Plugin.Language.Value = "Russian";
            Preview(host, host.Club);
            Assert.Equal("ПЕРЕРАБОТКА", host.Texts("Title").Single());
            host.Frame(KeyCode.Escape);
            // With Auto, the plug-in follows the language that the game's Localization has set.
            Plugin.Language.Value = "Auto";
            Localization.instance.SetLanguage("Russian");
            Preview(host, host.Club);
            Assert.Equal("ПЕРЕРАБОТКА", host.Texts("Title").Single());
        }
    }
}
