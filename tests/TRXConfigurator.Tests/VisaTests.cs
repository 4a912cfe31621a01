/*
 * Tests the VISA wrapper classes against the instrument list in TestFiles.Instruments, which
 * TestFiles.Manager names through AGVISA_INSTRUMENTS before getting the local resource manager.
 * Each test opens sessions by resource name and checks what they report: location and model
 * fields, BAR register contents, PXI aliases, USB and TCP/IP identity, event delivery, and how
 * status codes become VisaException. The list is read once per process, so state a test leaves,
 * such as register contents, lasts into later tests.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace TRXConfigurator.Tests
{
    public class VisaTests
    {
        /// <summary>
        /// Written and read back on one session to show that session attributes round-trip.
        /// </summary>
        private const int UserAttribute = 0x3FFF0100;

        [Fact]
        public void FindResources_ReturnsEveryMatch()
        {
            // The lower-case pattern still matches the upper-case names, and matches come back in
            // list order.
            Assert.Equal(new[] { "PXI7::2::1::INSTR", "PXI8::x::y::INSTR" }, TestFiles.Manager().FindResources("pxi?*INSTR"));
        }

        [Fact]
        public void Open_ReadsWhereAndWhatTheInstrumentIs()
        {
            Session session = TestFiles.Manager().Open("PXI7::2::1::INSTR");
            Assert.Equal(0x0501, session.ModelCode);
            Assert.Equal("M9430A", session.ModelName);
            Assert.Equal("PXI7::2::1::INSTR", session.ResourceName);
            // Bus, device and function come from the numbers in the resource name, and the slot
            // from the fourth column of the instrument's entry.
            Assert.Equal(new short[] { 7, 2, 1, 4 }, new[] { session.BusNumber, session.DeviceNumber, session.FunctionNumber, session.SlotNumber });
            session.SetSessionAttribute(UserAttribute, 42);
            Assert.Equal(42, session.GetSessionAttribute(UserAttribute));
        }

        [Fact]
        public void Open_GivesMinusOneForFieldsThatDoNotParseAndReadsAnUnknownSlotFromBar0()
        {
            Session session = TestFiles.Manager().Open("PXI8::x::y::INSTR");
            // Device and function fields that are not numbers give -1, and since the entry lists
            // slot -1 the slot is read from a BAR0 register preset by the entry's last column.
            Assert.Equal(new short[] { 8, -1, -1, 6 }, new[] { session.BusNumber, session.DeviceNumber, session.FunctionNumber, session.SlotNumber });
        }

        [Fact]
        public void Registers_ReadBackWhatWasWritten()
        {
            Session session = TestFiles.Manager().Open("PXI8::x::y::INSTR");
            // Each write goes to its own offset in BAR1 or BAR2 and is read back with the same
            // width; an offset that was never written reads as 0.
            session.Out32(AddressSpace.VI_PXI_BAR1_SPACE, 0x10, 0x12345678);
            session.Out64(AddressSpace.VI_PXI_BAR1_SPACE, 0x20, 0x1122334455667788);
            session.MoveOut8(AddressSpace.VI_PXI_BAR2_SPACE, 0x10, 3, new byte[] { 1, 2, 3 });
            session.MoveOut32(AddressSpace.VI_PXI_BAR2_SPACE, 0x20, 2, new[] { 4, 5 });
            session.MoveOut64(AddressSpace.VI_PXI_BAR2_SPACE, 0x40, 2, new long[] { 6, 7 });
            int[] block = new int[2];
            // This overload fills the caller's array, checked later alongside the overload that
            // returns a new one.
            session.MoveIn32(AddressSpace.VI_PXI_BAR2_SPACE, 0x20, block, 2);

            Assert.Equal(0x12345678, session.In32(AddressSpace.VI_PXI_BAR1_SPACE, 0x10));
            Assert.Equal(0x1122334455667788, session.In64(AddressSpace.VI_PXI_BAR1_SPACE, 0x20));
            Assert.Equal(0, session.In32(AddressSpace.VI_PXI_BAR2_SPACE, 0x10 + 0x400));
            Assert.Equal(new byte[] { 1, 2, 3 }, session.MoveIn8(AddressSpace.VI_PXI_BAR2_SPACE, 0x10, 3));
            Assert.Equal(new[] { 4, 5 }, session.MoveIn32(AddressSpace.VI_PXI_BAR2_SPACE, 0x20, 2));
            Assert.Equal(new[] { 4, 5 }, block);
            Assert.Equal(new long[] { 6, 7 }, session.MoveIn64(AddressSpace.VI_PXI_BAR2_SPACE, 0x40, 2));
        }

        [Fact]
        public void PxiAliases_AreTheInstrumentsInOrderAndNullWhenNone()
        {
            ResourceManager manager = TestFiles.Manager();
            PxiSession session = manager.OpenPxi("PXI7::2::1::INSTR");
            Assert.Equal("A1", session.GetAlias());
            // GetAlias gives the first listed alias and GetAllAliases gives all of them in list
            // order, long ones included; an entry with no aliases gives null.
            Assert.Equal(new[] { "A1", "A2_LONGER_THAN_THE_SEED" }, session.GetAllAliases());
            Assert.Null(manager.OpenPxi("PXI8::x::y::INSTR").GetAllAliases());
            // Without the resource manager session viParseRsrcEx fails, which ends the search.
            Task<string[]> unmanaged = Task.Run(() => new PxiSession(session.SessionID, "PXI7::2::1::INSTR").GetAllAliases());
            Assert.True(unmanaged.Wait(5000));
            Assert.Null(unmanaged.Result);
        }

        [Fact]
        public void OpenUsb_ReadsTheInstrumentsNumbers()
        {
            UsbSession session = TestFiles.Manager().OpenUsb("USB0::0x2A8D::0x1301::777::2::INSTR");
            // The interface and serial numbers are the last two numeric fields of the USB resource
            // name.
            Assert.Equal(2, session.UsbInterfaceNumber);
            Assert.Equal(777, session.UsbSerialNumber);
        }

        [Fact]
        public void OpenTcp_ReadsTheIdentityFromTheIdnReply()
        {
            TcpipSession session = TestFiles.Manager().OpenTcp("TCPIP0::localhost::inst0::INSTR");
            // Model and serial number are the second and third comma-separated fields of the reply
            // listed for the instrument, and the address is the host part of the resource name.
            Assert.Equal(new[] { "SA2000", "SN42", "localhost" }, new[] { session.ModelName, session.SerialNumber, session.IPAddress });
        }

        [Fact]
        public void OpenTcp_ThrowsOnALockOrNoReplyAndLeavesNoLock()
        {
            ResourceManager manager = TestFiles.Manager();
            // This short name has a listed reply yet gives an empty address instead of an
            // exception.
            Assert.Equal(string.Empty, manager.OpenTcp("TCPIP0::short").IPAddress);

            Session holder = manager.Open("TCPIP0::localhost::inst0::INSTR");
            // An exclusive lock held by another session makes OpenTcp throw VI_ERROR_RSRC_LOCKED;
            // finally releases the lock so later opens of this instrument succeed.
            Assert.Equal(AgVisa32.StatusCodes.OK, AgVisa32.viLock(holder.SessionID, AgVisa32.AccessMode.EXCLUSIVE_LOCK, 0, string.Empty, null));
            try
            {
                Assert.Equal((int)StatusCodes.VI_ERROR_RSRC_LOCKED, Assert.Throws<VisaException>(() => manager.OpenTcp("TCPIP0::localhost::inst0::INSTR")).ErrorCode);
            }
            finally
            {
                AgVisa32.viUnlock(holder.SessionID);
            }

            // An instrument with no listed reply times out, and the second call giving the same
            // timeout shows that the failed open left no lock behind.
            Assert.Equal((int)StatusCodes.VI_ERROR_TMO, Assert.Throws<VisaException>(() => manager.OpenTcp("TCPIP0::quiet::inst0::INSTR")).ErrorCode);
            Assert.Equal((int)StatusCodes.VI_ERROR_TMO, Assert.Throws<VisaException>(() => manager.OpenTcp("TCPIP0::quiet::inst0::INSTR")).ErrorCode);
        }

        [Fact]
        public void Events_AreQueuedAndHandledAndTimeOutWhenNoneComes()
        {
            Session session = TestFiles.Manager().Open("PXI7::2::1::INSTR");
            var handled = new List<int>();
            AgVisa32.viEventHandler handler = (vi, eventType, context, userHandle) => { handled.Add(userHandle); return 0; };
            // The handler records its user handle 99; with both handler and queue enabled, the
            // write to BAR0 offset 0 is expected to raise the interrupt event.
            session.InstallHandler(VisaEvents.VI_EVENT_PXI_INTR, handler, 99);
            session.EnableEvent(VisaEvents.VI_EVENT_PXI_INTR, EventMechanism.VI_HNDLR);
            session.EnableEvent(VisaEvents.VI_EVENT_PXI_INTR, EventMechanism.VI_QUEUE);
            session.Out32(AddressSpace.VI_PXI_BAR0_SPACE, 0, 1);

            // Waiting on the queued event runs the handler once; after every mechanism is
            // disabled, a second write delivers nothing, so the wait times out and the handler
            // count stays at one.
            session.WaitOnEvent(VisaEvents.VI_EVENT_PXI_INTR, 100);
            Assert.Equal(new[] { 99 }, handled);
            session.DisableEvent(VisaEvents.VI_EVENT_PXI_INTR, EventMechanism.VI_ALL_MECH);
            session.Out32(AddressSpace.VI_PXI_BAR0_SPACE, 0, 2);
            Assert.Equal((int)StatusCodes.VI_ERROR_TMO, Assert.Throws<VisaException>(() => session.WaitOnEvent(VisaEvents.VI_EVENT_PXI_INTR, 10)).ErrorCode);
            Assert.Single(handled);
        }

        [Fact]
        public void VisaErrors_NameAKnownStatusAndGiveTheNumberOfAnUnknownOne()
        {
            // A known status is named in the message, while an unknown one such as -7 appears as
            // its number and is kept as ErrorCode.
            Assert.Equal("Visa error: 'VI_ERROR_RSRC_NFOUND'.", Assert.Throws<VisaException>(() => TestFiles.Manager().FindResources("GPIB?*")).Message);
            VisaException unknown = Assert.Throws<VisaException>(() => AgVisa32Exception.Throw(-7));
            Assert.Equal("Visa error: '-7'.", unknown.Message);
            Assert.Equal(-7, unknown.ErrorCode);
        }
    }
}
