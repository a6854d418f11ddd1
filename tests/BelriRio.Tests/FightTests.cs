/*
 * Tests fight networking: the census reports that time hits and stagger, a lane that sends a hit
 * ahead of queued world updates, and the handoff features that forward hits, carry stagger and
 * ease the visible jump when a beast changes owner. Duel has a host own a beast that a client then
 * hits through its own copy. Trio has client a own a beast that the host and client b also see,
 * and HandOver moves it by writing the new owner into a's ZDO.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BelriRio.Tests
{
    public class FightTests : SessionTest
    {
        private static HitData Hit(World from, float damage, float push) => new HitData
        {
            m_damage = new HitData.DamageTypes { m_damage = damage },
            m_point = new Vector3(1f, 2f, 3f),
            m_dir = Vector3.forward,
            m_attacker = from.LocalPlayer.GetZDOID(),
            m_pushForce = push
        };

        // A host owning a beast and a client beside it: the client's copy of the beast.
        private static Character Duel(out World host, out World client)
        {
            host = World.StartHost();
            client = World.StartClient(host);
            // Spawned on the host, so the host owns it; the client has its copy after the 1 s run.
            ZDOID id = Id(Spawn<Character>(host, "Beast", new Vector3(3f, 0f, 3f)));
            World.Run(1f);
            return Find<Character>(client, id);
        }

        // One hit from the client, then, with the census window due, another: its census step writes the window.
        private static void HitAndReport(World client, Character beast, HitData hit)
        {
            client.Activate();
            beast.Damage(hit);
            World.Run(1f);
            // Both times set to 1 so the census finds its prune and report already due on the next
            // hit.
            foreach (string f in new[] { "s_nextPrune", "s_nextReport" })
                AccessTools.Field(typeof(FightNet), f).SetValue(null, 1L);
            client.Activate();
            // A 1-point hit with no push only triggers the census step that writes the report.
            beast.Damage(Hit(client, 1f, 0f));
        }

        [Fact]
        public void HitLatencyCensusTimesTheHitAtTheOwner()
        {
            Character beast = Duel(out World host, out World client);
            HitAndReport(client, beast, Hit(client, 5f, 0f));
            Assert.Contains("Landed at the other owner: 1 (", LogLines("[FightCensus] hits").Single());
        }

        [Fact]
        public void StaggerCensusTimesStaggerKnockbackAndTheFirstMove()
        {
            Character beast = Duel(out World host, out World client);
            // Damage 30 and push 20 give the hit enough weight to stagger and knock back the
            // beast.
            HitAndReport(client, beast, Hit(client, 30f, 20f));
            string line = LogLines("[FightCensus] stagger and knockback").Single();
            Assert.Contains("hit sent to stagger on the owner 1 (", line);
            Assert.Contains("hit sent to knockback on the owner 1 (", line);
            Assert.Contains("first position change 1 (", line);
        }

        [Fact]
        public void FightLaneSendsAHitAheadOfQueuedWorldUpdates()
        {
            Character beast = Duel(out World host, out World client);
            client.Activate();
            // Flushes what the socket already holds, so the queue checked below starts with this
            // test's packages.
            ZSteamSocket.UpdateAllSockets();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            ZPackage none = new ZPackage();
            // Two minimal ZDOData packages, each holding only ZDOID.None, are queued before the
            // hit.
            none.Write(ZDOID.None);
            server.m_rpc.Invoke("ZDOData", none);
            server.m_rpc.Invoke("ZDOData", none);
            // Passed on as a hand-off forwards it, so only the lane marks the creature.
            beast.m_nview.InvokeRPC("RPC_Damage", Hit(client, 5f, 0f));
            var queue = (Queue<byte[]>)Private(typeof(ZSteamSocket), "m_sendQueue", server.m_socket);
            // Each package starts with the 32-bit hash of its method name, so the order shows the
            // routed hit ahead of the two ZDOData queued earlier.
            Assert.Equal(new[] { "RoutedRPC", "ZDOData", "ZDOData" }.Select(n => n.GetStableHashCode()), queue.Select(p => BitConverter.ToInt32(p, 0)));
            Assert.True(((IDictionary)Private(typeof(FightNet), "s_fightObjects")).Contains(beast.GetZDOID()));
            World.Run(0.5f);
            // 55 means the 5-point hit was applied once on the host.
            Assert.Equal(55f, Find<Character>(host, beast.GetZDOID()).GetHealth());
        }

        // A host and two clients, and a beast the first client owns, seen by all three.
        private static ZDOID Trio(out World h, out World a, out World b)
        {
            h = World.StartHost();
            a = World.StartClient(h, "a");
            b = World.StartClient(h, "b");
            World.Run(1f);
            // Spawned by a, so a owns it.
            ZDOID id = Id(Spawn<Character>(a, "Beast", new Vector3(3f, 0f, 3f)));
            World.Run(1f);
            return id;
        }

        /// <summary>
        /// Written on from's copy of the ZDO, so the other peers see the new owner only after it
        /// syncs.
        /// </summary>
        private static void HandOver(World from, World to, ZDOID id) => Zdo(from, id).SetOwner(to.Net.GetUID());

        [Fact]
        public void HandoffForwardsAHitThatReachesTheOldOwner() => With(FightHandoff.ConfigForwardHits, true, () =>
        {
            ZDOID id = Trio(out World h, out World a, out World b);
            HandOver(a, b, id);
            // The host still sees a as the owner.
            Find<Character>(h, id).Damage(Hit(h, 10f, 0f));
            World.Run(1f);
            Assert.Equal(50f, Find<Character>(b, id).GetHealth());
        });

        [Fact]
        public void HandoffCarriesTheStaggerBuildUp() => With(FightHandoff.ConfigCarryState, true, () =>
        {
            ZDOID id = Trio(out World h, out World a, out World b);
            Find<Character>(a, id).Damage(Hit(a, 10f, 0f));
            // The 10-point hit lands while a still owns the beast; after the handover b must hold
            // the same 10 in m_staggerDamage.
            HandOver(a, b, id);
            World.Run(1f);
            Assert.Equal(10f, (float)Private(typeof(Character), "m_staggerDamage", Find<Character>(b, id)));
        });

        [Fact]
        public void HandoffEasesTheShownJumpAndVerifiesItEndsInPlace() => With(FightHandoff.ConfigEase, true, () => With(FightHandoff.ConfigVerifyEase, true, () =>
        {
            ZDOID id = Trio(out World h, out World a, out World b);
            HandOver(a, b, id);
            World.Run(0.2f);
            Character seen = Find<Character>(h, id);
            Vector3 was = seen.transform.position;
            // The new owner has the beast 2 m away from where the others draw it.
            Find<Character>(b, id).transform.position += new Vector3(2f, 0f, 0f);
            // Up to 50 frames, until the host's copy moves because the new position has arrived.
            for (int i = 0; i < 50 && seen.transform.position == was; i++)
                World.Frame();
            // The visual is offset from the moved transform, so the jump is drawn gradually.
            Assert.True(seen.m_visual.transform.localPosition.magnitude > 0.1f);
            World.Run(11f);
            // After 11 s the offset is gone and the visual sits back on the transform.
            Assert.Equal(Vector3.zero, seen.m_visual.transform.localPosition);
            // At least one verify line must report a non-zero count ending in place.
            Assert.Contains(LogLines("Ease verify: ended in place "), l => !l.Contains("ended in place 0,"));
        }));
    }
}
