using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimUnified {
  // Automatic appliance fuelling. Smelters, fireplaces, cooking stations and shield generators pull
  // fuel (and, for smelters, the next ore) from chests in range; tamed animals fetch one food they
  // can eat. A chest is leased before anything is taken from it, and only what was withdrawn is
  // applied to the device.
  internal static class AutoConsumption {
    /// <summary>
    /// Every fuel-taking device or tame whose network view was valid at Awake/Start; pruned at the
    /// top of each Tick.
    /// </summary>
    private static readonly HashSet<ZNetView> index = new HashSet<ZNetView>();
    /// <summary>
    /// Earliest unscaled time at which a device may be checked again.
    /// </summary>
    private static readonly Dictionary<ZNetView, float> checks = new Dictionary<ZNetView, float>();
    private static readonly HashSet<ZNetView> waiting = new HashSet<ZNetView>();
    /// <summary>
    /// Lease failure messages already logged, so each distinct message is logged once until Reset.
    /// </summary>
    private static readonly HashSet<string> warned = new HashSet<string>();
    /// <summary>
    /// owned and stale are scratch lists reused every pass to avoid allocations.
    /// </summary>
    private static readonly List<ZNetView> owned = new List<ZNetView>();
    private static readonly List<ZNetView> stale = new List<ZNetView>();
    private static int cursor;

    private sealed class Demand {
      internal string Role;
      internal string[] Items;
      internal int Capacity;
    }

    internal static void Add(Component component) {
      ZNetView view = component.GetComponent<ZNetView>();
      if (view && view.IsValid()) index.Add(view);
    }

    internal static void Reset() {
      index.Clear(); checks.Clear(); waiting.Clear(); warned.Clear();
      cursor = 0;
    }

    internal static void ApplyTick() { }

    /// <summary>
    /// Any role other than the four named ones maps to SupplySmelters, so "Fuel" and "Ore" share
    /// one toggle.
    /// </summary>
    private static bool On(string role) {
      string toggle = role == "Food" ? "FeedAnimals" : role == "Fire" ? "SupplyFireplaces"
        : role == "Cooking" ? "SupplyCookingFuel" : role == "Shield" ? "SupplyShields" : "SupplySmelters";
      return Modules.Active("NearbyResources") && Settings.Get<bool>("NearbyResources", toggle);
    }

    // Only devices this client owns are served. Each pass probes a limited number of them,
    // starting where the previous pass stopped, and serves at most the allowed count.
    internal static void Tick() {
      if (!Network.Ready || !Modules.Active("NearbyResources")) return;
      // Destroyed or invalid views are dropped first, and checks and waiting are then trimmed to
      // index, so no table keeps a dead view.
      index.RemoveWhere(v => !v || !v.IsValid());
      stale.Clear();
      foreach (ZNetView view in checks.Keys) if (!view || !index.Contains(view)) stale.Add(view);
      foreach (ZNetView view in stale) checks.Remove(view);
      stale.Clear();
      waiting.RemoveWhere(v => !v || !index.Contains(v));
      owned.Clear();
      foreach (ZNetView view in index) if (view.IsOwner()) owned.Add(view);
      if (owned.Count == 0) return;
      int probes = Settings.Get<int>("NearbyResources", "DevicesPerPass");
      int services = 0;
      int allowed = Settings.Get<int>("NearbyResources", "ConsumerResultsPerFrame");
      // owned can shrink between passes, so the saved cursor is folded back into range before use.
      cursor %= owned.Count;
      // step < owned.Count keeps a device from being probed twice in a pass when probes exceeds
      // the owned count.
      for (int step = 0; step < probes && step < owned.Count; step++) {
        if (services >= allowed) break;
        ZNetView view = owned[(cursor + step) % owned.Count];
        // A served device counts against the budget. A miss keeps probing.
        bool attempted = false;
        try { attempted = Serve(view); }
        catch (Exception e) { Containers.Warn("Supply " + (view ? Utils.GetPrefabName(view.gameObject) : "?"), e); }
        if (attempted) services++;
      }
      // Example: 10 owned, probes 4, cursor 8 probes 8, 9, 0, 1 and the next pass starts at 2.
      cursor = (cursor + probes) % owned.Count;
      owned.Clear();
    }

    // Returns true when items were withdrawn from a chest and applied to the device.
    private static bool Serve(ZNetView view) {
      if (Legacy(view)) return false;
      // Waiting devices retry every probe; others check no faster than the base interval.
      float next;
      if (!waiting.Contains(view) && checks.TryGetValue(view, out next)
          && Time.unscaledTime < next) return false;
      // Stamped before any work, so a miss or an exception still waits a full interval.
      checks[view] = Time.unscaledTime + Settings.Get<float>("NearbyResources", "ConsumerInterval");
      Demand need = Need(view);
      // A device with nothing to take leaves the waiting set and falls back to the interval.
      if (need == null || need.Capacity < 1) { waiting.Remove(view); return false; }
      // With LeaveLastItem a chest qualifies only when it holds at least two units of the item.
      int reserve = Settings.Get<bool>("NearbyResources", "LeaveLastItem") ? 1 : 0;
      foreach (Container chest in Nearby(view)) {
        // Items are tried in the order Need listed them; the first one this chest can spare wins.
        string item = need.Items.FirstOrDefault(prefab => Available(chest, prefab) > reserve);
        if (item == null) continue;
        // A chest serving another process waits instead of feeding two devices at once.
        string message;
        LeaseState state = Lease.Acquire(chest, LeasePurpose.Feed, view.GetZDO().m_uid, out message,
          false);
        // Returns at once without trying further chests; waiting makes the next probe skip the
        // interval check.
        if (state == LeaseState.Waiting) { waiting.Add(view); return false; }
        if (state == LeaseState.Failed) {
          if (message != null && warned.Add(message)) Plugin.Log.LogInfo("Supply skipped a chest: " + message);
          continue;
        }
        waiting.Remove(view);
        // A tame takes one item. Example: batch 10, 5 in the chest, room for 8, leave one gives
        // min(10, 8, 5 - 1) = 4.
        int amount = BatchLimit(need.Role == "Food" ? 1 : Settings.Get<int>("NearbyResources", "ConsumerBatch"),
          Available(chest, item), need.Capacity, reserve > 0);
        if (amount < 1) continue;
        List<ItemDrop.ItemData> taken = new List<ItemDrop.ItemData>();
        // Withdraw may yield fewer than amount; only the returned stacks in taken are applied.
        if (ExactInventory.Withdraw(chest.GetInventory(), i => Util.Prefab(i) == item
            && i.m_worldLevel >= Game.m_worldLevel, amount, taken) < 1) continue;
        Apply(view, need.Role, item, taken);
        // After a successful batch the device is checked again within a second at most.
        checks[view] = Time.unscaledTime + Math.Min(1f,
          Settings.Get<float>("NearbyResources", "ConsumerInterval"));
        return true;
      }
      // No chest in range could serve this device.
      waiting.Remove(view);
      return false;
    }

    // Units of the prefab a chest can give: of the current world level and not equipped.
    private static int Available(Container c, string prefab) {
      int amount = 0;
      foreach (ItemDrop.ItemData item in c.GetInventory().GetAllItems())
        if (Util.Prefab(item) == prefab && item.m_worldLevel >= Game.m_worldLevel && !item.m_equipped)
          amount += item.m_stack;
      return amount;
    }

    // What this device currently wants, and how much of it fits. No demand (infinite fuel, a
    // full device, an animal that is not hungry) gives null.
    private static Demand Need(ZNetView view) {
      ZDO z = view.GetZDO();
      string protectedList = Settings.Get<string>("NearbyResources", "ProtectedFuelPrefabs");
      // Drops empty names, protected prefabs and duplicates while keeping the original order.
      Func<IEnumerable<string>, string[]> accept = list => list
        .Where(x => !string.IsNullOrEmpty(x) && !Settings.InList(x, protectedList)).Distinct().ToArray();
      Smelter smelter = view.GetComponent<Smelter>();
      // Fuel is asked for before ore when a chest in range can spare it, so a smelter short of
      // both gets fuel on this check and ore on a later one.
      if (smelter && On("Fuel")) {
        if (smelter.m_maxFuel > 0 && smelter.m_fuelItem) {
          int fits = Capacity(z, "Fuel");
          string[] items = accept(new[] { smelter.m_fuelItem.gameObject.name });
          int spare = Settings.Get<bool>("NearbyResources", "LeaveLastItem") ? 1 : 0;
          if (fits > 0 && items.Length > 0 && Nearby(view).Any(c => items.Any(i => Available(c, i) > spare)))
            return new Demand { Role = "Fuel", Items = items, Capacity = fits };
        }
        if (smelter.m_maxOre > 0) {
          int fits = Capacity(z, "Ore");
          // Conversion entries without a source item are skipped.
          string[] ores = accept(smelter.m_conversion.Where(c => c.m_from).Select(c => c.m_from.gameObject.name));
          if (fits > 0 && ores.Length > 0) return new Demand { Role = "Ore", Items = ores, Capacity = fits };
        }
        return null;
      }
      Tameable animal = view.GetComponent<Tameable>();
      if (animal) {
        // Only a hungry, calm, living tame fetches one of the items it can consume.
        if (!On("Food") || !animal.IsTamed() || !animal.IsHungry() || !animal.m_monsterAI
            || animal.m_monsterAI.IsAlerted() || animal.m_character.IsDead()
            || animal.m_monsterAI.m_consumeItems == null) return null;
        string[] foods = accept(animal.m_monsterAI.m_consumeItems.Where(i => i)
          .Select(i => i.gameObject.name));
        if (foods.Length == 0) return null;
        return new Demand { Role = "Food", Items = foods, Capacity = 1 };
      }
      Fireplace fire = view.GetComponent<Fireplace>();
      if (fire) {
        if (!On("Fire") || fire.m_infiniteFuel || !fire.m_fuelItem) return null;
        string[] items = accept(new[] { fire.m_fuelItem.gameObject.name });
        int fits = Capacity(z, "Fire");
        return fits > 0 && items.Length > 0 ? new Demand { Role = "Fire", Items = items, Capacity = fits } : null;
      }
      CookingStation kitchen = view.GetComponent<CookingStation>();
      if (kitchen) {
        if (!On("Cooking") || !kitchen.m_useFuel || !kitchen.m_fuelItem) return null;
        string[] items = accept(new[] { kitchen.m_fuelItem.gameObject.name });
        int fits = Capacity(z, "Cooking");
        return fits > 0 && items.Length > 0 ? new Demand { Role = "Cooking", Items = items, Capacity = fits } : null;
      }
      ShieldGenerator shield = view.GetComponent<ShieldGenerator>();
      if (shield) {
        if (!On("Shield")) return null;
        string[] items = accept(shield.m_fuelItems.Where(i => i).Select(i => i.gameObject.name));
        int fits = Capacity(z, "Shield");
        return fits > 0 && items.Length > 0 ? new Demand { Role = "Shield", Items = items, Capacity = fits } : null;
      }
      return null;
    }

    // Chests in range that may supply devices, nearest first.
    private static IEnumerable<Container> Nearby(ZNetView view) {
      float range = Settings.Get<float>("NearbyResources", "ConsumerRange");
      Vector3 at = view.transform.position;
      // ToArray takes a snapshot, so the chest index is not enumerated while items are being
      // withdrawn.
      return Containers.Index.Where(c => Containers.Zdo(c) != null && Containers.Ordinary(c)
          && !Containers.InUseByOther(c) && ChestAccess.ConsumerAllowed(c)
          && (!Settings.Get<bool>("NearbyResources", "PlayerBuiltOnly") || c.m_piece && c.m_piece.GetCreator() != 0L)
          && Vector3.Distance(at, c.transform.position) <= range)
        .OrderBy(c => (c.transform.position - at).sqrMagnitude).ToArray();
    }

    // Never more than requested or than fits; with leaveOne one unit stays in the chest.
    internal static int BatchLimit(int requested, int available, int capacity, bool leaveOne) {
      // The outer Max clamps negatives: nothing available with leaveOne gives -1, returned as 0.
      return Math.Max(0, Math.Min(Math.Min(requested, capacity), available - (leaveOne ? 1 : 0)));
    }

    // Free capacity of the device in whole units, read from its stored state.
    private static int Capacity(ZDO z, string role) {
      GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
      if (!prefab) return 0;
      float fuel = z.GetFloat(ZDOVars.s_fuel, 0f);
      Smelter smelter = prefab.GetComponent<Smelter>();
      if (role == "Fuel") return smelter
        ? Math.Max(0, (int)Math.Floor(Production.Scaled(smelter.m_maxFuel, Production.Capacity) - fuel)) : 0;
      if (role == "Ore") return smelter
        ? Math.Max(0, Production.Scaled(smelter.m_maxOre, Production.Capacity) - z.GetInt(ZDOVars.s_queued, 0)) : 0;
      if (role == "Fire") {
        Fireplace fire = prefab.GetComponent<Fireplace>();
        return fire ? Math.Max(0, (int)Math.Floor(fire.m_maxFuel - fuel)) : 0;
      }
      if (role == "Cooking") {
        CookingStation kitchen = prefab.GetComponent<CookingStation>();
        return kitchen && kitchen.m_useFuel ? Math.Max(0, (int)Math.Floor(kitchen.m_maxFuel - fuel)) : 0;
      }
      if (role == "Shield") {
        ShieldGenerator shield = prefab.GetComponent<ShieldGenerator>();
        // A shield whose ZDO has no fuel key is taken to hold its default fuel; the other devices
        // fall back to 0.
        return shield ? Math.Max(0, (int)Math.Floor(shield.m_maxFuel - z.GetFloat(ZDOVars.s_fuel,
          shield.m_defaultFuel))) : 0;
      }
      return role == "Food" ? 1 : 0;
    }

    // Hands the withdrawn items to the device with the same effects a player's own loading makes.
    // A tame consumes the single item it fetched.
    private static void Apply(ZNetView view, string role, string item, List<ItemDrop.ItemData> taken) {
      // All withdrawn stacks of one prefab are added as a single amount.
      int count = taken.Sum(i => i.m_stack);
      Transform t = view.transform;
      if (role == "Fuel") {
        Smelter s = view.GetComponent<Smelter>();
        s.SetFuel(Math.Min(s.m_maxFuel, s.GetFuel() + count));
        s.m_fuelAddedEffects.Create(t.position, t.rotation, t, 1f, -1, default(ZDOID));
      } else if (role == "Ore") {
        Smelter s = view.GetComponent<Smelter>();
        // Each unit is queued separately and keeps its own cheated flag.
        foreach (ItemDrop.ItemData i in taken) for (int n = 0; n < i.m_stack; n++) s.QueueOre(item, i.m_cheated);
        s.m_oreAddedEffects.Create(t.position, t.rotation, null, 1f, -1, default(ZDOID));
      } else if (role == "Fire")
        view.GetComponent<Fireplace>().RPC_AddFuelAmount(ZNet.GetUID(), count);
      else if (role == "Cooking") {
        CookingStation k = view.GetComponent<CookingStation>();
        k.SetFuel(Math.Min(k.m_maxFuel, k.GetFuel() + count));
        k.m_fuelAddedEffects.Create(t.position, t.rotation, t, 1f, -1, default(ZDOID));
      } else if (role == "Shield") {
        ShieldGenerator s = view.GetComponent<ShieldGenerator>();
        s.SetFuel(Math.Min(s.m_maxFuel, s.GetFuel() + count));
        s.m_fuelAddedEffects.Create(t.position, t.rotation, t, 1f, -1, default(ZDOID));
      } else {
        Tameable tame = view.GetComponent<Tameable>();
        // The food prefab is looked up by the item name the tame fetched.
        ItemDrop food = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>();
        tame.OnConsumedItem(food);
        Humanoid humanoid = tame.m_character as Humanoid;
        if (humanoid) humanoid.m_consumeItemEffects.Create(tame.transform.position,
          Quaternion.identity, null, 1f, -1, default(ZDOID));
        tame.m_monsterAI.m_animator.SetTrigger("consume");
      }
    }

    // Settles a ticket left on the device by an older version. The ticket is read once and
    // cleared first so it cannot be settled twice; what no longer fits is dropped beside the device.
    private static bool Legacy(ZNetView view) {
      ZDO z = view.GetZDO();
      string raw = z.GetString("VU.ConsumerTicket", "");
      if (raw.Length == 0) return false;
      // Cleared before parsing, so a ticket that fails to deserialize is not met again on later
      // probes.
      z.Set("VU.ConsumerTicket", "");
      ConsumerTicket ticket = JsonConvert.DeserializeObject<ConsumerTicket>(raw);
      if (ticket == null || ticket.State == "Applied") return true;
      ZDO chest = ZDOMan.instance.GetZDO(new ZDOID(ticket.ContainerUser, ticket.ContainerId));
      if (chest == null) return true;
      string json = chest.GetString("VU.ConsumerLedger", "");
      if (json.Length == 0) return true;
      Dictionary<string, ConsumerTicket> ledger = JsonConvert.DeserializeObject<Dictionary<string, ConsumerTicket>>(json);
      ConsumerTicket mine;
      // Only a Reserved ledger entry with the same id and stored items, keyed by device user and
      // id, is settled.
      if (ledger == null || !ledger.TryGetValue(ticket.MachineUser + ":" + ticket.MachineId, out mine)
          || mine.Id != ticket.Id || mine.State != "Reserved" || string.IsNullOrEmpty(mine.Data)) return true;
      List<ItemDrop.ItemData> held = ExactInventory.Load(mine.Data).GetAllItems();
      int fits = Capacity(z, ticket.Role);
      List<ItemDrop.ItemData> absorbed = new List<ItemDrop.ItemData>();
      foreach (ItemDrop.ItemData hold in held) {
        ItemDrop.ItemData part = hold.Clone();
        // Example: room for 5 with held stacks of 3 and 4 absorbs 3, then 2, and drops 2 one unit
        // above the device.
        part.m_stack = Math.Max(0, Math.Min(fits, hold.m_stack)); fits -= part.m_stack;
        if (part.m_stack > 0) absorbed.Add(part);
        int extra = hold.m_stack - part.m_stack;
        if (extra > 0) ItemDrop.DropItem(hold, extra,
          view.transform.position + Vector3.up, Quaternion.identity);
      }
      // When the role is switched off, everything that would have fit is dropped instead.
      if (absorbed.Count > 0 && On(ticket.Role)) Apply(view, ticket.Role, ticket.Item, absorbed);
      else foreach (ItemDrop.ItemData hold in absorbed)
        ItemDrop.DropItem(hold, hold.m_stack, view.transform.position + Vector3.up, Quaternion.identity);
      Plugin.Log.LogWarning("Legacy supply ticket " + ticket.Id + " settled at "
        + Utils.GetPrefabName(view.gameObject));
      return true;
    }
  }

  [HarmonyPatch]
  internal static class ConsumerHooks {
    [HarmonyPostfix, HarmonyPatch(typeof(Smelter), "Awake")]
    private static void Smelter(Smelter __instance) {
      // Add ignores components whose network view is not yet valid.
      Modules.Run("ConsumerTransport", () => AutoConsumption.Add(__instance)); }
    [HarmonyPostfix, HarmonyPatch(typeof(Fireplace), "Awake")]
    private static void Fire(Fireplace __instance) {
      Modules.Run("ConsumerTransport", () => AutoConsumption.Add(__instance)); }
    [HarmonyPostfix, HarmonyPatch(typeof(CookingStation), "Awake")]
    private static void Cooking(CookingStation __instance) {
      Modules.Run("ConsumerTransport", () => AutoConsumption.Add(__instance)); }
    [HarmonyPostfix, HarmonyPatch(typeof(ShieldGenerator), "Start")]
    private static void Shield(ShieldGenerator __instance) {
      Modules.Run("ConsumerTransport", () => AutoConsumption.Add(__instance)); }
    [HarmonyPostfix, HarmonyPatch(typeof(Tameable), "Awake")]
    private static void Animal(Tameable __instance) {
      Modules.Run("ConsumerTransport", () => AutoConsumption.Add(__instance)); }
  }
}
