/*
 * Exposes JSON-returning entry points through which an admin menu reads and edits per-creature
 * drop rules, world settings, equipment bindings and world commands. Drop rules live in two
 * scopes: "world" comes from WorldProfile.WorldDrops and "game" from Rules.GameDrops, which is
 * written to drops.json. Each write checks the scope, then the host, then that the
 * AdminIntegration module is active, then the input, before it persists anything. World writes
 * take a CaptureProfile snapshot, change one part of it, force General.ServerLocksRules to "true"
 * and save it with WorldProfile.Save. All methods except GetState catch exceptions and return
 * {Success=false, Message} instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimUnified
{
	public static class AdminBridge
	{
		/// <summary>
		/// Reported to callers as Api in GetState.
		/// </summary>
		public const int ApiVersion = 1;
		/// <summary>
		/// Only these two scope strings are accepted, and the list is echoed back as Scopes.
		/// </summary>
		internal static readonly string[] DropScopes = { "world", "game" };
		private static bool GameHost { get { return Network.ServerSide; } }

		/// <summary>
		/// Any value other than "game" maps to the world rules, so callers check the scope against
		/// DropScopes first.
		/// </summary>
		private static List<DropRule> ScopeRules(string scope)
		{
			return scope == "game" ? Rules.GameDrops : WorldProfile.WorldDrops();
		}

		/// <summary>
		/// A creature counts as customized in a list when that list holds its ReplaceAll marker
		/// row, which SetCreatureDropsScoped writes on every non-clearing save.
		/// </summary>
		private static bool Own(IEnumerable<DropRule> rules, string prefab)
		{
			return rules.Any(r => r.Kind == "Creature" && r.Source == prefab && r.ReplaceAll);
		}

		/// <summary>
		/// Returns the real drop rows: the marker and rows with an empty Item are left out.
		/// </summary>
		private static List<DropRule> RowsOf(IEnumerable<DropRule> rules, string prefab)
		{
			return rules.Where(r => r.Kind == "Creature" && r.Source == prefab && !r.ReplaceAll && !string.IsNullOrEmpty(r.Item)).ToList();
		}

		public static string GetCreatureDrops(string prefab)
		{
			return GetCreatureDropsScoped(prefab, "world");
		}

		public static string GetCreatureDropsScoped(string prefab, string scope)
		{
			try
			{
				if (!DropScopes.Contains(scope)) throw new ArgumentException(Lang.L("Область правил: world или game."));
				GameObject source = ZNetScene.instance?.GetPrefab(prefab);
				// A prefab that cannot be found or has no Character component is rejected.
				if (!source || !source.GetComponent<Character>()) throw new ArgumentException(Lang.L("Неизвестное существо."));
				List<DropRule> visible = ScopeRules(scope);
				// Rows resolve in this order: the scope's own marker, then (world scope only) a
				// marker in the game rules, then the prefab's built-in CharacterDrop list.
				// Example: world scope, Boar marked only in the game rules, gives fromGlobal true
				// and rows from GameDrops.
				bool customized = Own(visible, prefab);
				bool fromGlobal = !customized && scope == "world" && Own(Rules.GameDrops, prefab);
				// Only meaningful in the game scope: it tells the caller that a world rule shadows
				// the game rule in the current world.
				bool onWorld = scope == "game" && Own(WorldProfile.WorldDrops(), prefab);
				List<DropRule> rows = customized ? RowsOf(visible, prefab) : fromGlobal ? RowsOf(Rules.GameDrops, prefab) : new List<DropRule>();
				if (!customized && !fromGlobal)
				{
					CharacterDrop drops = source.GetComponent<CharacterDrop>();
					// Built-in fallback; null entries and entries without a prefab are skipped.
					if (drops)
						foreach (CharacterDrop.Drop x in drops.m_drops.Where(x => x != null && x.m_prefab))
							rows.Add(new DropRule { Source = prefab, Item = x.m_prefab.name, Min = x.m_amountMin, Max = x.m_amountMax, Chance = x.m_chance });
				}
				// Game scope needs only server side; world scope also needs a loaded world with a
				// nonzero id.
				bool writable = scope == "game" ? GameHost : Network.ServerSide && WorldProfile.WorldId != 0;
				return JsonConvert.SerializeObject(new { Success = true, Scope = scope, Scopes = DropScopes, Host = writable, Customized = customized, Inherited = fromGlobal, OverriddenByWorld = onWorld, Enabled = Settings.Get<bool>("Drops", "Enabled"), Rows = rows });
			}
			catch (Exception error) { return JsonConvert.SerializeObject(new { Success = false, Message = error.Message }); }
		}

		public static string SetCreatureDrops(string prefab, string json)
		{
			return SetCreatureDropsScoped(prefab, json, "world");
		}

		public static string SetCreatureDropsScoped(string prefab, string json, string scope)
		{
			try
			{
				// The checks run in a fixed order, so the first failing one decides the message.
				if (!DropScopes.Contains(scope)) throw new ArgumentException(Lang.L("Область правил: world или game."));
				if (scope == "game")
				{
					if (!GameHost) throw new InvalidOperationException(Lang.L("Правила для всей игры меняет хост или одиночная игра."));
				}
				else WorldProfileCodec.RequireHost(Network.ServerSide, WorldProfile.WorldId);
				if (!Modules.Active("AdminIntegration")) throw new InvalidOperationException(Lang.L("Хранилище настроек отключено."));
				GameObject source = ZNetScene.instance?.GetPrefab(prefab);
				// Player prefabs are rejected here even though reading them is allowed.
				if (!source || !source.GetComponent<Character>() || source.GetComponent<Player>()) throw new ArgumentException(Lang.L("Неизвестное существо."));
				// Null input and anything over 64000 characters are refused before parsing.
				if (json == null || json.Length > 64000) throw new ArgumentException(Lang.L("Слишком большой список дропа."));
				// The literal "null" clears the rule: no marker is added, so reads fall back to
				// the game rule or the built-in drops.
				bool clear = json == "null";
				List<DropRule> rows = clear ? new List<DropRule>() : WorldProfileCodec.Rows<DropRule>(json);
				if (rows.Count > 128) throw new ArgumentException(Lang.L("Максимум 128 ячеек."));
				// Any unknown item aborts the whole save before anything is written. Each row is
				// then overwritten to target only this creature, with no biome and levels 1 to
				// 100.
				foreach (DropRule row in rows)
				{
					GameObject item = ObjectDB.instance?.GetItemPrefab(row.Item);
					if (!item || !item.GetComponent<ItemDrop>()) throw new ArgumentException(Lang.L("Неизвестный предмет: ") + row.Item);
					row.Source = prefab;
					row.Kind = "Creature";
					row.Biome = "";
					row.Replace = false;
					row.ReplaceAll = false;
					row.MinLevel = 1;
					row.MaxLevel = 100;
				}
				// Drops every Creature row for this prefab, old marker included, and keeps all
				// other rules.
				List<DropRule> drops = ScopeRules(scope).Where(r => r.Source != prefab || r.Kind != "Creature").ToList();
				// The marker has zero chance and amounts, so it adds no loot by itself.
				if (!clear) drops.Add(new DropRule { Source = prefab, ReplaceAll = true, Chance = 0, Min = 0, Max = 0 });
				drops.AddRange(rows);
				// Game scope is checked through a profile wrapper, written atomically, reloaded
				// and synced. The reply notes when a world marker overrides it in the current
				// world.
				if (scope == "game")
				{
					string text = JsonConvert.SerializeObject(drops, Formatting.Indented);
					WorldProfile.Validate(new WorldProfileData { Drops = text });
					AtomicFile.Write(Path.Combine(Plugin.RulesDir, "drops.json"), text);
					Rules.Reload();
					Network.ForceSync();
					return JsonConvert.SerializeObject(new { Success = true, Message = clear ? Lang.L("Правило дропа для всей игры сброшено.") : Own(WorldProfile.WorldDrops(), prefab) ? Lang.L("Дроп сохранён для всей игры. В этом мире действует своё правило мира.") : Lang.L("Дроп сохранён для всей игры и отправлен клиентам.") });
				}
				// World scope replaces only Drops in a full snapshot, so the other settings and
				// rule lists are kept.
				WorldProfileData profile = CaptureProfile();
				profile.Drops = JsonConvert.SerializeObject(drops);
				profile.Settings["General.ServerLocksRules"] = "true";
				WorldProfile.Save(profile);
				return JsonConvert.SerializeObject(new { Success = true, Message = clear ? Lang.L("Правило мира сброшено; действует правило для всей игры, если оно задано.") : Lang.L("Дроп сохранён в ValheimUnified для этого мира и отправлен клиентам.") });
			}
			catch (Exception error) { return JsonConvert.SerializeObject(new { Success = false, Message = error.Message }); }
		}

		/// <summary>
		/// Turns the current world-scoped settings into strings with TomlTypeConverter and the
		/// current rule lists into JSON. Drops come from the world scope, not from the game rules.
		/// </summary>
		internal static WorldProfileData CaptureProfile()
		{
			return new WorldProfileData
			{
				World = WorldProfile.WorldId,
				Settings = Settings.Entries.Where(x => Settings.WorldSetting(x.Value))
					.ToDictionary(x => x.Key, x => TomlTypeConverter.ConvertToString(Settings.Value(x.Key), x.Value.SettingType)),
				Drops = JsonConvert.SerializeObject(WorldProfile.WorldDrops()),
				Raids = JsonConvert.SerializeObject(Rules.Raids),
				Plants = JsonConvert.SerializeObject(Rules.Plants),
				Surfaces = JsonConvert.SerializeObject(Rules.Surfaces),
				Skills = JsonConvert.SerializeObject(Rules.Skills)
			};
		}

		public static string SetDropEnabled(bool enabled)
		{
			try
			{
				WorldProfileCodec.RequireHost(Network.ServerSide, WorldProfile.WorldId);
				if (!Modules.Active("AdminIntegration")) throw new InvalidOperationException(Lang.L("Хранилище настроек отключено."));
				WorldProfileData profile = CaptureProfile();
				profile.Settings["General.ServerLocksRules"] = "true";
				// Stored as a lowercase string to match the other converted setting values.
				profile.Settings["Drops.Enabled"] = enabled ? "true" : "false";
				WorldProfile.Save(profile);
				return JsonConvert.SerializeObject(new { Success = true, Message = enabled ? Lang.L("Дроп включён для мира.") : Lang.L("Дроп выключен для мира.") });
			}
			catch (Exception error) { return JsonConvert.SerializeObject(new { Success = false, Message = error.Message }); }
		}

		/// <summary>
		/// Looks up the admin plugin and reads its public static IsPanelOpen by reflection. Returns
		/// false if the plugin or instance is missing, the property is absent or null, or any step
		/// throws.
		/// </summary>
		internal static bool AdminPanelOpen
		{
			get
			{
				try
				{
					BepInEx.PluginInfo admin = AdminMenuPlugin.Find();
					return admin != null && admin.Instance &&
						(bool)(admin.Instance.GetType().GetProperty("IsPanelOpen",
							System.Reflection.BindingFlags.Public |
							System.Reflection.BindingFlags.Static)?.GetValue(null, null) ?? false);
				}
				catch { return false; }
			}
		}

		public static string GetState()
		{
			// Unlike the other methods, this one has no catch, so exceptions reach the caller.
			bool writable = Network.ServerSide && WorldProfile.WorldId != 0;
			var settings = Settings.Entries
				.Where(x => Settings.WorldSetting(x.Value)).OrderBy(x => x.Key)
				.Select(x => new
				{
					Id = x.Key,
					Section = x.Value.Definition.Section,
					Key = x.Value.Definition.Key,
					Type = x.Value.SettingType.Name,
					Value = TomlTypeConverter.ConvertToString(Settings.Value(x.Key), x.Value.SettingType),
					Description = Settings.Describe(x.Value),
					Range = x.Value.Description.AcceptableValues?.ToDescriptionString(),
					Status = Modules.All.ContainsKey(x.Value.Definition.Section) ? Modules.All[x.Value.Definition.Section].Fault : null,
					Editable = writable && x.Key != "General.ServerLocksRules"
				}).ToArray();
			// The rule lists are indented JSON strings nested inside the outer JSON.
			return JsonConvert.SerializeObject(new
			{
				Api = ApiVersion,
				Version = "0.12.5",
				Host = writable,
				World = WorldProfile.WorldId,
				WorldProfile = WorldProfile.Current != null,
				Peers = Network.Peers.Count(),
				Rows = settings,
				Drops = JsonConvert.SerializeObject(Rules.Drops, Formatting.Indented),
				Raids = JsonConvert.SerializeObject(Rules.Raids, Formatting.Indented),
				Plants = JsonConvert.SerializeObject(Rules.Plants, Formatting.Indented),
				Surfaces = JsonConvert.SerializeObject(Rules.Surfaces, Formatting.Indented),
				Skills = JsonConvert.SerializeObject(Rules.Skills, Formatting.Indented)
			});
		}

		public static string GetEquipmentBindings(string module)
		{
			try
			{
				// Only modules listed in EquipmentBindings.Sections are accepted.
				if (!EquipmentBindings.Sections.Contains(module))
					throw new ArgumentException(Lang.L("Поддерживаются Diving и VeinMining."));
				return JsonConvert.SerializeObject(new
				{
					Success = true,
					Rows = EquipmentBindings.Get(module),
					Host = Network.ServerSide && WorldProfile.WorldId != 0
				});
			}
			catch (Exception error) { return JsonConvert.SerializeObject(new { Success = false, Message = error.Message }); }
		}

		public static string SetEquipmentBindings(string module, string json)
		{
			try
			{
				WorldProfileCodec.RequireHost(Network.ServerSide, WorldProfile.WorldId);
				if (!Modules.Active("AdminIntegration")) throw new InvalidOperationException(Lang.L("Хранилище настроек остановлено."));
				if (!EquipmentBindings.Sections.Contains(module))
					throw new ArgumentException(Lang.L("Поддерживаются Diving и VeinMining."));
				List<EquipmentRequirement> bindings = EquipmentBindings.Parse(json);
				WorldProfileData profile = CaptureProfile();
				// The parsed list is serialized again and stored as a string setting named after
				// the module.
				profile.Settings[module + ".RequiredEquipment"] = TomlTypeConverter.ConvertToString(JsonConvert.SerializeObject(bindings), typeof(string));
				profile.Settings["General.ServerLocksRules"] = "true";
				WorldProfile.Save(profile);
				return JsonConvert.SerializeObject(new { Success = true, Message = Lang.L("Привязки и бонусы экипировки сохранены для мира и отправлены клиентам.") });
			}
			catch (Exception error) { return JsonConvert.SerializeObject(new { Success = false, Message = error.Message }); }
		}

		public static string Execute(string command, string payload)
		{
			try
			{
				// The world id is read once so that host checks and payload decoding use the same
				// world.
				long id = WorldProfile.WorldId;
				WorldProfileCodec.RequireHost(Network.ServerSide, id);
				if (!Modules.Active("AdminIntegration")) throw new InvalidOperationException(Lang.L("Модуль интеграции остановлен: F8 для повторной попытки."));
				// Tick runs before every command.
				WorldProfile.Tick();
				// "apply" saves the decoded payload, "reset" removes the world profile and "retry"
				// reloads the plugin.
				if (command == "apply") WorldProfile.Save(WorldProfileCodec.Read(payload, id));
				else if (command == "reset") WorldProfile.Remove();
				else if (command == "retry") Plugin.Reload();
				else throw new ArgumentException(Lang.L("Неизвестная команда интеграции."));
				return JsonConvert.SerializeObject(new { Success = true, Message = Lang.L("Настройки этого мира применены и отправлены клиентам.") });
			}
			catch (Exception error)
			{
				// Failures are also logged as warnings, unlike in the other methods.
				Plugin.Log.LogWarning("AdminMenu integration: " + error.Message);
				return JsonConvert.SerializeObject(new { Success = false, Message = error.Message });
			}
		}
	}
}
