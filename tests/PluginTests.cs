/*
 * Runs the plugin's jobs as the host runs them: the plugin is loaded once, as the mod loader does,
 * and each test lays a small shop and calls the stand-in game's own methods, which the patches
 * change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using V = SemiFunc.itemVolume;

namespace Velritec.PaprikasShop.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Every plugin log line lands here once Console.SetOut points at it, because
        /// ManualLogSource.LogInfo writes to Console; all tests share it.
        /// </summary>
        static readonly StringWriter log = new StringWriter();
        /// <summary>
        /// loadLog keeps what the load wrote, taken before any test clears the log.
        /// </summary>
        static readonly string config, loadLog;

        /// <summary>
        /// Objets is edited to 5 in the config file before the load.
        /// </summary>
        static PluginTests()
        {
            // Moves into a fresh temporary folder, so the relative BepInEx/config path of
            // ConfigFile resolves there and no settings from earlier runs are read.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            config = Path.GetFullPath(Path.Combine("BepInEx", "config", Plugin.GUID + ".cfg"));
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // The file must exist before the plugin is added, because ConfigFile reads saved
            // values only in its constructor, which the BaseUnityPlugin constructor runs; each
            // Bind then rewrites the whole file.
            File.WriteAllText(config, "[Quantités]\nObjets = 5\n");
            // Redirected before the load so the load message is caught in loadLog.
            Console.SetOut(log);
            // AddComponent invokes Awake by reflection; a static constructor runs once, so every
            // test shares this single load and its patches.
            new GameObject("Plugin").AddComponent<Plugin>();
            loadLog = Log();
        }

        /// <summary>
        /// Returns the text written since the last call and empties the buffer, so each assertion
        /// sees only its own steps.
        /// </summary>
        static string Log()
        {
            var text = log.ToString();
            log.GetStringBuilder().Clear();
            return text;
        }

        /// <summary>
        /// Empties the scene and the log, puts back the settings the tests change, and gives a new
        /// shop.
        /// </summary>
        static ShopManager Scene(int money = 100)
        {
            // FindObjectsOfType returns an array, so removing objects from the live list while
            // looping is fine; Destroy on an object already removed does nothing.
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Component>()) UnityEngine.Object.Destroy(c.gameObject);
            SemiFunc.joinedAsClient = false;
            // These values match the file's defaults that
            // SettingsFileHoldsTheDefaultsAndTheEditedValue expects, so test order does not
            // matter.
            Plugin.IgnoreMoney.Value = true;
            Plugin.SlotMultiplier.Value = 1.5f;
            Log();
            // The ShopManager constructor makes this shop ShopManager.instance.
            return new ShopManager { totalCurrency = money };
        }

        /// <summary>
        /// Centred at (x, y, 0), so Box(0, 1, 10, 0.1) spans x from -5 to 5 with its top at 1.05.
        /// </summary>
        static void Box(float x, float y, float width, float height)
        {
            var box = new GameObject("Box").AddComponent<BoxCollider>();
            box.transform.position = new Vector3(x, y, 0f);
            box.size = new Vector3(width, height, 0.6f);
        }

        /// <summary>
        /// The default height puts the volume on the top face of a box placed as in RoomyShelf.
        /// </summary>
        static ItemVolume Volume(V size, float x, float y = 1.05f)
        {
            var volume = new GameObject("Volume").AddComponent<ItemVolume>();
            volume.itemVolume = size;
            volume.transform.position = new Vector3(x, y, 0f);
            return volume;
        }

        /// <summary>
        /// A shelf 10 wide with its top at 1.05, and four Volume1 volumes 2 apart on it.
        /// </summary>
        static ShopManager RoomyShelf()
        {
            var shop = Scene();
            Box(0f, 1f, 10f, 0.1f);
            // Volumes sit at x = -3, -1, 1 and 3.
            for (int i = 0; i < 4; i++) Volume(V.Volume1, -3f + 2f * i);
            return shop;
        }

        /// <summary>
        /// Same order as Item.ShopList and ShopManager.Lists: items, consumables, upgrades, health
        /// packs.
        /// </summary>
        static int[] Counts(ShopManager shop) => new[] { shop.potentialItems.Count, shop.potentialItemConsumables.Count, shop.potentialItemUpgrades.Count, shop.potentialItemHealthPacks.Count };

        static int[] Quotas(ShopManager shop) => new[] { shop.itemSpawnTargetAmount, shop.itemConsumablesAmount, shop.itemUpgradesAmount, shop.itemHealthPacksAmount };

        [Fact]
        public void LoadAppliesTheThreePatchClasses()
        {
            Assert.Contains("Paprika's Shop chargé", loadLog);
            // Ordinal ordering fixes the expected sequence regardless of patch order.
            Assert.Equal(new[] { "GetAllItemVolumesInScene", "GetAllItemsFromStatsManager", "ShopPopulateItemVolumes", "SpawnShopItem" },
                Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void SettingsFileHoldsTheDefaultsAndTheEditedValue()
        {
            var text = File.ReadAllText(config);
            foreach (var line in new[] { "[Quantités]", "Objets = 5", "Consommables = 12", "Améliorations = 10", "## Kits de soin. Jeu de base : 3.", "KitsDeSoin = 8",
                "[Stock]", "StockMinimumParObjet = 3", "IgnorerArgent = True", "[Emplacements]", "Multiplicateur = 1.5" })
                Assert.Contains(line + "\n", text);
            // The edited value wins over the default.
            Assert.Equal(5, Plugin.Items.Value);
        }

        [Fact]
        public void CandidatesKeepDearItemsRaiseLowCapsAndTakeTheQuotas()
        {
            var shop = Scene(money: 10);
            new StatsManager().itemDictionary["Drone"] = new Item { value = 50, maxAmountInShop = 1 };
            shop.GetAllItemsFromStatsManager();
            // Drone is kept and appears 3 times, the StockMinimumParObjet default.
            Assert.Equal(new[] { 3, 0, 0, 0 }, Counts(shop));
            Assert.Equal(new[] { 5, 12, 10, 8 }, Quotas(shop));
            Assert.Contains("quotas 5/12/10/8, candidats objets=3 conso=0 amélio=0 soin=0", Log());
        }

        [Fact]
        public void CandidateCapsMoneyAndClients()
        {
            var shop = Scene(money: 10);
            var stats = new StatsManager();
            var dear = stats.itemDictionary["dear"] = new Item { value = 50, maxAmountInShop = 1 };
            var none = stats.itemDictionary["none"] = new Item { maxAmountInShop = 0, shopList = Item.ShopList.Consumables };
            var many = stats.itemDictionary["many"] = new Item { maxAmountInShop = 5, shopList = Item.ShopList.Upgrades };
            var one = stats.itemDictionary["one"] = new Item { maxAmountInShop = 1, shopList = Item.ShopList.HealthPacks };
            shop.GetAllItemsFromStatsManager();
            // dear and one rise from 1 to 3; none stays at 0 and many keeps 5.
            Assert.Equal(new[] { 3, 0, 5, 3 }, Counts(shop));
            // Money and each item's own cap are left unchanged, so the raise exists only in the
            // lists.
            Assert.Equal(new[] { 10, 1, 0, 5, 1 }, new[] { shop.totalCurrency, dear.maxAmountInShop, none.maxAmountInShop, many.maxAmountInShop, one.maxAmountInShop });
            Plugin.IgnoreMoney.Value = false;
            shop.GetAllItemsFromStatsManager();
            // With IgnoreMoney off, dear is left out again as the game does.
            Assert.Equal(new[] { 0, 0, 5, 3 }, Counts(shop));
            shop = Scene(money: 10);
            // On a client the game's behaviour stands: dear is dropped, one stays at 1, and the
            // quotas keep the game's 8/4/3/3 with nothing logged.
            SemiFunc.joinedAsClient = true;
            shop.GetAllItemsFromStatsManager();
            Assert.Equal(new[] { 0, 0, 5, 1 }, Counts(shop));
            Assert.Equal(new[] { 8, 4, 3, 3 }, Quotas(shop));
            Assert.Equal(1, one.maxAmountInShop);
            Assert.Empty(Log());
        }

        [Fact]
        public void ExtraSlotsCloneVolumesOntoFreeShelfSpace()
        {
            var shop = RoomyShelf();
            // Set nonzero so the final assertion shows that gathering volumes resets it.
            SpawnCount.items = 7;
            shop.GetAllItemVolumesInScene();
            var volumes = shop.itemVolumes;
            // Four volumes times 1.5 gives 6, so 2 are added.
            Assert.Equal(6, volumes.Count);
            // The added volumes exist in the scene, not just in the list.
            Assert.Equal(6, UnityEngine.Object.FindObjectsOfType<ItemVolume>().Length);
            Assert.All(volumes, a => Assert.Equal(1.05f, a.transform.position.y));
            // Two Volume1 volumes keep (0.24 + 0.24) × 0.95 apart.
            Assert.All(volumes, a => Assert.All(volumes.Where(b => b != a), b => Assert.True(Vector3.Distance(a.transform.position, b.transform.position) >= 0.456f)));
            var text = Log();
            Assert.Contains("emplacements d'origine 4, ajoutés 2.", text);
            Assert.Contains(": 6 emplacements (Volume1=6).", text);
            Assert.Equal(0, SpawnCount.items);
        }

        [Fact]
        public void ExtraSlotsRefuseCrowdedSpotsEdgesOtherHeightsAndPotions()
        {
            var shop = Scene();
            // Even at 2, the test expects every candidate spot on both shelves to be refused.
            Plugin.SlotMultiplier.Value = 2f;
            // A shelf from -0.3 to 2 with its top at 1.05, a lower one to its left with its top at
            // 0.95, and a box standing just above the shelf from 1.1 to 1.6.
            Box(0.85f, 1f, 2.3f, 0.1f);
            Box(-3.15f, 0.9f, 5.7f, 0.1f);
            Box(1.35f, 1.31f, 0.5f, 0.38f);
            Volume(V.Volume1, 0f);
            Volume(V.Volume1, 0.7f);
            Volume(V.PotionVolumeLarge, -3f, 0.95f);
            shop.GetAllItemVolumesInScene();
            Assert.Equal(3, shop.itemVolumes.Count);
            Assert.Contains("ajoutés 0.", Log());
        }

        [Fact]
        public void NoExtraSlotsAtOneOrOnAClient()
        {
            var shop = RoomyShelf();
            Plugin.SlotMultiplier.Value = 1f;
            shop.GetAllItemVolumesInScene();
            Assert.Equal(4, shop.itemVolumes.Count);
            SemiFunc.joinedAsClient = true;
            Plugin.SlotMultiplier.Value = 1.5f;
            // Gathering again rebuilds the list from the scene, so a count of 4 also shows the
            // first call left no extra volumes behind.
            shop.GetAllItemVolumesInScene();
            Assert.Equal(4, shop.itemVolumes.Count);
        }

        [Fact]
        public void PopulationLogsWhatWasPlacedPerList()
        {
            var shop = Scene();
            Plugin.SlotMultiplier.Value = 1f;
            var stats = new StatsManager();
            // Pistolet keeps the default Items list, and its value of 0 is within the money.
            stats.itemDictionary["Pistolet"] = new Item { maxAmountInShop = 1, itemVolume = V.Volume1 };
            stats.itemDictionary["Kit de soin"] = new Item { maxAmountInShop = 1, shopList = Item.ShopList.HealthPacks, itemVolume = V.Volume2 };
            // The Volume2 volume fails with the first list before the last fits, and no item fits
            // the Volume3 volume.
            Volume(V.Volume1, -2f);
            Volume(V.Volume2, 0f);
            Volume(V.Volume3, 2f);
            shop.GetAllItemsFromStatsManager();
            shop.GetAllItemVolumesInScene();
            new PunManager().ShopPopulateItemVolumes(shop);
            Assert.Contains("posés 2 — objets 1, conso 0, amélio 0, soin 1, secrets 0", Log());
        }

        [Fact]
        public void SecretSpawnsCountWithoutAShopUntilVolumesAreGathered()
        {
            var shop = Scene();
            // With no current shop, the secret spawn is still counted.
            ShopManager.instance = null;
            // Read first because the static count can hold spawns from earlier tests.
            int before = SpawnCount.secret;
            Assert.True(new PunManager().SpawnShopItem(Volume(V.Volume1, 0f), new List<Item> { new Item { itemVolume = V.Volume1 } }, true));
            Assert.Equal(before + 1, SpawnCount.secret);
            shop.GetAllItemVolumesInScene();
            // Gathering volumes resets the secret count to 0.
            Assert.Equal(0, SpawnCount.secret);
        }
    }
}
