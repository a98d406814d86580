using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimUnified {
  // Public entry point for other mods: register a function that returns true for each inventory
  // cell it claims, so that cell is not used. Passing null removes the registration.
  public static class InventorySlots {
    /// <summary>
    /// Lets callers check which form of this entry point they are talking to.
    /// </summary>
    public const int Version = 1;

    public static void Register(string owner, Func<int, int, bool> isSlot) {
      if (string.IsNullOrEmpty(owner)) return;
      // A null function unregisters the owner; a second call with the same owner replaces the
      // earlier function.
      if (isSlot == null) { Backpack.Providers.Remove(owner); return; }
      Backpack.Providers[owner] = isSlot;
    }

    public static void Unregister(string owner) {
      if (owner != null) Backpack.Providers.Remove(owner);
    }
  }

  // The player's usable bag as a picture: which cells an item may sit in. Width and Height are
  // the inventory's own.
  internal sealed class Backpack {
    internal readonly int Width, Height;
    private readonly bool[] cells;

    // Registered through InventorySlots. A provider returns true to refuse that one cell.
    internal static readonly Dictionary<string, Func<int, int, bool>> Providers
      = new Dictionary<string, Func<int, int, bool>>();
    /// <summary>
    /// Keys of failing providers, collected during enumeration and removed afterwards, since the
    /// dictionary cannot change inside its own foreach.
    /// </summary>
    private static readonly List<string> broken = new List<string>();

    // A cell is usable when no slot claims it and it lies within the player's own rows or, beyond
    // them, is shown on the grid (or, with no grid to ask, when providers are registered).
    internal Backpack(int width, int height, int ownRows, Func<int, int, bool> slot, Func<int, int, bool> shown, bool claimed) {
      // Negative sizes become 0, which gives an empty grid where every Has is false.
      Width = Math.Max(0, width);
      Height = Math.Max(0, height);
      cells = new bool[Width * Height];
      // Row-major. slot is asked for every cell, own rows included, so a claimed cell is never
      // usable.
      for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++) cells[y * Width + x]
          = !slot(x, y) && (y < ownRows || (shown != null ? shown(x, y) : claimed));
    }

    internal bool Has(Vector2i p) {
      // Bounds are checked before indexing, so any position outside the grid is simply not usable.
      return p.x >= 0 && p.y >= 0 && p.x < Width && p.y < Height && cells[p.y * Width + p.x];
    }

    internal bool Holds(ItemDrop.ItemData item) { return Has(item.m_gridPos); }

    internal List<Vector2i> Cells(int firstRow) {
      List<Vector2i> result = new List<Vector2i>();
      for (int y = Math.Max(0, firstRow); y < Height; y++) for (int x = 0; x < Width; x++)
        if (cells[y * Width + x]) result.Add(new Vector2i(x, y));
      return result;
    }

    // Asks the player grid which element each cell has and answers yes only for an element that
    // is present, active, under the same parent and at this cell's position on the grid.
    // A grid that does not present the expected shape gets no answer at all.
    private static Func<int, int, bool> Grid(Inventory inv) {
      InventoryGui g = InventoryGui.instance;
      InventoryGrid grid = g ? g.m_playerGrid : null;
      int w = inv.GetWidth();
      int h = inv.GetHeight();
      // At least 2×2 is needed to read a step on each axis, and the element count must match w*h
      // for the y*w+x indexing to hold.
      if (!grid || grid.m_inventory != inv || grid.m_elements == null || w < 2 || h < 2
          || grid.m_elements.Count != w * h) return null;
      List<InventoryElement> elements = grid.m_elements;
      // Three cells give the origin and the step along each axis.
      Func<int, int, RectTransform> at = (x, y) => {
        InventoryElement e = elements[y * w + x];
        return e ? e.transform as RectTransform : null; };
      RectTransform c00 = at(0, 0), c10 = at(1, 0), c01 = at(0, 1);
      if (!c00 || !c10 || !c01) return null;
      Transform root = c00.parent;
      Vector2 origin = c00.anchoredPosition;
      Vector2 step = new Vector2(c10.anchoredPosition.x - origin.x, c01.anchoredPosition.y - origin.y);
      // A step under one unit means cells overlap, which gives no usable layout.
      if (Mathf.Abs(step.x) < 1f || Mathf.Abs(step.y) < 1f) return null;
      return (x, y) => {
        RectTransform c = at(x, y);
        if (!c || !c.gameObject.activeSelf || c.parent != root) return false;
        // Example: origin (0,0) and step (70,-70) expect cell (2,1) at (140,-70).
        Vector2 want = origin + new Vector2(x * step.x, y * step.y);
        Vector2 got = c.anchoredPosition;
        // A tolerance rather than equality: only the agreement with the grid's own step matters,
        // not the last bit of floating point.
        return Mathf.Abs(got.x - want.x) < 1f && Mathf.Abs(got.y - want.y) < 1f; };
    }

    internal static Backpack Of(Player p) {
      Inventory inv = p.GetInventory();
      // With no readable grid, rows beyond the player's own count as usable only while some
      // provider is registered.
      return new Backpack(inv.GetWidth(), inv.GetHeight(), InventoryExtras.Rows(p), Claimed, Grid(inv), Providers.Count > 0);
    }

    // True when any provider claims the cell. A provider that throws is dropped.
    private static bool Claimed(int x, int y) {
      if (Providers.Count == 0) return false;
      bool claimed = false;
      broken.Clear();
      foreach (KeyValuePair<string, Func<int, int, bool>> provider in Providers) {
        try {
          // The first provider that claims the cell ends the search; later ones are not asked.
          if (provider.Value(x, y)) { claimed = true; break; }
        } catch (Exception e) {
          // A throwing provider counts as not claiming this cell and is never asked again.
          broken.Add(provider.Key);
          Plugin.Log.LogWarning("Inventory slots of " + provider.Key + " not readable, ignored: " + e.Message);
        }
      }
      foreach (string owner in broken) Providers.Remove(owner);
      broken.Clear();
      return claimed;
    }
  }
}
