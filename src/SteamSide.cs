using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
	// What OBBERIO can rely on in this game build.
	internal static class SteamSide
	{
		// Steam socket type present and a Steamworks assembly loaded.
		internal static readonly bool Present;
		// Why Present is false, empty when it is true.
		internal static readonly string Why;

		static SteamSide()
		{
			// GetType with throwOnError false yields null for a missing type, so an older game
			// build gives false here instead of an exception.
			bool sockOk = typeof(ZNet).Assembly.GetType("ZSteamSocket", false) != null;
			bool steamOk = FindLoaded("Steamworks.SteamAPI");
			Present = sockOk && steamOk;
			// When both checks fail, Why names only the missing socket type.
			Why = !sockOk ? "no ZSteamSocket on this game build" : !steamOk ? "no Steamworks assembly loaded" : "";
		}

		static bool FindLoaded(string fullName)
		{
			// Only assemblies already loaded when the static constructor runs are scanned; it runs
			// once, so an assembly loaded later is never seen.
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				try
				{
					// An assembly that throws during the lookup is skipped so the scan goes on to
					// the rest.
					if (a.GetType(fullName, false) != null)
					{
						return true;
					}
				}
				catch (Exception)
				{
				}
			}
			return false;
		}
	}

	// A player with a full bag skips claiming drops it can't carry, so others
	// can still pick them up.
	[HarmonyPatch]
	internal static class PickupClaimGuard
	{
		public static ConfigEntry<bool> ConfigEnabled;

		// The player currently inside Player.AutoPickup.
		static Player s_picking;

		internal static long Skipped;

		public static void InitConfig(ConfigFile config)
		{
			ConfigEnabled = config.Bind("10 - Server Authority", "Auto-Pickup Claims Only What You Can Carry", true,
				Cfg.Adv("A player with a full bag no longer blocks others from picking up items."));
		}

		[HarmonyPatch(typeof(Player), "AutoPickup")]
		[HarmonyPrefix]
		static void AutoPickup_Prefix(Player __instance) => s_picking = __instance;

		// Finalizer, not Postfix: it clears the player even if AutoPickup throws.
		[HarmonyPatch(typeof(Player), "AutoPickup")]
		[HarmonyFinalizer]
		static void AutoPickup_Finalizer() => s_picking = null;

		[HarmonyPatch(typeof(ItemDrop), "RequestOwn")]
		[HarmonyPrefix]
		static bool RequestOwn_Prefix(ItemDrop __instance)
		{
			Player picker = s_picking;
			// s_picking is set only between the AutoPickup prefix and finalizer, so RequestOwn
			// calls from anywhere else keep vanilla behaviour.
			if (picker == null || ConfigEnabled == null || !ConfigEnabled.Value || __instance == null)
			{
				return true; // vanilla
			}
			ItemDrop.ItemData item = __instance.m_itemData;
			Inventory inv = picker.GetInventory();
			if (item == null || inv == null)
			{
				return true;
			}
			// Both room and weight must hold. With 298 carried, a 3-weight item and a max of 300,
			// the total is 301, so the claim is skipped.
			if (inv.CanAddItem(item) && item.GetWeight() + inv.GetTotalWeight() <= picker.GetMaxCarryWeight())
			{
				return true; // it fits one way or another: merge or empty slot
			}
			Skipped++;
			// A false prefix result makes Harmony skip the original RequestOwn.
			return false; // a bag that can't take it leaves the item for others
		}
	}
}
