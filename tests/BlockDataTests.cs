/*
 * Tests two parts of the block data code. The first decodes one seven-byte stored vertex into its
 * corner, type, normal, shading and random value. The second has four threads add explosions and
 * implosions at once and expects neither count to pass five. The second test works on state
 * reached through LevelData.RecentExplosions with no instance, so every test shares it. The
 * assembly attribute runs tests one at a time, so nothing else touches that state in the meantime.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using BlockData;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class BlockDataTests
    {
        [Fact]
        public void StoredVertexDecodesToCornerTypeNormalShadingAndRandom()
        {
            // Corner (X 300, Y 5, Z 40); type 2, normal Up (0), shading 15, random 7: the 7 bytes of the level format.
            var bytes = new byte[] { 5 >> 2, ((5 & 3) << 6) | (40 >> 5), ((40 & 31) << 3) | (300 >> 8), 300 & 255, 0x02, 0x7F, 0x00 };
            var vertex = new Block.VertexBaking();
            var info = new FaceInfo();
            vertex.ReadFromByteStream(bytes, 0);

            var corner = new Point3D();
            // The position bytes come out as 1, 65, 65, 44. Y's upper bits fill the first byte and
            // its low two bits the top of the second. Z's upper bits (40 >> 5 = 1) fill the rest
            // of the second byte and its low five bits (40 & 31 = 8) the top of the third. X's
            // upper bits (300 >> 8 = 1) fill the low three bits of the third, and its low byte
            // (44) is the fourth.
            vertex.UnpackPosition(ref corner, info);
            vertex.UnpackAllInfo(out byte type, out byte normal, out byte shading, out int random, info);

            Assert.Equal(new Point3D(300, 5, 40), corner);
            Assert.Equal(new[] { 2, 0, 15, 7 }, new[] { type, normal, shading, random });
        }

        [Fact]
        public void ExplosionsAndImplosionsAddedFromSeveralThreadsAtOnceFillAtMostFiveOfTheSixSlots()
        {
            LevelData.RecentExplosions.Load();
            var errors = new ConcurrentQueue<Exception>();
            int overfilled = 0;
            Action check = () =>
            {
                // The count needs no Interlocked because check runs either as the barrier's
                // post-phase action, while every worker is blocked, or after all workers have
                // joined.
                if (LevelData.RecentExplosions.Count > 5 || LevelData.RecentExplosions.CountImplosions > 5) overfilled++;
                LevelData.RecentExplosions.Count = LevelData.RecentExplosions.CountImplosions = 0;
            };
            // Each round every thread waits at the barrier. Once all four arrive, check runs once
            // to judge the previous round's adds and zero both counts. Then each thread adds two
            // explosions and two implosions, so each round tries eight of each against a limit of
            // five.
            using (var round = new Barrier(4, b => check()))
            {
                Thread[] threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
                {
                    try
                    {
                        for (int r = 0; r < 40000; r++)
                        {
                            round.SignalAndWait();
                            for (int k = 0; k < 2; k++)
                            {
                                LevelData.RecentExplosions.AddExplosion_Parallel(new Point3D(t, k, r));
                                LevelData.RecentExplosions.AddImplosion_Parallel(new Point3D(t, k, r));
                            }
                        }
                    }
                    catch (Exception e) { errors.Enqueue(e); round.RemoveParticipant(); }
                })).ToArray();
                foreach (Thread thread in threads) thread.Start();
                foreach (Thread thread in threads) thread.Join();
            }
            // The last round's adds are followed by no barrier phase, so they are checked here.
            check();
            Assert.Empty(errors);
            Assert.Equal(0, overfilled);
        }
    }
}
