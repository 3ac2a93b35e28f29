/*
 * Enlarges the shop on the host through Harmony patches. Before the shop gathers its candidate
 * items, a prefix can lift the money filter and raise low per-item caps. The matching postfix
 * restores both and writes the configured quotas. When the shop collects its display volumes,
 * another postfix has ExtraSlots clone volumes onto free shelf space and resets the spawn
 * counters. SpawnCount then tallies each successful spawn, and PopulateDone logs the tallies once
 * population ends. Every step except the restoration returns early on clients that are not the
 * master.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Velritec.PaprikasShop
{
    [BepInPlugin(GUID, "Paprika's Shop", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "velritec.repo.paprikasshop";
        internal static ManualLogSource Log;
        /// <summary>
        /// The four quotas are written into the ShopManager amount fields only after candidate
        /// gathering has run.
        /// </summary>
        internal static ConfigEntry<int> Items, Consumables, Upgrades, HealthPacks;
        /// <summary>
        /// Only caps above zero and below this value are raised, so an item capped at 0 stays
        /// excluded.
        /// </summary>
        internal static ConfigEntry<int> MinStock;
        internal static ConfigEntry<bool> IgnoreMoney;
        /// <summary>
        /// Each step of 0.5 above 1 asks for half as many extra volumes as already exist. With 20
        /// volumes, 1.5 asks for 10 more, and any value up to 1.001 adds none.
        /// </summary>
        internal static ConfigEntry<float> SlotMultiplier;

        void Awake()
        {
            Log = Logger;
            Items = Config.Bind("Quantités", "Objets", 20, "Nombre d'objets (armes, drones, outils…). Jeu de base : 8.");
            Consumables = Config.Bind("Quantités", "Consommables", 12, "Grenades, mines, cristaux… Jeu de base : 4 à 6.");
            Upgrades = Config.Bind("Quantités", "Améliorations", 10, "Améliorations de joueur. Jeu de base : 3.");
            HealthPacks = Config.Bind("Quantités", "KitsDeSoin", 8, "Kits de soin. Jeu de base : 3.");
            MinStock = Config.Bind("Stock", "StockMinimumParObjet", 3, "Chaque objet peut apparaître au moins ce nombre de fois (le jeu limite souvent à 1-2).");
            SlotMultiplier = Config.Bind("Emplacements", "Multiplicateur", 1.5f, "Ajoute des emplacements dans la pièce du shop (copies posées à côté des emplacements d'origine, seulement là où il y a de la place sur la même étagère). 1 = jeu de base, 1.5 = 50 % de plus.");
            IgnoreMoney = Config.Bind("Stock", "IgnorerArgent", true, "Le jeu écarte 3 fois sur 4 les objets plus chers que ton argent. true = on les garde tous.");
            // Each class is patched on its own, and PatchAll(Type) reads the Harmony attributes of
            // just that class.
            var h = new Harmony(GUID);
            h.PatchAll(typeof(ShopPatches));
            h.PatchAll(typeof(SpawnCount));
            h.PatchAll(typeof(PopulateDone));
            Log.LogInfo("Paprika's Shop chargé (actif seulement quand tu es l'hôte).");
        }
    }

    internal static class ShopPatches
    {
        static readonly FieldInfo fTotalCurrency = AccessTools.Field(typeof(ShopManager), "totalCurrency");
        static readonly FieldInfo fItemsAmount = AccessTools.Field(typeof(ShopManager), "itemSpawnTargetAmount");
        static readonly FieldInfo fConsAmount = AccessTools.Field(typeof(ShopManager), "itemConsumablesAmount");
        static readonly FieldInfo fUpgAmount = AccessTools.Field(typeof(ShopManager), "itemUpgradesAmount");
        static readonly FieldInfo fHpAmount = AccessTools.Field(typeof(ShopManager), "itemHealthPacksAmount");
        static readonly FieldInfo fItemVolumes = AccessTools.Field(typeof(ShopManager), "itemVolumes");
        static readonly FieldInfo fMaxInShop = AccessTools.Field(typeof(Item), "maxAmountInShop");
        static readonly FieldInfo fItemDict = AccessTools.Field(typeof(StatsManager), "itemDictionary");

        /// <summary>
        /// Harmony passes this value from the prefix to the postfix of the same call, so original
        /// values survive the call.
        /// </summary>
        struct State { public int currency; public Dictionary<Item, int> stock; }

        [HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
        [HarmonyPrefix]
        static void Before(ShopManager __instance, out State __state)
        {
            // Currency is read before the host check and stock starts empty, so on clients the
            // postfix writes back the unchanged value and restores nothing.
            __state = new State { currency = (int)fTotalCurrency.GetValue(__instance), stock = new Dictionary<Item, int>() };
            if (SemiFunc.IsNotMasterClient()) return;
            // With int.MaxValue as the budget, every price passes a comparison against this field
            // during the original method.
            if (Plugin.IgnoreMoney.Value)
                fTotalCurrency.SetValue(__instance, int.MaxValue);
            var dict = fItemDict.GetValue(StatsManager.instance) as Dictionary<string, Item>;
            if (dict == null) return;
            foreach (var it in dict.Values)
            {
                if (it == null) continue;
                // Every original cap is stored, even ones left as they are. With MinStock 3, a cap
                // of 1 becomes 3, a cap of 0 stays 0 and a cap of 5 stays 5.
                int m = (int)fMaxInShop.GetValue(it);
                __state.stock[it] = m; // restored by the postfix afterwards
                if (m > 0 && m < Plugin.MinStock.Value)
                    fMaxInShop.SetValue(it, Plugin.MinStock.Value);
            }
        }

        [HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
        [HarmonyPostfix]
        static void After(ShopManager __instance, State __state)
        {
            // Restoration runs before the host check, so values swapped in by the prefix never
            // outlast the patched call.
            fTotalCurrency.SetValue(__instance, __state.currency);
            if (__state.stock != null)
                foreach (var kv in __state.stock)
                    if (kv.Key != null) fMaxInShop.SetValue(kv.Key, kv.Value);
            if (SemiFunc.IsNotMasterClient()) return;
            // These run after the original returns, so any quota it stored in these fields is
            // replaced.
            fItemsAmount.SetValue(__instance, Plugin.Items.Value);
            fConsAmount.SetValue(__instance, Plugin.Consumables.Value);
            fUpgAmount.SetValue(__instance, Plugin.Upgrades.Value);
            fHpAmount.SetValue(__instance, Plugin.HealthPacks.Value);
            Plugin.Log.LogInfo("Paprika's Shop : quotas " + Plugin.Items.Value + "/" + Plugin.Consumables.Value + "/"
                + Plugin.Upgrades.Value + "/" + Plugin.HealthPacks.Value
                + ", candidats objets=" + __instance.potentialItems.Count + " conso=" + __instance.potentialItemConsumables.Count
                + " amélio=" + __instance.potentialItemUpgrades.Count + " soin=" + __instance.potentialItemHealthPacks.Count);
        }

        [HarmonyPatch(typeof(ShopManager), "GetAllItemVolumesInScene")]
        [HarmonyPostfix]
        static void Volumes(ShopManager __instance)
        {
            if (SemiFunc.IsNotMasterClient()) return;
            // Reflection returns the shop's own list instance, so clones appended by Add extend
            // the list the shop uses.
            var list = fItemVolumes.GetValue(__instance) as List<ItemVolume>;
            // Counted before Add appends anything, so the log separates original from added
            // volumes.
            int before = list != null ? list.Count : 0;
            int added = list != null ? ExtraSlots.Add(list, Plugin.SlotMultiplier.Value) : 0;
            Plugin.Log.LogInfo("Paprika's Shop : emplacements d'origine " + before + ", ajoutés " + added + ".");
            // Tallies volumes per size type. The sorted dictionary keeps the logged order stable.
            var perType = new SortedDictionary<string, int>();
            if (list != null)
                foreach (var v in list)
                {
                    if (v == null) continue;
                    string t = v.itemVolume.ToString();
                    int prev; perType[t] = perType.TryGetValue(t, out prev) ? prev + 1 : 1;
                }
            var parts = new List<string>();
            foreach (var kv in perType) parts.Add(kv.Key + "=" + kv.Value);
            Plugin.Log.LogInfo("Paprika's Shop : " + (list != null ? list.Count : 0) + " emplacements (" + string.Join(", ", parts) + ").");
            // Counters restart whenever volumes are gathered, so the PopulateDone log covers
            // spawns since that point.
            SpawnCount.Reset();
        }
    }

    [HarmonyPatch(typeof(PunManager), "SpawnShopItem")]
    internal static class SpawnCount
    {
        internal static int items, cons, upg, hp, secret;
        internal static void Reset() { items = cons = upg = hp = secret = 0; }
        /// <summary>
        /// Only successful spawns are counted. The list is matched by reference identity, and a
        /// list matching none of the four is not counted.
        /// </summary>
        static void Postfix(bool __result, List<Item> itemList, bool isSecret)
        {
            if (!__result) return;
            var s = ShopManager.instance;
            // Secret spawns are counted before the ShopManager null check, so they are tallied
            // even without an instance.
            if (isSecret) { secret++; return; }
            if (s == null) return;
            if (ReferenceEquals(itemList, s.potentialItems)) items++;
            else if (ReferenceEquals(itemList, s.potentialItemConsumables)) cons++;
            else if (ReferenceEquals(itemList, s.potentialItemUpgrades)) upg++;
            else if (ReferenceEquals(itemList, s.potentialItemHealthPacks)) hp++;
        }
    }

    [HarmonyPatch]
    internal static class PopulateDone
    {
        static MethodBase TargetMethod()
        {
            // Picks the method of this name that takes exactly one parameter. Any other overloads
            // are passed over.
            foreach (var m in typeof(PunManager).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (m.Name == "ShopPopulateItemVolumes" && m.GetParameters().Length == 1)
                    return m;
            return null;
        }
        static void Postfix()
        {
            if (SemiFunc.IsNotMasterClient()) return;
            int total = SpawnCount.items + SpawnCount.cons + SpawnCount.upg + SpawnCount.hp + SpawnCount.secret;
            Plugin.Log.LogInfo("Paprika's Shop : posés " + total
                + " — objets " + SpawnCount.items + ", conso " + SpawnCount.cons + ", amélio " + SpawnCount.upg
                + ", soin " + SpawnCount.hp + ", secrets " + SpawnCount.secret);
        }
    }

    internal static class ExtraSlots
    {
        /// <summary>
        /// Gives each volume type a spacing radius used for both clone offsets and overlap checks.
        /// Unlisted types get 0.9, the widest spacing.
        /// </summary>
        static float Radius(SemiFunc.itemVolume t)
        {
            switch (t)
            {
                case SemiFunc.itemVolume.Volume0_1: return 0.15f;
                case SemiFunc.itemVolume.Volume6: return 0.14f;
                case SemiFunc.itemVolume.Volume7: return 0.18f;
                case SemiFunc.itemVolume.Volume4: return 0.18f;
                case SemiFunc.itemVolume.Volume1: return 0.24f;
                case SemiFunc.itemVolume.Volume2: return 0.38f;
                case SemiFunc.itemVolume.Volume5: return 0.38f;
                case SemiFunc.itemVolume.Volume3: return 0.5f;
                case SemiFunc.itemVolume.Volume8: return 0.5f;
                default: return 0.9f;
            }
        }

        static bool Ground(Vector3 p, out float gap)
        {
            gap = 0f;
            // The ray starts 0.05 above the point and reaches 1.5 down, across all layers and
            // ignoring triggers. A surface exactly at the point therefore yields a gap of 0.05.
            if (Physics.Raycast(p + Vector3.up * 0.05f, Vector3.down, out RaycastHit hit, 1.5f, ~0, QueryTriggerInteraction.Ignore))
            {
                gap = hit.distance;
                return true;
            }
            return false;
        }

        internal static int Add(List<ItemVolume> volumes, float mult)
        {
            // Returns 0 when the multiplier is at or barely above 1, or when there are no volumes.
            if (mult <= 1.001f || volumes.Count == 0) return 0;
            // Rounds to the nearest whole number. For example, 7 volumes at 1.5 gives 3.5, which
            // becomes 4.
            int wanted = Mathf.RoundToInt(volumes.Count * (mult - 1f));
            // Holds the centre and radius of every original and newly placed volume, so clones
            // avoid each other as well as the originals.
            var placed = new List<KeyValuePair<Vector3, float>>();
            foreach (var v in volumes)
                if (v != null) placed.Add(new KeyValuePair<Vector3, float>(v.transform.position, Radius(v.itemVolume)));
            // Shuffles a copy with Fisher–Yates, which spreads clones across sources and lets
            // volumes grow while this copy is iterated.
            var order = new List<ItemVolume>(volumes);
            var rng = new System.Random();
            for (int i = order.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                var tmp = order[i]; order[i] = order[j]; order[j] = tmp;
            }
            int added = 0;
            // There are at most three rounds, and each pushes candidates farther out. For r 0.24,
            // step is 0.56, then 0.64, then 0.72.
            for (int round = 0; round < 3 && added < wanted; round++)
            {
                foreach (var src in order)
                {
                    if (added >= wanted) break;
                    // Large potion volumes are never cloned. A source with no ground under it is
                    // skipped.
                    if (src == null || src.itemVolume == SemiFunc.itemVolume.PotionVolumeLarge) continue;
                    float r = Radius(src.itemVolume);
                    float srcGap;
                    if (!Ground(src.transform.position, out srcGap)) continue;
                    Transform t = src.transform;
                    float step = 2f * r + 0.08f * (round + 1);
                    // Tries right, left, forward and back in that order. The first spot that fits
                    // is used, so a source yields at most one clone per round.
                    Vector3[] dirs = { t.right, -t.right, t.forward, -t.forward };
                    foreach (var d in dirs)
                    {
                        // Directions are flattened to the horizontal, and near-vertical ones are
                        // skipped.
                        var flat = new Vector3(d.x, 0f, d.z);
                        if (flat.sqrMagnitude < 0.01f) continue;
                        Vector3 cand = t.position + flat.normalized * step;
                        float g;
                        // The ground under the candidate must lie within 0.06 of the source's gap,
                        // which keeps clones at the source's surface height.
                        if (!Ground(cand, out g) || Mathf.Abs(g - srcGap) > 0.06f) continue;
                        // Rejects the spot if any non-trigger collider intersects a sphere raised
                        // just above the candidate.
                        if (Physics.CheckSphere(cand + Vector3.up * (r * 0.9f + 0.04f), r * 0.85f, ~0, QueryTriggerInteraction.Ignore)) continue;
                        bool blocked = false;
                        foreach (var p in placed)
                            if (Vector3.Distance(p.Key, cand) < (p.Value + r) * 0.95f) { blocked = true; break; }
                        if (blocked) continue;
                        // The clone copies the source's rotation and parent so it sits in the same
                        // hierarchy.
                        var go = UnityEngine.Object.Instantiate(src.gameObject, cand, t.rotation, t.parent);
                        go.name = "Paprika Volume";
                        var copy = go.GetComponent<ItemVolume>();
                        // A clone without an ItemVolume component is destroyed and not counted.
                        if (copy == null) { UnityEngine.Object.Destroy(go); continue; }
                        volumes.Add(copy);
                        placed.Add(new KeyValuePair<Vector3, float>(cand, r));
                        added++;
                        // Stops after one clone so the next source in the shuffled order gets its
                        // turn.
                        break;
                    }
                }
            }
            return added;
        }
    }
}
