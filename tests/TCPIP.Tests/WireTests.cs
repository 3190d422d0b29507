/*
 * Runs each part's TCP/IP driver through a Rig against an evaluation board on loopback and checks
 * what reaches the wire. The checks cover registration, direct and batched writes landing in board
 * memory at chip address 0x38, safeload pages through the safeload registers, reads, read-write,
 * halt and resume, frame splitting by buffer size, unanswered or refused reads, and a link the
 * board closes. The three part lists pick which tests apply: every part, the drivers with an async
 * read callback, and the two parts that Rig frames short. Frame counts and indexes start where Rig
 * opened its link. Async read timeouts are driven by calling TimerElapsed directly, one tick at a
 * time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Analog.BaseLib.Channel;
using Analog.BaseLib.IC;
using Analog.BaseLib.Pin;
using Board;
using Xunit;

namespace TCPIP.Tests
{
    public class WireTests
    {
        /// <summary>
        /// Read as a fixed-point word this value gives 0.5, which the read-write test asserts.
        /// </summary>
        static readonly byte[] Word = { 0x00, 0x80, 0x00, 0x00 };
        /// <summary>
        /// The safeload tests expect this address as the target bytes 0x00 0x10 of the first page.
        /// </summary>
        const uint Address = 0x0010;

        public static readonly TheoryData<string> Parts = new TheoryData<string> { "ADAU1442", "ADAU1452", "ADAU1467", "ADAU1701", "ADAU1953" };
        /// <summary>
        /// Parts whose driver implements IAsyncRead; only these report reads through a callback and
        /// time them out by ticks.
        /// </summary>
        public static readonly TheoryData<string> AsyncParts = new TheoryData<string> { "ADAU1442", "ADAU1452", "ADAU1467" };
        /// <summary>
        /// The parts that Rig connects with short framing.
        /// </summary>
        public static readonly TheoryData<string> ShortParts = new TheoryData<string> { "ADAU1701", "ADAU1953" };

        [Theory, MemberData(nameof(Parts))]
        public void LinkReachesEveryDriverAndRegisters(string part)
        {
            // No link is opened, so every registration frame the test counts is one it causes
            // itself.
            using (var rig = new Rig(part, open: false))
            {
                // A second IC on the same channel gives a second driver, which must share the
                // channel's link.
                BaseHWdriver second = rig.Channel.Link(new BaseHWPin(Program.MakeIC(part)));
                // Before any link, registering says so and throws nothing.
                ((dynamic)rig.Channel).RegisterASAPConnection();
                // A listener is started and stopped at once to find a port on which nothing
                // listens, so connecting there fails.
                var nobody = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                nobody.Start();
                Rig.Set(rig.Channel, "port", ((IPEndPoint)nobody.LocalEndpoint).Port);
                nobody.Stop();
                // With nothing listening, UpdateComs reports false.
                Assert.False(rig.Channel.UpdateComs(0));
                // A failed or closed link is made anew, and the drivers get it.
                Rig.Set(rig.Channel, "port", rig.Board.Port);
                // With the board's port, UpdateComs connects, and the second driver holds a
                // connected socket too.
                Assert.True(rig.Channel.UpdateComs(0));
                Assert.True(((ITCPIP)second).SocWorker.Connected);
                ((dynamic)rig.Channel).CloseCommunication();
                // After an explicit close, UpdateComs connects again rather than failing.
                Assert.True(rig.Channel.UpdateComs(0));
                Assert.True(((ITCPIP)second).SocWorker.Connected);
                ((dynamic)rig.Channel).OpenCommunication(IPAddress.Loopback);
                ((dynamic)rig.Channel).RegisterASAPConnection();

                var socket = ((ITCPIP)rig.Driver).SocWorker;
                Assert.True(socket.Connected);
                // Both drivers hold the very same socket object.
                Assert.Same(socket, ((ITCPIP)second).SocWorker);
                // Three registration frames have reached the board by now.
                Assert.True(rig.WaitForFrames(3));
                Assert.All(rig.Frames, f => Assert.Equal("register", f.Command));
                // The first registration frame is compared byte for byte with the exact bytes
                // expected.
                Assert.Equal(new byte[] { 0x00, 0x40, 0x06, 0x00, 0x01, 0x01, 0x01, 0x00, 0x00, 0x01 }, rig.Frames[0].Bytes);
            }
        }

        [Theory, MemberData(nameof(Parts))]
        public void DirectWriteIsHeldByTheBoard(string part)
        {
            using (var rig = new Rig(part))
            {
                Assert.True(rig.Driver.Write(rig.Pack(Address, Word)));
                // The board keeps what it is sent, so board memory at the chip address shows the
                // written word.
                Assert.True(rig.WaitForFrames(1));
                Assert.Equal(Word, rig.Board.Memory(0x38, Address));
                // A pack in the default Single mode is sent as a plain write, not as safeload.
                Assert.False(rig.Frames.Last().Safeload);

                // A pack made by address has no name; a batch of plain writes writes each pack.
                Assert.True(rig.Driver.Write(new Package(null, rig.IC, Address + 1) { values = Word }));
                // A batch of plain packs sends each pack as its own write.
                Assert.True(rig.Driver.Write(new[] { rig.Pack(Address + 2, Word), rig.Pack(Address + 3, Word) }));
                // Four writes have been sent in all: one by Pack, one made by address, two in the
                // batch.
                Assert.True(rig.WaitForFrames(4));
                Assert.Equal(Word, rig.Board.Memory(0x38, Address + 1));
                Assert.Equal(Word, rig.Board.Memory(0x38, Address + 3));
            }
        }

        [Theory, MemberData(nameof(Parts))]
        public void ClosedLinkReportsFailureAndLeavesNothingPending(string part)
        {
            using (var rig = new Rig(part))
            {
                ((dynamic)rig.Channel).CloseCommunication();
                // On a closed link a read returns null instead of throwing.
                Assert.Null(rig.Driver.Read(rig.Pack(Address, new byte[4])));
                if (rig.Driver is IAsyncRead)
                {
                    // Async drivers also report a write on a closed link as failed.
                    Assert.False(rig.Driver.Write(rig.Pack(Address, Word)));
                    AsyncReadArgs got = null;
                    ((IAsyncRead)rig.Driver).RegisterAsyncReadCallback((s, e) => got = e);
                    dynamic driver = rig.Driver;
                    // One hundred ticks are enough to time out a pending read, so no callback here
                    // means the failed read left nothing queued.
                    for (int i = 0; i < 100; i++)
                        driver.TimerElapsed(null, null);
                    Assert.Null(got);
                }
            }
        }

        [Theory, MemberData(nameof(AsyncParts))]
        public void SafeloadBatchGoesInPagesThroughTheSafeloadRegisters(string part)
        {
            using (var rig = new Rig(part))
            {
                // Six AutoSafeLoad packs at consecutive addresses, each holding its index as last
                // byte.
                var packs = Enumerable.Range(0, 6).Select(i => rig.Pack(Address + (uint)i, new byte[] { 0, 0, 0, (byte)i }, EnMode.AutoSafeLoad)).ToArray();
                Assert.True(rig.Driver.Write(packs));

                Assert.True(rig.WaitForFrames(4));
                Frame[] frames = rig.Frames;
                Assert.All(frames, f => Assert.True(f.Safeload));
                // Five words fill a page: each page is sent as data to 0x6000, then as target and
                // count to 0x6005, so six packs make two page pairs.
                Assert.Equal(new uint[] { 0x6000, 0x6005, 0x6000, 0x6005 }, frames.Select(f => f.Address));
                // The first page's data frame holds packs 0-4 back to back; the second holds only
                // pack 5.
                Assert.Equal(packs.Take(5).SelectMany(p => p.values), frames[0].Bytes);
                Assert.Equal(packs[5].values, frames[2].Bytes);
                // Target address of each page, then its word count.
                Assert.Equal(new byte[] { 0, 0, 0x00, 0x10 }, frames[1].Bytes.Take(4));
                Assert.Equal(new byte[] { 0, 0, 0x00, 0x15 }, frames[3].Bytes.Take(4));
                // The word count comes last among the nonzero bytes: 5 for the full page, 1 for
                // the rest.
                Assert.Equal(5, frames[1].Bytes.Last(b => b != 0));
                Assert.Equal(1, frames[3].Bytes.Last(b => b != 0));

                // A single pack in parameter RAM goes the same way.
                Assert.True(rig.Driver.Write(rig.Pack(Address, Word, EnMode.AutoSafeLoad)));
                Assert.True(rig.WaitForFrames(6));
                frames = rig.Frames;
                // Frames are indexed from four, the count already sent by the batch above.
                Assert.Equal(new uint[] { 0x6000, 0x6005 }, frames.Skip(4).Select(f => f.Address));
                Assert.Equal(Word, frames[4].Bytes);
                Assert.Equal(new byte[] { 0, 0, 0x00, 0x10 }, frames[5].Bytes.Take(4));

                // With one SingleSafeLoad pack, each pack goes alone: that one plainly, the others by safeload.
                Assert.True(rig.Driver.Write(new[] { rig.Pack(0x40, Word, EnMode.SingleSafeLoad), rig.Pack(0x41, Word, EnMode.AutoSafeLoad), rig.Pack(0x42, Word, EnMode.AutoSafeLoad) }));
                Assert.True(rig.WaitForFrames(11));
                frames = rig.Frames.Skip(6).ToArray();
                // The SingleSafeLoad pack at 0x40 goes plainly; 0x41 and 0x42 each get a data
                // frame and a register frame of their own instead of sharing one page.
                Assert.Equal(new uint[] { 0x40, 0x6000, 0x6005, 0x6000, 0x6005 }, frames.Select(f => f.Address));
                Assert.False(frames[0].Safeload);
                Assert.Equal(new byte[] { 0, 0, 0x00, 0x41 }, frames[2].Bytes.Take(4));
                Assert.Equal(new byte[] { 0, 0, 0x00, 0x42 }, frames[4].Bytes.Take(4));
            }
        }

        [Fact]
        public void Adau1467SafeloadBatchGoesInAddressOrderAndSplitsTheMemoriesOfAPage()
        {
            using (var rig = new Rig("ADAU1467"))
            {
                // Packs are given out of address order; their data must arrive sorted from 0x10.
                var packs = new uint[] { 0x12, 0x10, 0x11, 0x13, 0x14, 0x15 }.Select(a => rig.Pack(a, new byte[] { 0, 0, 0, (byte)a }, EnMode.AutoSafeLoad)).ToList();
                packs.ForEach(p => p.Is_Lower_Memory = true);
                // This pack is not marked lower memory; it is expected alone on its own page with
                // its count in the upper slot, although the previous page still had room.
                packs.Add(rig.Pack(0x30, new byte[] { 0, 0, 0, 0x30 }, EnMode.AutoSafeLoad));
                Assert.True(rig.Driver.Write(packs.ToArray()));

                Assert.True(rig.WaitForFrames(6));
                Frame[] frames = rig.Frames;
                // Data, then the target address and word count: bytes 6-7 for lower memory, 10-11 for upper.
                Assert.Equal(new byte[] { 0, 0, 0, 0x10, 0, 0, 0, 0x11, 0, 0, 0, 0x12, 0, 0, 0, 0x13, 0, 0, 0, 0x14 }, frames[0].Bytes);
                // First page: target 0x10 and count 5 in the lower slot.
                Assert.Equal(new byte[] { 0, 0, 0, 0x10, 0, 0, 0, 5, 0, 0, 0, 0 }, frames[1].Bytes);
                Assert.Equal(new byte[] { 0, 0, 0, 0x15 }, frames[2].Bytes);
                // Second page: target 0x15 and count 1 in the lower slot.
                Assert.Equal(new byte[] { 0, 0, 0, 0x15, 0, 0, 0, 1, 0, 0, 0, 0 }, frames[3].Bytes);
                Assert.Equal(new byte[] { 0, 0, 0, 0x30 }, frames[4].Bytes);
                Assert.Equal(new byte[] { 0, 0, 0, 0x30, 0, 0, 0, 0, 0, 0, 0, 1 }, frames[5].Bytes);
            }
        }

        [Fact]
        public void Adau1701SafeloadBatchSendsEachPageOnce()
        {
            using (var rig = new Rig("ADAU1701"))
            {
                // Seven packs make one full page of five and a page of two.
                var packs = Enumerable.Range(0, 7).Select(i => rig.Pack(Address + (uint)i, new byte[] { 0, 0, 0, (byte)i }, EnMode.AutoSafeLoad)).ToArray();
                Assert.True(rig.Driver.Write(packs));

                Assert.True(rig.WaitForFrames(2));
                // The wait lets any repeated frames arrive, so the exact two-frame check below
                // proves each page is sent once.
                System.Threading.Thread.Sleep(200);
                Frame[] frames = rig.Frames;
                // This part writes each page straight to its target address, not through 0x6000.
                Assert.Equal(new uint[] { Address, Address + 5 }, frames.Select(f => f.Address));
                Assert.Equal(packs.Take(5).SelectMany(p => p.values), frames[0].Bytes);
                Assert.Equal(packs.Skip(5).SelectMany(p => p.values), frames[1].Bytes);
            }
        }

        [Theory, MemberData(nameof(ShortParts))]
        public void SafeloadBatchIsSentAsOneSafeloadWrite(string part)
        {
            using (var rig = new Rig(part))
            {
                // A plain write first, so the safeload frame is the second and last.
                rig.Driver.Write(rig.Pack(Address, Word));
                Assert.True(rig.Driver.Write(new[] { rig.Pack(Address, Word, EnMode.AutoSafeLoad), rig.Pack(Address + 1, Word, EnMode.AutoSafeLoad) }));

                Assert.True(rig.WaitForFrames(2));
                Frame safeload = rig.Frames.Last();
                Assert.True(safeload.Safeload);
                Assert.Equal(Address, safeload.Address);
                // Both safeload words travel in one frame at the first pack's address.
                Assert.Equal(Word.Concat(Word), safeload.Bytes);
            }
        }

        [Theory, MemberData(nameof(Parts))]
        public void ReadGivesBackTheBytes(string part)
        {
            using (var rig = new Rig(part))
            {
                // Bytes that happen to read as text come back whole.
                byte[] text = { 0xC3, 0xA9, 0xC3, 0xA9 };
                rig.Driver.Write(rig.Pack(Address, text));
                Package read = rig.Pack(Address, new byte[4]);
                // Async drivers hand the bytes to the callback; the others return them from Read.
                byte[] got = rig.Driver is IAsyncRead
                    ? (byte[])rig.AsyncRead(d => d.Read(read)).Result.ReturnBytes
                    : (byte[])rig.Driver.Read(read).ReturnBytes;
                Assert.Equal(text, got);
            }
        }

        [Theory, MemberData(nameof(Parts))]
        public void ReadWriteSendsWritesAndReturnsReads(string part)
        {
            using (var rig = new Rig(part))
            {
                var second = new byte[] { 0x01, 0x00, 0x00, 0x00 };
                // fix makes fixed-point packs, so the returned data converts to a number.
                Package read = rig.Pack(Address, new byte[4], fix: true);
                // Only the third pack is a read; the first two are writes.
                read.read = true;
                var packs = new[] { rig.Pack(Address, Word, fix: true), rig.Pack(Address + 1, second, fix: true), read };

                PackageReturn ret = rig.Driver is IAsyncRead
                    ? rig.AsyncRead(d => d.ReadWrite(packs)).Result
                    : rig.Driver.ReadWrite(packs);

                // The write to the second address reached the board.
                Assert.Equal(second, rig.Board.Memory(0x38, Address + 1));
                // The read pack is filled with the word written at Address by the first pack of
                // the same batch.
                Assert.Equal(Word, read.values);
                // The read value comes back as 0.5, the fixed-point value of Word.
                Assert.Equal(0.5, Convert.ToDouble(ret.ReturnData.GetValue(0)));
            }
        }

        [Theory]
        [InlineData("ADAU1442", 0x1052, 0x11, 0x02, 2)]
        [InlineData("ADAU1452", 0x1052, 0x11, 0x02, 2)]
        [InlineData("ADAU1467", 0x1052, 0x11, 0x02, 2)]
        [InlineData("ADAU1701", 0x1052, 0x11, 0x02, 2)]
        [InlineData("ADAU1953", 0x0100, 0x04, 0x00, 3)]
        public void HaltAndResumeWriteTheCoreControl(string part, int register, int halt, int resume, int frames)
        {
            using (var rig = new Rig(part))
            {
                rig.Driver.Halt(true);
                rig.Driver.Halt(false);

                // frames is the total to wait for; the ADAU1953 case expects three.
                Assert.True(rig.WaitForFrames(frames));
                Frame[] core = rig.Frames.Where(f => f.Address == register).ToArray();
                // Halt then resume: the first byte of each frame at the core register holds the
                // part's halt value, then its resume value.
                Assert.Equal(new[] { halt, resume }, core.Select(f => (int)f.Bytes[0]));
            }
        }

        [Theory, MemberData(nameof(ShortParts))]
        public void BufferSizeSplitsAWriteIntoFrames(string part)
        {
            using (var rig = new Rig(part))
            {
                ((ITCPIP)rig.Driver).BufferSize = 18;
                byte[] data = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
                rig.Driver.Write(rig.Pack(Address, data));

                Assert.True(rig.WaitForFrames(2));
                // The wait lets the later frames of the split arrive before they are counted.
                System.Threading.Thread.Sleep(200);
                Frame[] frames = rig.Frames.Where(f => f.Command == "write").ToArray();
                Assert.True(frames.Length > 1);
                Assert.All(frames, f => Assert.True(10 + f.Bytes.Length <= 18));
                // Joined in order, the frames' data give back the sixteen bytes unchanged.
                Assert.Equal(data, frames.SelectMany(f => f.Bytes));
            }
        }

        [Fact]
        public void UnansweredReadTimesOutAfterHundredTicks()
        {
            using (var rig = new Rig("ADAU1442"))
            {
                // A silent board answers no read.
                rig.Board.Silent = true;
                var driver = (ADAU1442EB_TCPIP)rig.Driver;
                AsyncReadArgs got = null;
                driver.RegisterAsyncReadCallback((s, e) => got = e);
                Package read = rig.Pack(Address, new byte[4]);
                driver.Read(read);
                // Ninety-nine ticks leave the read pending.
                for (int i = 0; i < 99; i++)
                    driver.TimerElapsed(null, null);
                Assert.Null(got);
                driver.TimerElapsed(null, null);
                // The hundredth tick times it out: the callback gets the read pack and a null
                // result.
                Assert.Same(read, got.Pack);
                Assert.Null(got.Result);
            }
        }

        [Theory, MemberData(nameof(AsyncParts))]
        public void LinkClosedByTheBoardDuringAReadReportsASocketError(string part)
        {
            using (var rig = new Rig(part))
            {
                rig.Board.Silent = true;
                AsyncReadArgs got = rig.AsyncRead(d =>
                {
                    PackageReturn ret = d.Read(rig.Pack(0x0000, new byte[4]));
                    // The board is disposed only after the read frame reached it, so the link
                    // drops while the read waits.
                    rig.WaitForFrames(1);
                    rig.Board.Dispose();
                    return ret;
                });
                Assert.NotNull(got);
                // A dropped link reports with no pack and no result, unlike a timeout, which
                // carries its pack.
                Assert.Null(got.Pack);
                Assert.Null(got.Result);
            }
        }

        [Theory, MemberData(nameof(AsyncParts))]
        public void ReadsQueuedWhileTheTimerTicksAllTimeOut(string part)
        {
            using (var rig = new Rig(part))
            {
                rig.Board.Silent = true;
                int timedOut = 0;
                ((IAsyncRead)rig.Driver).RegisterAsyncReadCallback((s, e) => System.Threading.Interlocked.Increment(ref timedOut));
                dynamic driver = rig.Driver;
                Exception failed = null;
                bool reading = true;
                // Ticks run on another thread while reads are queued, so the driver's queue is
                // used from two threads at once.
                var ticks = new System.Threading.Thread(() =>
                {
                    try
                    {
                        while (reading)
                            driver.TimerElapsed(null, null);
                    }
                    catch (Exception e) { failed = e; }
                });
                ticks.Start();
                for (int i = 0; i < 1000; i++)
                    rig.Driver.Read(rig.Pack(Address, new byte[4]));
                reading = false;
                ticks.Join();
                // No tick threw while reads were being added.
                Assert.Null(failed);
                // A hundred more ticks time out every read still queued.
                for (int i = 0; i < 100; i++)
                    driver.TimerElapsed(null, null);
                // Each of the thousand reads was reported exactly once.
                Assert.Equal(1000, timedOut);
            }
        }

        [Theory, MemberData(nameof(Parts))]
        public void NackShowsTheHostMessageAndNoData(string part)
        {
            using (var rig = new Rig(part))
            {
                var error = new StringWriter();
                TextWriter before = Console.Error;
                Console.SetError(error);
                try
                {
                    // A nonzero reply status is a refusal: the driver writes a message to
                    // Console.Error and returns no data.
                    rig.Board.ReplyStatus = 1;
                    Package read = rig.Pack(Address, new byte[4]);
                    PackageReturn ret = rig.Driver is IAsyncRead ? rig.AsyncRead(d => d.Read(read)).Result : rig.Driver.Read(read);
                    Assert.Null(ret.ReturnBytes);
                }
                finally
                {
                    Console.SetError(before);
                }
                Assert.NotEqual("", error.ToString());
            }
        }

        [Theory, MemberData(nameof(Parts))]
        public void ReadOfAnUnreadableRegisterThrows(string part)
        {
            using (var rig = new Rig(part))
            {
                var map = ((SigmaRegisters)rig.IC.Registers).SpiMap;
                // The field added at 0x7000 makes a read there throw before any read frame is
                // sent.
                map.Fields.Add(new MemoryField("Status", 0x7000, 1, 4, false, false));
                Assert.ThrowsAny<Exception>(() => rig.Driver.Read(rig.Pack(0x7000, new byte[4])));
                Assert.DoesNotContain(rig.Frames, f => f.Command == "read");
            }
        }

        [Fact]
        public void SafeloadOutsideParameterRamSendsNothingAndReportsFalse()
        {
            using (var rig = new Rig("ADAU1467"))
            {
                // 0x7000 is outside parameter RAM, so a safeload write there reports false.
                Assert.False(rig.Driver.Write(rig.Pack(0x7000, Word, EnMode.AutoSafeLoad)));
                // The wait gives any stray frame time to arrive before the board is checked for
                // none.
                System.Threading.Thread.Sleep(100);
                Assert.Empty(rig.Frames);
            }
        }
    }
}
