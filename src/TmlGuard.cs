/*
 * Two independent helpers share this file. Capture stores the setting entries as they were bound,
 * and Run, a coroutine, waits two frames and, when the addon's GUID is among loaded plugins, calls
 * Warn, which compares each stored entry by reference with the live static field and logs one
 * warning. Capture has to run before any entry is replaced, or no change can be detected.
 * ObberioStatsSection turns the API queries into display rows of label, value, state and tooltip.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriRio
{
	// Warns once when the TooManyLags OBBERIO Addon is installed, listing the OBBERIO
	// settings whose entries it replaced since startup.
	internal static class TmlGuard
	{
		internal const string TmlGuid = "botanic.toomanylags.fgnaddon";

		static ConfigEntry<bool> s_auth, s_own, s_ownSel, s_creatures, s_station;

		// The warning is written once per session.
		internal static bool Warned;

		/// <summary>
		/// Looks the GUID up among the plugins the chainloader has registered at the moment of the
		/// call.
		/// </summary>
		internal static bool Present => Chainloader.PluginInfos.ContainsKey(TmlGuid);

		// Records the setting entries as OBBERIO bound them.
		internal static void Capture()
		{
			s_auth = BelriRio.ConfigEnableServerAuthority;
			s_own = BelriRio.ConfigEnableServerOwnership;
			s_ownSel = BelriRio.ConfigEnableServerOwnershipSelective;
			s_creatures = CreatureOwnership.ConfigEnabled;
			s_station = StationRouter.ConfigEnabled;
		}

		internal static IEnumerator Run(MonoBehaviour host)
		{
			yield return null;
			// The check is deferred two frames, so entries replaced during those frames are
			// counted as changed.
			yield return null; // two frames later
			if (!Present)
			{
				LoggerOptions.LogDebug("[TmlGuard] TML not present (TooManyLags OBBERIO Addon): nothing to do.");
				yield break;
			}
			Warn();
		}

		// Lists the settings whose live entries differ from the captured ones.
		static void Warn()
		{
			if (Warned)
			{
				return;
			}
			// Set before the list is built, so later calls return at once even if logging fails.
			Warned = true;
			List<string> changed = new List<string>();
			void Note(string name, ConfigEntry<bool> ours, ConfigEntry<bool> live)
			{
				// Compares object identity, not values: a replaced entry with the same value is
				// still listed, and a null captured entry is ignored.
				if (ours != null && ours != live)
				{
					// For example: "Server ownership (your setting True, active False)"; a null
					// live entry shows "?".
					changed.Add(string.Format("{0} (your setting {1}, active {2})", name, ours.Value, live != null ? live.Value.ToString() : "?"));
				}
			}
			Note("Server-Side Simulation", s_auth, BelriRio.ConfigEnableServerAuthority);
			Note("Server ownership", s_own, BelriRio.ConfigEnableServerOwnership);
			Note("Selective ownership", s_ownSel, BelriRio.ConfigEnableServerOwnershipSelective);
			Note("Creature ownership", s_creatures, CreatureOwnership.ConfigEnabled);
			Note("Station routing", s_station, StationRouter.ConfigEnabled);
			BelriRio.Log?.LogWarning(
				"TooManyLags OBBERIO Addon (" + TmlGuid + ") is installed. It is NOT endorsed or tested by the OBBERIO team; " +
				"we don't know whether it works. It overrides OBBERIO settings and patches OBBERIO's own code at runtime. " +
				(changed.Count > 0
					? "Overridden now: " + string.Join("; ", changed) + ". "
					: "") +
				"If something breaks, test with OBBERIO alone before reporting it to us.");
		}
	}

	// Networking (OBBERIO) section of the in-game stats panel, refreshed once a second.
	internal static class ObberioStatsSection
	{
		internal const string Id = "obberio";
		internal const string Title = "Networking (OBBERIO)";
		internal const int Order = 200;
		internal const float RefreshSeconds = 1f;

		// Thresholds for the health states: send queue in bytes,
		// worst ping in ms. Orange = worth watching, red = the link can't keep up.
		const int QueueBadBytes = 256 * 1024;
		/// <summary>
		/// The comparisons below are strict: a queue of 65536 bytes is normal, 65537 is warn, and
		/// anything above 262144 is bad.
		/// </summary>
		const int QueueWarnBytes = 64 * 1024;
		const int PingBadMs = 300;
		const int PingWarnMs = 150;

		/// <summary>
		/// Each row is a four-element array; state defaults to "normal" and tip to null.
		/// </summary>
		static void Add(List<string[]> rows, string label, string value, string state = "normal", string tip = null)
		{
			rows.Add(new string[] { label, value, state, tip });
		}

		internal static List<string[]> Rows()
		{
			List<string[]> rows = new List<string[]>(12);

			string role = global::BelriRio.Api.ObberioApi.GetRole();
			Add(rows, "Role", role, role == "offline" ? "muted" : "normal");
			Add(rows, "Peers", global::BelriRio.Api.ObberioApi.GetPeerCount().ToString());

			float up, down;
			int queue, ping;
			// When GetTraffic returns false, one muted "Traffic" row stands in for the four
			// traffic rows.
			if (global::BelriRio.Api.ObberioApi.GetTraffic(out up, out down, out queue, out ping))
			{
				Add(rows, "Upload", string.Format("{0:F1} KB/s", up));
				Add(rows, "Download", string.Format("{0:F1} KB/s", down));
				// Queues of 1024 bytes or more show in whole KB (3072 gives "3 KB"); smaller ones
				// show bytes ("900 B").
				Add(rows, "Send queue",
					queue >= 1024 ? string.Format("{0:F0} KB", queue / 1024f) : string.Format("{0} B", queue),
					queue > QueueBadBytes ? "bad" : queue > QueueWarnBytes ? "warn" : "normal",
					"Bytes waiting in the send queues of all peers. Growing = the link can't keep up.");
				// A ping of 150 ms is good, 151 is warn, and 301 or more is bad.
				Add(rows, "Worst ping", string.Format("{0} ms", ping), ping > PingBadMs ? "bad" : ping > PingWarnMs ? "warn" : "good");
			}
			else
			{
				Add(rows, "Traffic", "no peers", "muted");
			}

			bool sim = global::BelriRio.Api.ObberioApi.IsSimulationActive();
			Add(rows, "Server-side simulation", sim ? "running" : "off", sim ? "good" : "muted");
			Add(rows, "Server owns ships", global::BelriRio.Api.ObberioApi.GetSetting("ships.serverOwns") ? "yes" : "no");
			Add(rows, "Server owns creatures", global::BelriRio.Api.ObberioApi.GetSetting("creatures.serverOwns") ? "yes" : "no");
			Add(rows, "Sync hooks", "OwnerSync " + (ZSyncHookGate.OwnerSyncAttached ? "on" : "off") + ", handoff " + (ZSyncHookGate.HandoffAttached ? "on" : "off"),
				"normal", "OBBERIO's per-object ZSyncTransform hooks; off when nothing needs them (saves Harmony dispatch cost).");

			return rows;
		}
	}

}
