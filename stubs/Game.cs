/*
 * Stand-in for the game's own assembly (a host, not served): the shop, its items and display
 * volumes, and the spawning of items onto volumes, with the names and fields the plugin reads.
 * No networking and no item objects in the scene. The methods the plugin patches are kept from
 * inlining, so that Harmony's patches are met by every caller.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class SemiFunc
{
    public enum itemVolume { Volume0_1, Volume1, Volume2, Volume3, Volume4, Volume5, Volume6, Volume7, Volume8, PotionVolumeLarge }

    /// <summary>
    /// True while this game has joined another player's game; a game you start yourself is hosted.
    /// </summary>
    public static bool joinedAsClient;

    public static bool IsNotMasterClient() => joinedAsClient;
}

public class Item
{
    public enum ShopList { Items, Consumables, Upgrades, HealthPacks }

    public int value;
    public int maxAmountInShop;
    public ShopList shopList;
    public SemiFunc.itemVolume itemVolume;
}

public class StatsManager
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    public StatsManager() { instance = this; }
}

public class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemVolume itemVolume;
}

public class ShopManager
{
    public static ShopManager instance;
    public int totalCurrency;
    public int itemSpawnTargetAmount = 8, itemConsumablesAmount = 4, itemUpgradesAmount = 3, itemHealthPacksAmount = 3;
    public List<ItemVolume> itemVolumes = new List<ItemVolume>();
    public List<Item> potentialItems = new List<Item>(), potentialItemConsumables = new List<Item>(),
        potentialItemUpgrades = new List<Item>(), potentialItemHealthPacks = new List<Item>();

    public ShopManager() { instance = this; }

    internal List<Item>[] Lists => new[] { potentialItems, potentialItemConsumables, potentialItemUpgrades, potentialItemHealthPacks };

    /// <summary>
    /// Refills the four lists, each item as many times as its cap, leaving out what costs more than
    /// the money.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        foreach (var list in Lists) list.Clear();
        foreach (var item in StatsManager.instance.itemDictionary.Values)
        {
            if (item.value > totalCurrency) continue;
            for (int i = 0; i < item.maxAmountInShop; i++)
                Lists[(int)item.shopList].Add(item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemVolumesInScene()
    {
        itemVolumes = new List<ItemVolume>(Object.FindObjectsOfType<ItemVolume>());
    }
}

public class PunManager
{
    /// <summary>
    /// Takes the first item of the list that fits the volume's size type off the list.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnShopItem(ItemVolume volume, List<Item> itemList, bool isSecret)
    {
        var item = itemList.Find(i => i.itemVolume == volume.itemVolume);
        return item != null && itemList.Remove(item);
    }

    /// <summary>
    /// Gives each volume at most one item, from the four lists in turn, each up to its quota.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopPopulateItemVolumes(ShopManager shop)
    {
        var lists = shop.Lists;
        int[] quotas = { shop.itemSpawnTargetAmount, shop.itemConsumablesAmount, shop.itemUpgradesAmount, shop.itemHealthPacksAmount };
        foreach (var volume in shop.itemVolumes)
            for (int i = 0; i < 4; i++)
                if (quotas[i] > 0 && SpawnShopItem(volume, lists[i], false))
                {
                    quotas[i]--;
                    break;
                }
    }
}
