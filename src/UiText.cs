/*
 * Picks a font for new TextMeshPro labels and builds them. GameFont tries the source text's font,
 * then the HUD hover-name font, then the first loaded font asset, and caches that last find;
 * Create uses the result and copies the source's material only when the chosen font is the
 * source's own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimUnified {
  internal static class UiText {
    static TMPro.TMP_FontAsset fallback;
    internal static TMPro.TMP_FontAsset GameFont(TMPro.TMP_Text source) {
      if (source && source.font) return source.font;
      if (Hud.instance && Hud.instance.m_hoverName && Hud.instance.m_hoverName.font)
        return Hud.instance.m_hoverName.font;
      // The scan over every loaded font asset runs only while the cache is empty or its object has
      // been destroyed.
      if (!fallback) fallback = UnityEngine.Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>()
        .FirstOrDefault(f => f);
      return fallback;
    }

    internal static TMPro.TextMeshProUGUI Create(string name, Transform parent,
      TMPro.TMP_Text source) {
      // The object stays hidden while the text component is added and the
      // copied font/material are applied, then it is shown.
      var go = new GameObject(name, typeof(RectTransform));
      go.SetActive(false);
      if (parent) {
        go.layer = parent.gameObject.layer;
        go.transform.SetParent(parent, false);
      }
      var text = go.AddComponent<TMPro.TextMeshProUGUI>();
      var font = GameFont(source);
      if (font) text.font = font;
      if (source && source.font == font && source.fontSharedMaterial)
        text.fontSharedMaterial = source.fontSharedMaterial;
      go.SetActive(true);
      return text;
    }
  }
}
