/*
 * Adds a recycling preview window to the game's inventory screen, driven by BepInEx settings and
 * Harmony patches. Awake binds local and server-synchronized settings, creates the window and
 * patches InventoryGui: showing the inventory adds a button, hiding it closes the window, and the
 * game's own inventory update is skipped while the window is open. Each frame, Update reads two
 * shortcuts for the item held on the inventory cursor: one toggles protection and the other builds
 * a plan and opens a preview. The window calls back into Execute or ExecuteBatch, which close it
 * and hand the plan to the recycling code, guarded by a shared executing flag.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace RecycleCore
{
    /// <summary>
    /// Reflection handles for private InventoryGui fields, so the cursor's held item, its source
    /// inventory, the held amount and the craft timer can be read without patching.
    /// </summary>
    internal static class InventoryAccess
    {
        internal static readonly AccessTools.FieldRef<InventoryGui, RectTransform> PlayerRoot = AccessTools.FieldRefAccess<InventoryGui, RectTransform>("m_player");
        internal static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        internal static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        internal static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount = AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
        internal static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer = AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
        private static readonly MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });

        /// <summary>
        /// Calling SetupDragItem with a null item, a null inventory and a zero amount releases
        /// whatever the cursor is holding.
        /// </summary>
        internal static void ClearDrag(InventoryGui gui) => SetupDrag.Invoke(gui, new object[] { null, null, 0 });
    }

    [HarmonyPatch]
    internal static class InventoryHooks
    {
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show)), HarmonyPostfix]
        static void Show(InventoryGui __instance)
        {
            // Errors are caught and logged as a warning so that a failure to place the button does
            // not break opening the inventory; the shortcut path in Plugin.Update still works.
            try { Plugin.Instance?.OnInventoryShown(__instance); }
            catch (Exception exception) { Plugin.Log.LogWarning("Inventory button unavailable; use the preview shortcut. " + exception.Message); }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide)), HarmonyPostfix]
        static void Hide() => Plugin.Instance?.CloseWindow();

        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so the game's own
        /// InventoryGui.Update does not run while the modal window is open.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Update"), HarmonyPrefix]
        static bool Update() => Plugin.Instance == null || !Plugin.Instance.ModalOpen;
    }

    [BepInPlugin(Guid, Name, Version), BepInIncompatibility("IxriNor.RecyclePlus")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "Lanlavia.RecycleCore";
        public const string Name = "RecycleCore";
        public const string Version = "1.1.0";
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigEntry<float> ReturnFraction;
        internal static ConfigEntry<bool> AllowDelete, ProtectHotbar, ShowButton;
        internal static ConfigEntry<string> ExcludedItems, Language;
        internal static ConfigEntry<KeyboardShortcut> RecycleKey, ProtectionKey;
        internal static ConfigEntry<Vector2> ButtonPosition;
        private Harmony harmony;
        private RecycleWindow window;
        private ConfigSync sync;
        /// <summary>
        /// True only while Execute or ExecuteBatch is running; it blocks re-entry and new previews
        /// during that time.
        /// </summary>
        private bool executing;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            // ConfigSync must exist before any Synced call, because Synced registers each entry
            // with it. Both version fields are set to Version, so the version check requires an
            // exact match.
            sync = new ConfigSync(Guid) { DisplayName = Name, CurrentVersion = Version, MinimumRequiredVersion = Version };
            var serverLock = Config.Bind("Server", "LockConfiguration", true, "Only server admins may change synchronized settings.");
            // While this locking entry is on, only server admins may change the synchronized
            // entries.
            sync.AddLockingConfigEntry(serverLock);
            // The acceptable range keeps the fraction between 0 and 1; RecycleMath.Returned also
            // rejects values outside that range.
            ReturnFraction = Synced("Recycling", "ReturnResources", 1f, new ConfigDescription("Fraction returned, 0 to 1. Rounded down per selected stack, including its complete batches and upgrade levels.", new AcceptableValueRange<float>(0, 1)));
            AllowDelete = Synced("Recycling", "AllowPermanentDeletion", true, new ConfigDescription("Allow explicit permanent deletion after a separate confirmation."));
            ProtectHotbar = Synced("Protection", "ProtectHotbar", false, new ConfigDescription("Protect every item in the first inventory row. Equipped and manually protected items are always protected."));
            ExcludedItems = Synced("Protection", "ExcludedPrefabs", "", new ConfigDescription("Comma-separated prefab names excluded from recycling AND deletion."));
            // Language, shortcuts and button placement are bound with Config.Bind directly, so
            // they stay per client and are not synchronized.
            Language = Config.Bind("Interface", "Language", "Auto", new ConfigDescription("Auto follows the game language; English and Russian are available.", new AcceptableValueList<string>("Auto", "English", "Russian")));
            RecycleKey = Config.Bind("Interface", "PreviewShortcut", new KeyboardShortcut(KeyCode.Delete), "Open the preview for the item held by the inventory cursor.");
            ProtectionKey = Config.Bind("Interface", "ProtectionShortcut", new KeyboardShortcut(KeyCode.Delete, KeyCode.LeftControl), "Toggle protection on the item held by the inventory cursor.");
            ShowButton = Config.Bind("Interface", "ShowInventoryButton", true, "Show the RecycleCore inventory button.");
            ButtonPosition = Config.Bind("Interface", "ButtonPosition", new Vector2(-90, -28), "Offset from the bottom-right corner of the player inventory. Adjust for inventory UI mods.");
            // The window is created before patching because the patched hooks reach it through
            // Instance as soon as the inventory is shown.
            window = new RecycleWindow(this);
            harmony = new Harmony(Guid);
            harmony.CreateClassProcessor(typeof(InventoryHooks)).Patch();
            Logger.LogInfo($"{Name} {Version} loaded. Based on RecyclePlus by IxriNor. Preview, protection and RU/EN enabled.");
        }

        /// <summary>
        /// Binds an entry and registers it with ConfigSync, marked as synchronized.
        /// </summary>
        private ConfigEntry<T> Synced<T>(string group, string key, T value, ConfigDescription description)
        {
            var entry = Config.Bind(group, key, value, description);
            sync.AddConfigEntry(entry).SynchronizedConfig = true;
            return entry;
        }

        void Update()
        {
            if (window == null) return;
            // Closes the window whenever the player is gone or the inventory is hidden, so a
            // preview never outlives the screen it was built from.
            if (Player.m_localPlayer == null || !InventoryGui.IsVisible())
            {
                window.Close();
                return;
            }
            // While the window is open, it gets its per-frame Tick, Escape closes it, and the
            // shortcuts are ignored. Otherwise the protection shortcut is tested before the
            // preview shortcut, so when both match (by default Ctrl+Delete and Delete share the
            // Delete key), protection wins.
            if (window.IsOpen)
            {
                window.Tick();
                if (BepInEx.UnityInput.Current.GetKeyDown(KeyCode.Escape)) window.Close();
            }
            else if (ProtectionKey.Value.IsDown())
                ToggleHeldProtection();
            else if (RecycleKey.Value.IsDown())
                RequestPreview();
        }

        /// <summary>
        /// Read by the InventoryGui.Update prefix to decide whether the game's update runs.
        /// </summary>
        internal bool ModalOpen => window?.IsOpen ?? false;
        internal void OnInventoryShown(InventoryGui gui) => window?.EnsureInventoryButton(gui);
        internal void CloseWindow() => window?.Close();

        /// <summary>
        /// Opens the batch window when the cursor is empty, or a single-item preview for the held
        /// stack.
        /// </summary>
        internal void RequestPreview()
        {
            try
            {
                if (executing || window == null || window.IsOpen || !InventoryGui.IsVisible()) return;
                var gui = InventoryGui.instance;
                // The code treats a craft timer of zero or more as a craft in progress and refuses
                // to open anything.
                if (InventoryAccess.CraftTimer(gui) >= 0) { Message(Text.Get("busy")); return; }
                // With nothing on the cursor, the batch window opens with no preselected item.
                if (InventoryAccess.DragItem(gui) == null) { window.OpenBatch(null); return; }
                if (!TryGetHeld(out gui, out var inv, out var item, out var amount)) return;
                if (InventoryAccess.CraftTimer(gui) >= 0) { Message(Text.Get("busy")); return; }
                var plan = Recycling.Plan(inv, item, amount);
                window.Open(plan);
                // The cursor hold is released only once the window has the plan; the plan keeps
                // its own references to the item and its inventory.
                InventoryAccess.ClearDrag(gui);
            }
            catch (Exception exception) { Logger.LogError("Failed to open recycling preview: " + exception); Message(Text.Get("error")); window?.Close(); }
        }

        /// <summary>
        /// Reads the cursor's drag state and succeeds only if the item is still in its source
        /// inventory, the amount is at least 1, and that inventory is the player's own or the open
        /// container's; otherwise it shows a message and returns false.
        /// </summary>
        private bool TryGetHeld(out InventoryGui gui, out Inventory inventory, out ItemDrop.ItemData item, out int amount)
        {
            gui = InventoryGui.instance; inventory = null; item = null; amount = 0;
            if (!gui || Player.m_localPlayer == null) return false;
            item = InventoryAccess.DragItem(gui);
            inventory = InventoryAccess.DragInventory(gui);
            amount = InventoryAccess.DragAmount(gui);
            if (item == null || inventory == null || !inventory.ContainsItem(item) || amount < 1)
            {
                Message(Text.Get("pick", RecycleKey.Value, ProtectionKey.Value));
                return false;
            }
            if (!SourceAccess.CanUse(inventory)) { Message(Text.Get("own_inventory")); return false; }
            return true;
        }

        private void ToggleHeldProtection()
        {
            // The held amount is discarded because protection applies to the whole stack through
            // its custom data; the cursor is released after the toggle.
            try { if (!TryGetHeld(out var gui, out var inv, out var item, out _)) return; bool enabled = Recycling.ToggleProtection(inv, item); InventoryAccess.ClearDrag(gui); Message(Text.Get(enabled ? "enabled" : "disabled")); }
            catch (Exception exception) { Logger.LogError(exception); }
        }

        /// <summary>
        /// The executing flag and the IsOpen check turn a second call during a run, or a call after
        /// the window has closed, into a no-op. The window closes before the work starts, and
        /// finally resets the flag even when recycling throws. The bool result is not used: the
        /// message is shown on success and on failure alike.
        /// </summary>
        internal void Execute(RecyclePlan plan, bool delete)
        {
            if (executing || window == null || !window.IsOpen) return;
            executing = true;
            window.Close();
            try { Recycling.Execute(plan, delete, out var result); Message(result); }
            catch (Exception exception) { Logger.LogError("Recycling preparation failed: " + exception); Message(Text.Get("error")); }
            finally { executing = false; }
        }
        /// <summary>
        /// Uses the same guard and close-first order as Execute, for a whole batch.
        /// </summary>
        internal void ExecuteBatch(BatchPlan plan)
        {
            if (executing || window == null || !window.IsOpen) return;
            executing = true;
            window.Close();
            try { BatchRecycling.Execute(plan, out var result); Message(result); }
            catch (Exception exception) { Logger.LogError(exception); Message(Text.Get("error")); }
            finally { executing = false; }
        }

        /// <summary>
        /// The message is dropped when there is no local player.
        /// </summary>
        internal static void Message(string text)
        {
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }
        void OnDestroy()
        {
            // Disposes the window, removes this Harmony instance's patches and saves the config;
            // Instance is cleared only if it still points at this plugin.
            window?.Dispose(); harmony?.UnpatchSelf(); Config.Save();
            if (Instance == this) Instance = null;
        }
    }
}
