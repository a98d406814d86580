/*
 * Adds a networked anchor toggle, extra cargo rows for ship containers, and a speed readout on the
 * ship HUD. Anchor state is a bool on the ship's ZDO, so every peer reads the same value. A
 * keypress sends an RPC, only the owner flips the flag, and owner-side physics hooks stop the
 * throttle and damp drift. Container heights are recorded at Awake so Refresh can later reapply or
 * remove the extra rows. The speed label is created lazily and rebuilt whenever a different HUD
 * draws it.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUnified
{
  internal static class ShipExtras
  {
    internal const string AnchorKey = "VU.Anchor";
    static TextMeshProUGUI label;
    static Hud owner;
    static string shown;
    static float nextCargo;
    /// <summary>
    /// Maps each ship container to its height before extra rows were added; Refresh rebuilds
    /// heights from this baseline.
    /// </summary>
    static readonly Dictionary<Container, int> cargo = new Dictionary<Container, int>();
    /// <summary>
    /// Scratch list for destroyed containers, filled during enumeration and removed afterwards
    /// because the dictionary cannot change while it is iterated.
    /// </summary>
    static readonly List<Container> gone = new List<Container>();

    internal static bool Anchored(Ship s) { return s && s.m_nview && s.m_nview.IsValid() && s.m_nview.GetZDO().GetBool(AnchorKey, false); }
    internal static void Register(Ship s)
    {
      // Every instance with a ZDO gets the handler, but Toggle acts only on the owner, so the RPC
      // does nothing on other peers.
      if (s && s.m_nview && s.m_nview.GetZDO() != null)
        s.m_nview.Register("VU_Anchor", delegate(long sender) { if (Sailing.On) Toggle(s); });
    }
    static void Toggle(Ship s)
    {
      if (!s || !s.m_nview.IsValid() || !s.m_nview.IsOwner() || !Settings.Get<bool>("Sailing", "Anchor")) return;
      ZDO z = s.m_nview.GetZDO(); z.Set(AnchorKey, !z.GetBool(AnchorKey, false));
    }
    internal static void Tick(Player p)
    {
      Ship s = p.GetControlledShip();
      if (!s || !Settings.Get<bool>("Sailing", "Anchor") || !Util.InputAllowed()) return;
      KeyCode k = Settings.Key("Sailing", "AnchorKey");
      if (k == KeyCode.None || !Input.GetKeyDown(k)) return;
      // Read before the call: on the owner the toggle runs at once.
      bool was = Anchored(s);
      s.m_nview.InvokeRPC("VU_Anchor");
      p.Message(MessageHud.MessageType.TopLeft, was ? Lang.L("Якорь поднят") : Lang.L("Якорь брошен"));
    }
    /// <summary>
    /// Forces the throttle to Stop on every owner fixed update while anchored, so controls cannot
    /// set sail.
    /// </summary>
    internal static void Hold(Ship s) { if (Anchored(s) && s.m_speed != Ship.Speed.Stop) s.m_speed = Ship.Speed.Stop; }
    /// <summary>
    /// Splits velocity into its part along up and the remainder, and scales only the remainder:
    /// velocity (3,1,0), up (0,1,0) and keep 0.85 give (2.55,1,0), leaving vertical motion
    /// untouched.
    /// </summary>
    internal static Vector3 Damp(Vector3 velocity, Vector3 up, float keep)
    {
      Vector3 vertical = Vector3.Project(velocity, up);
      return vertical + (velocity - vertical) * keep;
    }
    internal static void Settle(Ship s)
    {
      // Applied each fixed update: horizontal drift keeps 85% per step and spin around the ship's
      // up axis loses 15%, so an anchored ship decays toward rest.
      if (!Anchored(s) || !s.m_body) return;
      Vector3 up = s.transform.up;
      s.m_body.linearVelocity = Damp(s.m_body.linearVelocity, up, 0.85f);
      Vector3 spin = Vector3.Project(s.m_body.angularVelocity, up);
      s.m_body.angularVelocity -= spin * 0.15f;
    }

    internal static int ExtraRows(Ship s)
    {
      if (!Modules.Active("Sailing")) return 0;
      ShipRule rule = Sailing.Rule(Utils.GetPrefabName(s.gameObject));
      // A per-ship rule's Cargo wins when it is zero or more; a negative value or no rule falls
      // back to the global setting, and the result is clamped to 0–10 rows.
      return Mathf.Clamp(rule != null && rule.Cargo >= 0 ? rule.Cargo : Settings.Get<int>("Sailing", "CargoRows"), 0, 10);
    }
    // Container's inventory is allocated from m_height in Awake.
    internal static void Cargo(Container c)
    {
      // Runs as an Awake prefix, before the inventory is built from m_height, so the enlarged
      // height is used when it is created; the baseline is saved for Refresh.
      Ship s = c.GetComponentInParent<Ship>();
      if (!s) return;
      cargo[c] = c.m_height;
      int rows = ExtraRows(s);
      if (rows > 0) c.m_height += rows;
    }
    internal static void Refresh(bool on)
    {
      // Container search has a noticeable cost in heavy bases and would otherwise be repeated for
      // every open inventory panel in the same short interval.
      if (on && Time.unscaledTime < nextCargo) return;
      // The throttle applies only when turning rows on; a call with false always runs and also
      // pushes the next allowed time two seconds ahead.
      nextCargo = Time.unscaledTime + 2f;
      gone.Clear();
      foreach (KeyValuePair<Container, int> row in cargo)
      {
        Container c = row.Key;
        if (!c) { gone.Add(c); continue; }
        Ship s = c.GetComponentInParent<Ship>();
        // With on false, or the container no longer under a ship, the target is the recorded
        // baseline; otherwise it is the baseline plus the current extra rows.
        int wanted = row.Value + (on && s ? ExtraRows(s) : 0);
        if (c.m_height != wanted)
        {
          c.m_height = wanted;
          Inventory inv = c.GetInventory();
          // The live inventory is resized along with the container so the open grid and later
          // opens agree.
          if (inv != null) inv.m_height = wanted;
        }
      }
      foreach (Container c in gone) cargo.Remove(c);
    }

    internal static string Line(float speed, bool fast, bool anchored)
    {
      // Speed in m/s times 3.6 gives km/h, so 5 m/s shows as 18.
      return Lang.L("Скорость ") + Mathf.RoundToInt(speed * 3.6f) + Lang.L(" км/ч") +
             (fast ? Lang.L(" · быстрая гребля") : "") + (anchored ? Lang.L(" · якорь") : "");
    }
    internal static void ShowSpeed(Hud hud, Player player)
    {
      Ship s = player ? player.GetControlledShip() : null;
      if (!s || !Sailing.On || !Settings.Get<bool>("Sailing", "ShowSpeed") || !hud.m_shipHudRoot || !hud.m_shipHudRoot.activeSelf)
      {
        if (label) label.gameObject.SetActive(false);
        return;
      }
      // The label is rebuilt when missing or when a different Hud instance is drawing, and any old
      // label is destroyed first.
      if (!label || owner != hud)
      {
        if (label) Object.Destroy(label.gameObject);
        owner = hud;
        RectTransform anchor = hud.m_shipWindIndicatorRoot;
        label = UiText.Create("VU ship speed", anchor ? anchor.parent : hud.m_shipHudRoot.transform, hud.m_gpName);
        label.alignment = TextAlignmentOptions.Center; label.fontSize = 18; label.raycastTarget = false;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        RectTransform r = label.rectTransform; r.sizeDelta = new Vector2(320, 28);
        if (anchor)
        {
          r.anchorMin = r.anchorMax = anchor.anchorMin; r.pivot = new Vector2(.5f, 1f);
          // Sits just below the wind indicator: same anchor, top-centre pivot, shifted down by
          // half the indicator's height plus 6 units.
          r.anchoredPosition = anchor.anchoredPosition - new Vector2(0, anchor.rect.height * .5f + 6);
        }
        // Clearing the cached text forces the new label to be filled on this pass.
        shown = null;
      }
      if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
      // Fast rowing is shown only when the ship's fast mode applies and the throttle is at Slow.
      string line = Line(s.m_body ? s.m_body.linearVelocity.magnitude : 0, Sailing.Fast(s) && s.m_speed == Ship.Speed.Slow, Anchored(s));
      // Text is assigned only when the line differs, so an unchanged reading costs just a string
      // compare.
      if (line != shown) { shown = line; label.text = line; }
    }
    internal static void Reset()
    {
      if (label) Object.Destroy(label.gameObject);
      // Refresh(false) returns every tracked container to its recorded height and drops the
      // destroyed ones.
      label = null; owner = null; shown = null; nextCargo = 0; Refresh(false);
    }
  }

  [HarmonyPatch]
  internal static class ShipExtraHooks
  {
    /// <summary>
    /// Failures are recorded against the Sailing module instead of propagating into the game's
    /// Awake.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Ship), "Awake")]
    static void Awake(Ship __instance) { try { ShipExtras.Register(__instance); } catch (System.Exception e) { Modules.Fault("Sailing", "Anchor", e); } }
    /// <summary>
    /// Prefix and postfix both run only on the owner: Hold stops the throttle before the native
    /// physics step, and Settle damps the velocity it produced.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    static void Hold(Ship __instance)
    { if (Sailing.On && __instance.m_nview && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner()) ShipExtras.Hold(__instance); }
    [HarmonyPostfix, HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    static void Settle(Ship __instance)
    { if (Sailing.On && __instance.m_nview && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner()) ShipExtras.Settle(__instance); }
    [HarmonyPrefix, HarmonyPatch(typeof(Container), "Awake")]
    static void Cargo(Container __instance) { try { ShipExtras.Cargo(__instance); } catch (System.Exception e) { Modules.Fault("Sailing", "Cargo", e); } }
    [HarmonyPostfix, HarmonyPatch(typeof(Hud), "UpdateShipHud")]
    static void Speed(Hud __instance, Player player)
    { if (!Sailing.On) return; try { ShipExtras.ShowSpeed(__instance, player); } catch (System.Exception e) { Modules.Fault("Sailing", "Hud", e); } }
  }
}
