/*
 * Reads per-world rule profiles from JSON. WorldProfileData carries the world id, the schema, a
 * settings map and five rule lists kept as JSON array text, which Rows later parses into typed
 * lists; every failure throws with a localized message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ValheimUnified {
  // ----- separable world profiles -------------------------------------------

  internal sealed class WorldProfileData {
    public long World;
    public int Schema = 1;
    public Dictionary<string, string> Settings = new Dictionary<string, string>();
    public string Drops = "[]", Raids = "[]", Plants = "[]",
      Surfaces = "[]", Skills = "[]";
  }

  internal static class WorldProfileCodec {
    internal static void RequireHost(bool host, long world) {
      if (!host || world == 0) throw new InvalidOperationException(Lang.L(
        "Настройки мира может менять только хост в загруженном мире."));
    }

    // Validates size, schema, world id and every setting.
    internal static WorldProfileData Read(string json, long world) {
      // The length limit is checked before parsing, and a null text is refused the same way.
      if (json == null || json.Length > 240000) throw new ArgumentException(
        Lang.L("Размер правил превышает 240000 символов."));
      var data = JsonConvert.DeserializeObject<WorldProfileData>(json);
      // Missing JSON keys keep the initializers, so an absent Schema passes, but an absent World
      // stays 0 and only matches world 0.
      if (data == null || data.Schema != 1 || data.World != world || data.Settings == null)
        throw new ArgumentException(Lang.L("Неверная версия или идентификатор мира."));
      if (data.Settings.Count > 256) throw new ArgumentException(Lang.L("Слишком много параметров."));
      foreach (var pair in data.Settings) if (pair.Key == null || pair.Key.Length > 150
          || pair.Value == null || pair.Value.Length > 16000)
        throw new ArgumentException(Lang.L("Недопустимый параметр."));
      Migrations.Rewrite(data.Settings, true);
      // Set after Rewrite, so it overrides any value the input carried.
      data.Settings["General.ServerLocksRules"] = "true";
      return data;
    }

    internal static List<T> Rows<T>(string json) {
      var rows = JsonConvert.DeserializeObject<List<T>>(json ?? "[]");
      if (rows == null) throw new ArgumentException(
        Lang.L("Правила должны быть JSON-массивом."));
      // Text "[null]" fails here; text "null" gives a null list and fails in the check above.
      if (rows.Count > 2048 || rows.Exists(x => x == null))
        throw new ArgumentException(Lang.L(
          "Максимум 2048 правил; пустые строки запрещены."));
      return rows;
    }
  }
}
