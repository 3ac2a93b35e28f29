/*
 * Does the host's part for one visit of the shop: builds a small shop, loads the plugin as the mod
 * loader does, then runs the game's steps in their order. The argument "client" runs the visit as
 * a client of another player's game. The output is the plugin's own log; its settings are left in
 * BepInEx/config/ under the working folder.
 */
using UnityEngine;
using Velritec.PaprikasShop;

namespace Velritec.PaprikasShop.Example
{
    public static class Program
    {
        static void Main(string[] args)
        {
            SemiFunc.joinedAsClient = args.Length > 0 && args[0] == "client";
            // A shelf 7 wide with its top at 1.05, and five volumes on it with room beside them.
            var shelf = new GameObject("Shelf").AddComponent<BoxCollider>();
            shelf.transform.position = new Vector3(0f, 1f, 0f);
            shelf.size = new Vector3(7f, 0.1f, 0.6f);
            SemiFunc.itemVolume[] sizes = { SemiFunc.itemVolume.Volume1, SemiFunc.itemVolume.Volume2, SemiFunc.itemVolume.Volume0_1, SemiFunc.itemVolume.Volume1, SemiFunc.itemVolume.Volume2 };
            for (int i = 0; i < sizes.Length; i++)
            {
                var volume = new GameObject("Volume").AddComponent<ItemVolume>();
                volume.itemVolume = sizes[i];
                volume.transform.position = new Vector3(-2.4f + 1.2f * i, 1.05f, 0f);
            }
            // Items for the four lists: some priced above the money, caps of 0, 1 and above the
            // minimum stock.
            var stats = new StatsManager();
            stats.itemDictionary["Pistolet"] = new Item { value = 40, maxAmountInShop = 1, shopList = Item.ShopList.Items, itemVolume = SemiFunc.itemVolume.Volume1 };
            stats.itemDictionary["Drone"] = new Item { value = 500, maxAmountInShop = 2, shopList = Item.ShopList.Items, itemVolume = SemiFunc.itemVolume.Volume2 };
            stats.itemDictionary["Canon"] = new Item { value = 90, maxAmountInShop = 0, shopList = Item.ShopList.Items, itemVolume = SemiFunc.itemVolume.Volume2 };
            stats.itemDictionary["Grenade"] = new Item { value = 10, maxAmountInShop = 5, shopList = Item.ShopList.Consumables, itemVolume = SemiFunc.itemVolume.Volume0_1 };
            stats.itemDictionary["Endurance"] = new Item { value = 300, maxAmountInShop = 1, shopList = Item.ShopList.Upgrades, itemVolume = SemiFunc.itemVolume.Volume0_1 };
            stats.itemDictionary["Kit de soin"] = new Item { value = 25, maxAmountInShop = 1, shopList = Item.ShopList.HealthPacks, itemVolume = SemiFunc.itemVolume.Volume1 };
            var shop = new ShopManager { totalCurrency = 100 };
            new GameObject("Paprika's Shop").AddComponent<Plugin>();
            shop.GetAllItemsFromStatsManager();
            shop.GetAllItemVolumesInScene();
            new PunManager().ShopPopulateItemVolumes(shop);
        }
    }
}
