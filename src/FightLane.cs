using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace BelriRio
{
    // Fight lane - the send-queue half of fight priority. In front of the socket is a queue of whole
    // packets, and in a big fight many world updates can wait there, so hit response and stagger
    // animations arrive late for everyone. On a send this lane, riding Fight Network Order's master
    // policy, moves a fight hit (a RoutedRPC naming RPC_Damage or RPC_Stagger), or a pile of them up to
    // a byte cap, ahead of the world updates queued right before it, keeping the order among the hits
    // themselves. Other traffic sends as before.
    internal static class FightLane
    {
        /// <summary>
        /// KindNone means nothing is pending for AfterSend. RoutedHeaderBytes is the shortest
        /// routed packet whose method hash can be read: that int sits at offsets 44 to 47.
        /// </summary>
        private const int KindNone = -1, KindOther = 0, KindBulk = 1, KindFight = 2,
                          RoutedHeaderBytes = 48;
        internal const int MaxFightPacketBytes = 1024;  // a fight hit is small; anything far bigger keeps the game's order
        internal const int MaxJumpBytesPerFrame = 4096; // a flurry of hits can go ahead in one frame, but never so many bytes that hits starve other traffic
        internal const int MaxJumpOver = 64;            // and never past more queued packets than that

        private static readonly int s_routedRpcHash = StringExtensionMethods.GetStableHashCode("RoutedRPC");
        private static readonly int s_zdoDataHash = StringExtensionMethods.GetStableHashCode("ZDOData");
        private static readonly HashSet<int> s_fightMethods = new HashSet<int>
        {
            StringExtensionMethods.GetStableHashCode("RPC_Damage"),
            StringExtensionMethods.GetStableHashCode("RPC_Stagger"),
        };
        /// <summary>
        /// Keyed by socket object. Each entry remembers how many world updates sit at the tail of
        /// that socket's queue, plus this frame's jumped bytes.
        /// </summary>
        private static readonly Dictionary<object, Lane> s_lanes = new Dictionary<object, Lane>();

        private sealed class Lane
        {
            public int BulkTail, Frame, Bytes;
        }

        private static AccessTools.FieldRef<ZPackage, MemoryStream> s_stream;
        private static object s_sendQueue;                           // FieldRef<ZSteamSocket, Queue<byte[]>>, stored untyped
        private static AccessTools.FieldRef<Queue<byte[]>, byte[][]>        s_queueArray;
        private static AccessTools.FieldRef<Queue<byte[]>, int>             s_queueHead;
        private static AccessTools.FieldRef<Queue<byte[]>, int>             s_queueVersion;
        private static bool s_resolved, s_usable;
        // Scratch: BeforeSend classifies the packet Send is about to serialise, AfterSend places it.
        private static int s_kind = KindNone, s_bytes;

        // A world or session changed: the per-connection bookkeeping is dead, so clearing it keeps the table small.
        internal static void OnShutdown() { s_lanes.Clear(); }

        /// <summary>
        /// Clear the scratch before any early return, so a skipped or failed classification never
        /// leaves an old kind for AfterSend to act on.
        /// </summary>
        internal static void BeforeSend(ZPackage pkg)
        {
            s_kind = KindNone;
            if (pkg == null || !FightNet.OrderOn() || !Resolve()) return;
            try { s_kind = Classify(pkg, out s_bytes); }
            catch (Exception) { s_kind = KindNone; } // unreadable layout - keep vanilla order, never throw into Send
        }

        private static int Classify(ZPackage pkg, out int size)
        {
            size = pkg.Size();
            // Fewer than 4 bytes cannot hold the leading message hash.
            if (size < 4) return KindOther;
            MemoryStream ms = s_stream.Invoke(pkg);
            ArraySegment<byte> seg;
            if (ms == null || !ms.TryGetBuffer(out seg) || seg.Count < size) return KindOther; // exposed views only - never copy or touch a packet's bytes
            byte[] a = seg.Array;
            int o = seg.Offset;
            int mid = BitConverter.ToInt32(a, o);
            if (mid == s_zdoDataHash) return KindBulk;
            if (mid != s_routedRpcHash || size < RoutedHeaderBytes) return KindOther;
            // A routed packet starts with a 4-byte hash and a 4-byte length, so the length must
            // equal size minus 8.
            if (BitConverter.ToInt32(a, o + 4) != size - 8) return KindOther;                 // package-level length prefix; anything else is not a routed packet this build understands
            if (!s_fightMethods.Contains(BitConverter.ToInt32(a, o + 44))) return KindOther;  // only damage hits and staggers ride this lane - everything else keeps the game's order
            FightNet.LaneFight++;
            FightNet.MarkFight(new ZDOID(BitConverter.ToInt64(a, o + 32), BitConverter.ToUInt32(a, o + 40)), true); // a hit aimed at a creature marks that creature as fighting
            return KindFight;
        }

        internal static void AfterSend(ZSteamSocket socket)
        {
            // Take the kind and clear it in one step. The static scratch only works while each
            // BeforeSend is paired with the AfterSend of the same Send.
            int kind = s_kind;
            s_kind = KindNone;
            if (kind == KindNone || socket == null) return;
            try { Place(socket, kind); }
            catch (Exception) { } // queue internals changed or unreadable - vanilla order is already in place
        }

        // The socket's own send queue: with the packet just appended as the tail, a hit may pass at most
        // the world updates queued right before it - never another fight packet or any other packet.
        // Soft caps bound a frame's byte total and pass count.
        private static void Place(ZSteamSocket socket, int kind)
        {
            Queue<byte[]> q = ((AccessTools.FieldRef<ZSteamSocket, Queue<byte[]>>)s_sendQueue)(socket);
            if (q == null) return;
            Lane lane;
            if (!s_lanes.TryGetValue(socket, out lane))
            {
                // Past 256 sockets the whole table is dropped. The cost is only that each socket's
                // next hit finds no remembered run and keeps its place.
                if (s_lanes.Count >= 256) s_lanes.Clear();
                lane = new Lane();
                s_lanes[socket] = lane;
            }
            int count = q.Count;
            // An empty queue has no run of updates to pass.
            if (count == 0) { lane.BulkTail = 0; return; }
            // The tail is the packet just appended, so at most count - 1 entries sit before it.
            // Example: remembered 5, queue now holds 3, so bulk is 2.
            int bulk = Math.Min(lane.BulkTail, count - 1);      // cap the remembered tail by this queue too: packets may have been sent since
            // A world update lengthens the run by itself.
            if (kind == KindBulk) { lane.BulkTail = bulk + 1; return; }
            // Anything else ends the run, because a hit may never pass it.
            if (kind != KindFight) { lane.BulkTail = 0; return; }
            FightNet.LaneQueued++;
            int frame = UnityEngine.Time.frameCount;
            if (lane.Frame != frame) { lane.Frame = frame; lane.Bytes = 0; }
            // Example: 100 queued updates before the hit give pass 64.
            int pass = Math.Min(bulk, MaxJumpOver);
            // The caps only matter when a jump would happen. Example: 3500 bytes already jumped
            // this frame plus a 700-byte hit makes 4200, over 4096, so it stays put.
            if (pass > 0 && (s_bytes > MaxFightPacketBytes || lane.Bytes + s_bytes > MaxJumpBytesPerFrame))
            {
                FightNet.LaneCapped++;
                pass = 0;
            }
            if (pass == 0 || !MoveForward(q, count, pass)) { lane.BulkTail = 0; return; }
            lane.Bytes += s_bytes;
            // Updates that were not passed stay ahead of this hit. A later hit can only pass these
            // `pass` entries, so it lands behind this hit and the hits keep their order.
            lane.BulkTail = pass;                               // the updates it passed now sit behind it; a later world update extends that run
            FightNet.LaneJumped++;
            FightNet.LaneJumpedOver += pass;
            FightNet.LaneJumpedBytes += s_bytes;
        }

        // Rotate the last `pass` + 1 entries of the slice [head, head+count) with nothing allocated:
        // slide each of the `pass` entries in front of the tail up by one and put the tail in front of
        // them - then put the version up so a living enumerator throws instead of replaying a stale snapshot.
        private static bool MoveForward(Queue<byte[]> q, int count, int pass)
        {
            byte[][] arr = s_queueArray.Invoke(q);
            // An array shorter than the count means the layout is not the ring this rotation
            // expects.
            if (arr == null || arr.Length < count) return false;
            int head = s_queueHead.Invoke(q);
            int cap = arr.Length;
            // Indices wrap modulo the array length because the queue is a ring. Example: head 0,
            // count 5, pass 2 turns [A,B,C,D,H] into [A,B,H,C,D].
            byte[] mine = arr[(head + count - 1) % cap];
            for (int i = count - 1; i > count - 1 - pass; i--) arr[(head + i) % cap] = arr[(head + i - 1) % cap];
            arr[(head + count - 1 - pass) % cap] = mine;
            ++s_queueVersion.Invoke(q);
            return true;
        }

        // Vanilla's send queue is a private Queue<byte[]>; moving in it needs its private array, head
        // and version. FieldRef resolution runs once per process and checks the expected types, so a
        // changed layout degrades to vanilla order.
        private static bool Resolve()
        {
            // Resolution runs only once. Later calls return the cached result, even if it failed.
            if (s_resolved) return s_usable;
            s_resolved = true;
            try
            {
                FieldInfo qf = AccessTools.Field(typeof(ZSteamSocket), "m_sendQueue");
                FieldInfo sf = AccessTools.Field(typeof(ZPackage), "m_stream");
                FieldInfo af = AccessTools.Field(typeof(Queue<byte[]>), "_array");
                FieldInfo hf = AccessTools.Field(typeof(Queue<byte[]>), "_head");
                FieldInfo vf = AccessTools.Field(typeof(Queue<byte[]>), "_version");
                if (qf == null || qf.FieldType != typeof(Queue<byte[]>) || sf == null || sf.FieldType != typeof(MemoryStream) ||
                    af == null || hf == null || vf == null)
                {
                    LoggerOptions.LogWarning("[FightOrder] the Steam send queue or ZPackage no longer look as expected; hits keep their place in the Steam queue (world-update order rule still on).");
                    return s_usable = false;
                }
                s_sendQueue = AccessTools.FieldRefAccess<ZSteamSocket, Queue<byte[]>>(qf);
                s_stream = AccessTools.FieldRefAccess<ZPackage, MemoryStream>(sf);
                s_queueArray = AccessTools.FieldRefAccess<Queue<byte[]>, byte[][]>(af);
                s_queueHead = AccessTools.FieldRefAccess<Queue<byte[]>, int>(hf);
                s_queueVersion = AccessTools.FieldRefAccess<Queue<byte[]>, int>(vf);
                LoggerOptions.LogDebug("[FightOrder] Steam send queue found; waiting hits and staggers go ahead of queued world updates.");
                return s_usable = true;
            }
            catch (Exception e)
            {
                LoggerOptions.LogWarning("[FightOrder] could not attach to the Steam send queue (" + e.Message + "); hits keep their place there.");
                return s_usable = false;
            }
        }
    }
}
