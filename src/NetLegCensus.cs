/*
 * Samples per-peer network traffic and the gap between other players' drawn bodies and their
 * network positions, and writes ten-second summaries to the debug log. Each nested patch class has
 * a Prepare that reads its toggle, so Harmony skips that class's patches when the toggle is off,
 * and each hook also rechecks it. Traffic sums go into per-peer rows keyed by uid. Those rows are
 * fed by a postfix on ZDOMan.SendZDOs and by a once-a-second sampler after ZNet.Update, which also
 * flushes the report. Motion keeps global sums plus the last two drawn positions of each remote
 * player.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Unity.Profiling;
using UnityEngine;

namespace BelriRio
{
	/// <summary>
	/// Two optional diagnostics for the network leg, both off by default.
	///
	/// <para>Net Traffic Census: once a second, for every connected peer, the socket's outgoing and
	/// incoming KB/s, its send queue in bytes and its ping are sampled. ZDOMan.SendZDOs is hooked as a
	/// postfix to count the world-update packages actually sent to that peer. Every 10 s the averages
	/// and peaks are written to the debug log.</para>
	///
	/// <para>Remote Motion Census: after the camera's LateUpdate, for every other player not owned
	/// locally, the distance between the drawn root and its network position is measured, together
	/// with the frame-to-frame second difference of the drawn position (shake). Every 10 s the
	/// averages and peaks, in cm, are written to the debug log.</para>
	/// </summary>
	internal static class NetLegCensus
	{
		public static ConfigEntry<bool> ConfigTraffic = null!;
		public static ConfigEntry<bool> ConfigMotion = null!;

		/// <summary>
		/// Must run before patching, because Prepare reads these entries. Until it runs, the
		/// entries are null and both toggles read false.
		/// </summary>
		public static void InitConfig(ConfigFile config)
		{
			ConfigTraffic = config.Bind("14 - Diagnostics", "Net Traffic Census", false,
				Cfg.Adv("Debug log every 10 s: per connected player (or the server), KB/s out and in, send queue, ping and world-update packages sent. Test aid; needs OBBERIO Log Level Debug. Restart to change.", null));
			ConfigMotion = config.Bind("14 - Diagnostics", "Remote Motion Census", false,
				Cfg.Adv("Debug log every 10 s: for other players on your screen, how far the drawn body is from its network position and how much it shakes frame to frame (cm). Test aid; needs OBBERIO Log Level Debug. Restart to change.", null));
		}

		internal static bool TrafficOn => ConfigTraffic != null && ConfigTraffic.Value;
		internal static bool MotionOn => ConfigMotion != null && ConfigMotion.Value;

		// ---------------------------------------------------------------- traffic census --

		[HarmonyPatch]
		internal static class Traffic
		{
			private static bool Prepare() => TrafficOn;

			/// <summary>
			/// Out, In, Ping and Queue are running sums over Samples and are divided at report
			/// time. PingMax and QueueMax are peaks. Packages is counted separately from Samples.
			/// </summary>
			private sealed class Row
			{
				public string Name;
				public float Out, In, Ping, PingMax;
				public long Queue;
				public int QueueMax, Samples, Packages;
			}

			/// <summary>
			/// Cleared at every report, so a peer that left drops out after one window.
			/// </summary>
			private static readonly Dictionary<long, Row> s_rows = new Dictionary<long, Row>();
			private static float s_nextSample;
			/// <summary>
			/// Zero marks the first window. It is cleared without being logged, so the first report
			/// covers a full ten seconds.
			/// </summary>
			private static float s_nextReport;
			private static ProfilerMarker s_pm_AfterSendZdos; private static bool s_pm_AfterSendZdos_ok;
			private static ProfilerMarker s_pm_AfterNetUpdate; private static bool s_pm_AfterNetUpdate_ok;

			// Only packages the game actually sends are counted.
			[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SendZDOs))]
			[HarmonyPostfix]
			private static void AfterSendZdos(ZDOMan.ZDOPeer peer, bool __result)
			{
				using (ObberioPm.Auto(ref s_pm_AfterSendZdos, ref s_pm_AfterSendZdos_ok, "OBBERIO NetLegCensus.AfterSendZdos"))
				{
					if (!TrafficOn) return;
					// A call counts only when SendZDOs returned true for a peer that has a
					// ZNetPeer.
					if (!__result || peer?.m_peer == null) return;
					Get(peer.m_peer).Packages++;
				}
			}

			[HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
			[HarmonyPostfix]
			private static void AfterNetUpdate(ZNet __instance)
			{
				using (ObberioPm.Auto(ref s_pm_AfterNetUpdate, ref s_pm_AfterNetUpdate_ok, "OBBERIO NetLegCensus.AfterNetUpdate"))
				{
					// Only reachable if the toggle is switched off while patched. Resetting the
					// report timer makes the first window after re-enabling go unlogged.
					if (!TrafficOn) { s_rows.Clear(); s_nextReport = 0f; return; }
					float now = Time.realtimeSinceStartup;
					if (now < s_nextSample) return;
					// Real time is used, so sampling stays once per second whatever the frame rate
					// or time scale.
					s_nextSample = now + 1f;
					try
					{
						foreach (ZNetPeer peer in __instance.GetConnectedPeers())
						{
							ISocket s = peer?.m_socket;
							if (s == null) continue;
							s.GetConnectionQuality(out _, out _, out int ping, out float bytesOut, out float bytesIn);
							int queue = s.GetSendQueueSize();
							Row row = Get(peer);
							// Each sample adds its KB figure, and the report divides by Samples.
							// For example, ten samples summing 50 give 5.0 KB/s.
							row.Out += bytesOut / 1024f; row.In += bytesIn / 1024f;
							row.Ping += ping; if (ping > row.PingMax) row.PingMax = ping;
							row.Queue += queue; if (queue > row.QueueMax) row.QueueMax = queue;
							row.Samples++;
						}
					}
					catch (Exception e) { LoggerOptions.LogDebug($"[NetTraffic] sample threw {e.GetType().Name}: {e.Message}"); }
					// The sample just taken still counts when a report fires, because it was added
					// above.
					if (now < s_nextReport) return;
					if (s_nextReport > 0f && s_rows.Count > 0)
					{
						StringBuilder sb = new StringBuilder("[NetTraffic] last 10 s per peer:");
						foreach (var kv in s_rows)
						{
							// The floor of 1 covers a row created only by AfterSendZdos and never
							// sampled. Queue / n is integer division: 25000 B over 10 samples
							// gives 2500 B.
							Row r = kv.Value; int n = Mathf.Max(1, r.Samples);
							sb.Append(' ').Append(r.Name)
								.Append(": out ").Append((r.Out / n).ToString("0.0")).Append(" KB/s, in ").Append((r.In / n).ToString("0.0")).Append(" KB/s")
								.Append(", queue avg ").Append(r.Queue / n).Append(" B max ").Append(r.QueueMax).Append(" B")
								.Append(", ping avg ").Append((r.Ping / n).ToString("0")).Append(" ms max ").Append(r.PingMax.ToString("0")).Append(" ms")
								.Append(", ZDO packages ").Append(r.Packages).Append(';');
						}
						LoggerOptions.LogDebug(sb.ToString());
					}
					s_rows.Clear(); s_nextReport = now + 10f;
				}
			}

			private static Row Get(ZNetPeer p)
			{
				// Falls back to the uid as text when the player name is empty.
				if (!s_rows.TryGetValue(p.m_uid, out Row r)) s_rows[p.m_uid] = r = new Row { Name = string.IsNullOrEmpty(p.m_playerName) ? p.m_uid.ToString() : p.m_playerName };
				return r;
			}
		}

		// ---------------------------------------------------------------- remote motion ---

		[HarmonyPatch]
		internal static class Motion
		{
			private static bool Prepare() => MotionOn;

			/// <summary>
			/// P1 is the last drawn position, P2 the one before it, and Have counts how many are
			/// stored, up to 2.
			/// </summary>
			private sealed class Track { public Vector3 P1, P2; public int Have; }

			/// <summary>
			/// Keyed by Player object. Destroyed players compare equal to null and are pruned at
			/// each report.
			/// </summary>
			private static readonly Dictionary<Player, Track> s_tracks = new Dictionary<Player, Track>();
			private static readonly List<Player> s_gone = new List<Player>();
			private static double s_errSum, s_shakeSum;
			private static float s_errMax, s_shakeMax;
			/// <summary>
			/// s_n counts error samples and s_shakeN counts shake samples. s_players is the largest
			/// number of remote players seen in one frame during the window.
			/// </summary>
			private static int s_n, s_shakeN, s_players;
			private static float s_nextReport;

			[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.LateUpdate))]
			[HarmonyPostfix]
			private static void AfterCameraLate()
			{
				if (!MotionOn) return;
				try
				{
					Player local = Player.m_localPlayer;
					int players = 0;
					foreach (Player p in Player.GetAllPlayers())
					{
						if (p == null || p == local) continue;
						ZNetView nv = p.m_nview;
						ZDO z = nv != null ? nv.GetZDO() : null;
						// Players whose ZDO is owned here have no network lag to measure.
						if (z == null || nv.IsOwner()) continue;
						players++;
						Vector3 pos = p.transform.position;
						// Metres times 100 gives cm, so bodies 0.05 m apart give 5 cm.
						float err = Vector3.Distance(pos, z.GetPosition()) * 100f;
						s_errSum += err; if (err > s_errMax) s_errMax = err;

						if (!s_tracks.TryGetValue(p, out Track t)) s_tracks[p] = t = new Track();
						if (t.Have >= 2)
						{
							// Second difference of the drawn position: steady motion through x =
							// 0, 1, 2 gives 2 − 2 + 0 = 0. A stop through 0, 1, 1 gives 1 − 2 + 0
							// = −1, which is 100 cm of shake.
							float shake = (pos - 2f * t.P1 + t.P2).magnitude * 100f;
							s_shakeSum += shake; s_shakeN++; if (shake > s_shakeMax) s_shakeMax = shake;
						}
						t.P2 = t.P1; t.P1 = pos;
						if (t.Have < 2) t.Have++;
						s_n++;
					}
					// Keeps the peak, not the latest count.
					if (players > s_players) s_players = players;

					float now = Time.realtimeSinceStartup;
					if (now < s_nextReport) return;
					if (s_nextReport > 0f && s_n > 0)
					{
						// Includes the RemoteMotion setting so that logs taken with it on and off
						// can be compared.
						LoggerOptions.LogDebug($"[RemoteMotion] last 10 s: {s_players} remote player(s), {s_n} samples; position error avg {s_errSum / s_n:0.0} cm max {s_errMax:0.0} cm; shake avg {s_shakeSum / Mathf.Max(1, s_shakeN):0.00} cm max {s_shakeMax:0.00} cm; Remote Motion {(RemoteMotion.ConfigEnabled != null && RemoteMotion.ConfigEnabled.Value ? "on" : "off")}");
					}
					// Also runs on the first pass, discarding the partial first window.
					s_errSum = s_shakeSum = 0; s_errMax = s_shakeMax = 0; s_n = s_shakeN = 0; s_players = 0;
					s_gone.Clear();
					// Collected first because removing keys while enumerating the dictionary would
					// throw.
					foreach (Player p in s_tracks.Keys) if (p == null) s_gone.Add(p);
					foreach (Player p in s_gone) s_tracks.Remove(p);
					s_nextReport = now + 10f;
				}
				catch (Exception e) { LoggerOptions.LogDebug($"[RemoteMotion] census threw {e.GetType().Name}: {e.Message}"); }
			}
		}
	}
}
