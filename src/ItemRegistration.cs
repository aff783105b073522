using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>Clones stock items into new ones and gives them recipes in the item database.</summary>
internal static class ItemRegistration
{
    private static readonly AccessTools.FieldRef<ObjectDB, Dictionary<int, GameObject>> ItemsByHash =
        AccessTools.FieldRefAccess<ObjectDB, Dictionary<int, GameObject>>("m_itemByHash");
    private static Transform holder;

    /// <summary>
    /// Copies the template under an inactive holder that survives scene loads, renames it to id and
    /// gives it its own shared data, which the caller then edits.
    /// </summary>
    internal static GameObject CloneItem(GameObject template, string id, out ItemDrop.ItemData.SharedData shared)
    {
        if (holder == null)
        {
            var root = new GameObject("Field Artillery items"); root.SetActive(false); Object.DontDestroyOnLoad(root); holder = root.transform;
        }
        var item = Object.Instantiate(template, holder, false);
        item.name = id;
        var data = item.GetComponent<ItemDrop>().m_itemData;
        data.m_shared = shared = CopyShared(data.m_shared);
        data.m_dropPrefab = item;
        return item;
    }

    internal static ItemDrop.ItemData.SharedData CopyShared(ItemDrop.ItemData.SharedData shared) =>
        (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(shared, null);

    /// <summary>
    /// Adds or updates the recipe "Recipe_" + item name. It needs the station among pieces and every
    /// ingredient in the database; otherwise nothing is added.
    /// </summary>
    internal static void RegisterRecipe(ObjectDB db, GameObject item, string station, IEnumerable<(string Item, int Amount)> cost,
        List<GameObject> pieces, int minStationLevel = 1, int amount = 1)
    {
        var crafting = pieces?.Find(piece => piece != null && piece.name == station)?.GetComponent<CraftingStation>();
        var requirements = cost.Select(part => new Piece.Requirement
            { m_resItem = db.GetItemPrefab(part.Item)?.GetComponent<ItemDrop>(), m_amount = part.Amount, m_recover = true }).ToArray();
        if (crafting == null || requirements.Any(requirement => requirement.m_resItem == null)) return;
        string name = "Recipe_" + item.name;
        var recipe = db.m_recipes.Find(existing => existing != null && existing.name == name);
        if (recipe == null)
        {
            recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.name = name;
            db.m_recipes.Add(recipe);
        }
        recipe.m_item = item.GetComponent<ItemDrop>(); recipe.m_amount = amount; recipe.m_enabled = true;
        recipe.m_craftingStation = crafting; recipe.m_minStationLevel = minStationLevel; recipe.m_resources = requirements;
    }

    /// <summary>Rebuilds the database's item lookup by name hash after items were added.</summary>
    internal static void Refresh(ObjectDB db)
    {
        var lookup = ItemsByHash(db);
        lookup.Clear();
        foreach (var item in db.m_items)
            if (item != null) lookup[item.name.GetStableHashCode()] = item;
    }
}
