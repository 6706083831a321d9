using System;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RecycleCore.Example
{
    /// <summary>The host's part, as the game and BepInEx play it: a small world built with the stand-ins, the plug-in loaded
    /// on its own GameObject, frames of a tenth of a second, keys and button presses.</summary>
    public sealed class Host : IDisposable
    {
        public readonly ItemDrop Wood, Stone, Feathers, Hammer, Club, Arrows;
        public readonly Player Player;
        public readonly InventoryGui Gui;
        public readonly Container Chest;
        public readonly Plugin Plugin;
        private readonly GameObject loader;

        public Host()
        {
            Input.Pressed.Clear(); Time.unscaledTime = 0; MessageHud.LastMessage = null;
            Localization.instance.SetLanguage("English");
            var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            Wood = Prefab("Wood", "wood", "Wood", 50);
            Stone = Prefab("Stone", "stone", "Stone", 50);
            Feathers = Prefab("Feathers", "feathers", "Feathers", 50);
            Hammer = Prefab("Hammer", "hammer", "Hammer", 1);
            Club = Prefab("Club", "club", "Club", 1);
            Arrows = Prefab("ArrowWood", "arrow_wood", "Wood arrow", 100);
            db.m_recipes.Add(Recipe(Hammer, 1, (Wood, 3, 1), (Stone, 2, 1)));
            db.m_recipes.Add(Recipe(Club, 1, (Wood, 6, 3)));
            db.m_recipes.Add(Recipe(Arrows, 20, (Wood, 8, 0), (Feathers, 2, 0)));
            Player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = Player;
            var inventory = Player.GetInventory();
            Add(inventory, Hammer, 1, 0, 0);
            Add(inventory, Club, 1, 0, 1, 2);
            Add(inventory, Arrows, 50, 1, 1);
            Add(inventory, Wood, 45, 2, 1);
            Gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            Chest = new GameObject("Chest").AddComponent<Container>();
            loader = new GameObject("BepInEx_Manager");
            Plugin = loader.AddComponent<Plugin>();
        }

        private static ItemDrop Prefab(string name, string token, string word, int maxStack)
        {
            var prefab = new GameObject(name).AddComponent<ItemDrop>();
            prefab.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + token, m_maxStackSize = maxStack, m_icons = new[] { new Sprite { name = name } } };
            prefab.m_itemData.m_dropPrefab = prefab.gameObject;
            Localization.instance.AddWord("item_" + token, word);
            return prefab;
        }

        private static Recipe Recipe(ItemDrop item, int amount, params (ItemDrop Item, int Amount, int PerLevel)[] resources) => new Recipe
        {
            m_item = item, m_amount = amount,
            m_resources = resources.Select(r => new Piece.Requirement { m_resItem = r.Item, m_amount = r.Amount, m_amountPerLevel = r.PerLevel }).ToArray()
        };

        public ItemDrop.ItemData Add(Inventory inventory, ItemDrop prefab, int stack, int x, int y, int quality = 1)
        {
            var item = prefab.m_itemData.Clone();
            item.m_stack = stack; item.m_gridPos = new Vector2i(x, y); item.m_quality = quality;
            inventory.GetAllItems().Add(item);
            return item;
        }

        public ItemDrop.ItemData[] Stacks(Inventory inventory, ItemDrop prefab) => inventory.GetAllItems().Where(i => i.m_shared == prefab.m_itemData.m_shared).ToArray();

        /// <summary>Picks up a stack with the inventory cursor, as a click in the inventory screen does.</summary>
        public void PickUp(Inventory inventory, ItemDrop.ItemData item, int amount) =>
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(Gui, new object[] { item, inventory, amount });

        public void StartCrafting() => Traverse.Create(Gui).Field("m_craftTimer").SetValue(0f);

        /// <summary>One frame: the keys are pressed (and held) during it; the inventory screen updates before the plug-in.</summary>
        public void Frame(params KeyCode[] keys)
        {
            Input.Pressed.UnionWith(keys);
            Time.unscaledDeltaTime = 0.1f; Time.unscaledTime += 0.1f;
            Gui.gameObject.SendMessage("Update");
            loader.SendMessage("Update");
            Input.Pressed.Clear();
        }

        public T Find<T>(string name) where T : Component => loader.GetComponentsInChildren<T>(true).Concat(Gui.GetComponentsInChildren<T>(true)).FirstOrDefault(c => c.gameObject.name == name);

        /// <summary>Presses a button as Unity's event system does: only when it is there, active and interactable.</summary>
        public bool Press(string name)
        {
            var button = Find<Button>(name);
            if (!button || !button.interactable) return false;
            for (var t = button.transform; t != null; t = t.parent) if (!t.gameObject.activeSelf) return false;
            button.onClick.Invoke();
            return true;
        }

        /// <summary>The texts of the plug-in's windows, or of the labels with that name.</summary>
        public string[] Texts(string name = null) =>
            loader.GetComponentsInChildren<TMP_Text>(false).Where(t => name == null || t.gameObject.name == name).Select(t => t.text).ToArray();

        public static string Describe(Inventory inventory) => inventory.GetName() + ": " + string.Join(", ",
            inventory.GetAllItems().Select(i => $"{Localization.instance.Localize(i.m_shared.m_name)} ×{i.m_stack} ({i.m_gridPos.x},{i.m_gridPos.y})"));

        /// <summary>Unloads the plug-in, as the game does when it quits.</summary>
        public void Dispose() => UnityEngine.Object.Destroy(loader);
    }
}
