/*
 * Checks GC2010IO when it drives an IO controller of type 4050 over a TCP bus built by AdamBus.
 * Every test starts the network, adds the IO module and the GC2010IO, runs them and waits until
 * the IO module exists before acting. The tests then look at three things: a "Start" method that
 * pulses an output on and off, a write that the controller refuses, and how two controller inputs
 * set the Ready and Running data.
 */
using PelteTor.DataDef;
using Xunit;

namespace PelteTor.Tests
{
    /// <summary>GC2010IO with an ADAM4050 as its IOCtrlor, on the stand-in bus over TCP.</summary>
    [Collection("Root")]
    public class Gc2010IoTests
    {
        [Fact]
        public void Pulse_SwitchesControlOutputOnThenOff()
        {
            using var b = new AdamBus();
            b.StartNet();
            var io = b.Add4050("Net");
            var gc = b.AddGC2010IO();
            b.Run();
            Assert.True(AdamBus.WaitFor(() => io.IsExist()));
            var seen = new List<double>();
            // DataChanged can fire on a bus thread, so the list is locked both here and where it
            // is read.
            io.DataChanged += d => { lock (seen) seen.AddRange(d.Where(x => x.Name == "DO2").Select(x => x.Value)); };

            Assert.True(gc.SetMtdValue(new MtdValue { Name = "Start" }));
            lock (seen)
            {
                // Both values are already recorded when SetMtdValue returns, so the whole
                // on-then-off pulse finishes inside that call.
                Assert.Equal(new double[] { 1, 0 }, seen);
            }
            Assert.Equal(0, b.Sim4050.DO);
            Assert.False(gc.SetMtdValue(new MtdValue { Name = "Unknown" }));
        }

        [Fact]
        public void Pulse_ReportsFailure_WhenControllerRefusesWrite()
        {
            using var b = new AdamBus();
            b.StartNet();
            var io = b.Add4050("Net");
            var gc = b.AddGC2010IO();
            b.Run();
            Assert.True(AdamBus.WaitFor(() => io.IsExist()));
            // the write of the "on" step is refused
            b.Fault.F = line => line == "#031201" ? "?03" : null;

            Assert.False(gc.SetMtdValue(new MtdValue { Name = "Start" }));
        }

        [Fact]
        public void ReadyAndRunning_FollowControllerInputs()
        {
            using var b = new AdamBus();
            b.StartNet();
            var io = b.Add4050("Net");
            var gc = b.AddGC2010IO();
            b.Run();
            Assert.True(AdamBus.WaitFor(() => io.IsExist()));

            // Input bit 0 alone makes Ready 1 and Normal, while Running is marked Ignore.
            b.Sim4050.DI = 0x01;
            Assert.True(AdamBus.WaitFor(() => gc.GetData("Ready").Value == 1));
            Assert.Equal(DataState.Normal, gc.GetData("Ready").State);
            Assert.Equal(DataState.Ignore, gc.GetData("Running").State);

            // Setting bit 1 alone makes Running 1 and Normal, and Ready then reports Error.
            b.Sim4050.DI = 0x02;
            Assert.True(AdamBus.WaitFor(() => gc.GetData("Running").Value == 1));
            Assert.Equal(DataState.Normal, gc.GetData("Running").State);
            Assert.Equal(DataState.Error, gc.GetData("Ready").State);
        }
    }
}
