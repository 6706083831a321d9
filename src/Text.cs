/*
 * Holds the plug-in's messages in English and Russian under short keys and returns one of them,
 * formatted, on request. Get looks up the key and picks the column from the plug-in's Language
 * setting, which on "Auto" defers to the game's selected language. It then fills the {0}, {1}, {2}
 * placeholders with string.Format. Item instead gives an item's display name through the game's
 * localization. The language is read on every call, so Plugin.Language must be set before the
 * first Get, and any change applies to the next text built.
 */
using System.Collections.Generic;

namespace RecycleCore
{
    internal static class Text
    {
        /// <summary>
        /// Each key maps to an (English, Russian) pair whose two forms use the same placeholder
        /// indices, so one argument list fits either language. Keys are matched case-sensitively
        /// with the default string comparer.
        /// </summary>
        private static readonly Dictionary<string, (string English, string Russian)> Texts = new Dictionary<string, (string, string)>
        {
            ["ambiguous"] = ("This recipe takes any one of several ingredients, so the return is unknown.", "Рецепт принимает любой из нескольких ингредиентов, возврат не определён."),
            ["amount"] = ("Amount", "Количество"),
            ["batch_confirm"] = ("Confirm: recycle {0} items", "Подтвердить: переработать {0} шт."),
            ["batch_confirm_warning"] = ("Press again to recycle {0} items. This can't be undone.", "Нажмите ещё раз, чтобы переработать {0} шт. Отменить нельзя."),
            ["batch_done"] = ("Recycled {0} stacks, {1} items.", "Переработано стаков: {0}, предметов: {1}."),
            ["batch_hint"] = ("Click rows to select whole stacks.", "Нажимайте на строки, чтобы выбрать стаки целиком."),
            ["batch_open"] = ("Batch mode", "Пакетный режим"),
            ["batch_retained"] = ("{0} stacks can't be recycled; {1} items stay as left-over.", "Нельзя переработать стаков: {0}; останется предметов: {1}."),
            ["batch_review"] = ("Review: recycle {0} items", "Проверить: переработать {0} шт."),
            ["batch_stats"] = ("Stacks: {0} · consumed: {1} · return: {2}%", "Стаков: {0} · расход: {1} · возврат: {2}%"),
            ["batch_subtitle"] = ("Recycle several stacks at once.", "Переработка нескольких стаков за раз."),
            ["blocked"] = ("This item is excluded from recycling and deletion.", "Этот предмет исключён из переработки и удаления."),
            ["busy"] = ("Wait until crafting is finished.", "Дождитесь окончания крафта."),
            ["cancel"] = ("Cancel", "Отмена"),
            ["chest_tab"] = ("Open chest", "Открытый сундук"),
            ["clear_selection"] = ("Clear", "Сбросить"),
            ["consume"] = ("Consumed: {0} · left over: {1}", "Расход: {0} · останется: {1}"),
            ["delete"] = ("Delete permanently…", "Удалить навсегда…"),
            ["delete_final"] = ("Delete permanently", "Удалить навсегда"),
            ["delete_warning"] = ("{0} × {1} will be destroyed. Nothing is returned.", "{0} × {1} будет уничтожено без возврата ресурсов."),
            ["deleted"] = ("Deleted {0} × {1}.", "Удалено: {0} × {1}."),
            ["destination_chest"] = ("Resources go to the chest.", "Ресурсы попадут в сундук."),
            ["destination_player"] = ("Resources go to your inventory.", "Ресурсы попадут в ваш инвентарь."),
            ["disabled"] = ("Protection removed.", "Защита снята."),
            ["done"] = ("Recycled {0} × {1}.", "Переработано: {0} × {1}."),
            ["empty"] = ("Nothing is returned.", "Ничего не вернётся."),
            ["empty_inventory"] = ("Nothing here.", "Здесь пусто."),
            ["enabled"] = ("Item protected.", "Предмет защищён."),
            ["equipped"] = ("Equipped items can't be recycled.", "Надетые предметы нельзя переработать."),
            ["error"] = ("Recycling failed; see the log.", "Ошибка переработки, подробности в журнале."),
            ["hint"] = ("Esc closes this window.", "Esc закрывает это окно."),
            ["hotbar"] = ("Items in the hotbar are protected.", "Предметы на панели быстрого доступа защищены."),
            ["inventory_tab"] = ("Inventory", "Инвентарь"),
            ["no_recipe"] = ("No recipe makes this item.", "Для этого предмета нет рецепта."),
            ["no_space"] = ("Not enough space for the returned resources.", "Недостаточно места для возвращаемых ресурсов."),
            ["own_inventory"] = ("Only your inventory or the open chest can be used.", "Доступны только ваш инвентарь и открытый сундук."),
            ["pick"] = ("Pick up a stack, then press {0} to preview or {1} to protect it.", "Возьмите стак и нажмите {0} для просмотра или {1} для защиты."),
            ["protect"] = ("Protect", "Защитить"),
            ["protected"] = ("This item is protected.", "Этот предмет защищён."),
            ["quality"] = ("Quality {0}", "Качество {0}"),
            ["quest"] = ("Quest items can't be recycled.", "Квестовые предметы нельзя переработать."),
            ["rate"] = ("Return: {0}%", "Возврат: {0}%"),
            ["receive"] = ("You receive", "Вы получите"),
            ["recycle"] = ("Recycle {0}", "Переработать {0}"),
            ["row_detail"] = ("Quality {0} · consumed: {1} · left over: {2}", "Качество {0} · расход: {1} · останется: {2}"),
            ["select_all"] = ("Select all", "Выбрать всё"),
            ["select_chest"] = ("Select all in the chest", "Выбрать всё в сундуке"),
            ["select_hint"] = ("Select stacks on the left.", "Выберите стаки слева."),
            ["small_batch"] = ("The recipe makes {0} at a time; hold at least that many.", "Рецепт даёт {0} шт. за раз; возьмите не меньше."),
            ["source_lost"] = ("The inventory is no longer available.", "Инвентарь больше недоступен."),
            ["stale"] = ("The inventory changed; nothing was done.", "Инвентарь изменился, ничего не сделано."),
            ["title"] = ("RECYCLE", "ПЕРЕРАБОТКА"),
            ["unprotect"] = ("Remove protection", "Снять защиту"),
            ["zero_return"] = ("At this return rate nothing comes back.", "При такой доле возврата ничего не вернётся."),
        };

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true for the setting "Russian", or for
        /// "Auto" together with the game's language "Russian". Every other value, such as
        /// "English", "Auto" with any other game language, or an unexpected string, falls through
        /// to English.
        /// </summary>
        private static bool Russian => Plugin.Language.Value == "Russian" || Plugin.Language.Value == "Auto" && Localization.instance.GetSelectedLanguage() == "Russian";

        /// <summary>
        /// A key that is not in the table makes the indexer throw KeyNotFoundException, because
        /// there is no fallback text. Arguments beyond the placeholders are ignored, while too few
        /// make string.Format throw FormatException. Example: Get("done", 2, "Club") in English
        /// gives "Recycled 2 × Club.".
        /// </summary>
        internal static string Get(string key, params object[] args)
        {
            var text = Texts[key];
            return string.Format(Russian ? text.Russian : text.English, args);
        }

        /// <summary>
        /// Follows the game's selected language through its localization of the shared $ name, not
        /// the plug-in's Language setting, so item names and the surrounding message can differ in
        /// language.
        /// </summary>
        internal static string Item(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name);
    }
}
