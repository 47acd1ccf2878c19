/*
 * Tests ADAM modules through the AdamBus harness: a 4050 for digital outputs and inputs, a 4017
 * for scaled analog inputs and a 4024 for analog outputs with forcing. The 4050 tests use the TCP
 * master ("Net") and the others the serial master ("Uart"). Each test starts a master, adds
 * slaves, runs the bus and waits until they exist. It then changes values in the simulated modules
 * or sends values through SetMtdValue and SetData, and checks the results through GetData and the
 * simulators. The serial tests return at once, and so pass, when PtyPair.HasSocat is false.
 */
using PelteTor.DataDef;
using Xunit;
using PelteTor.Modules;

namespace PelteTor.Tests
{
    [Collection("Root")]
    public class AdamTests
    {
        /// <summary>
        /// Wraps one value in a MtdValue named after the data point, with a single parameter named
        /// "v". It is internal static, so other test classes in the assembly can call it too.
        /// </summary>
        internal static MtdValue Mv(string name, object value)
        {
            var mv = new MtdValue { Name = name };
            mv.Params.Add(new MtdValue.ParamValue { Name = "v", Value = value });
            return mv;
        }

        [Fact]
        public void Adam4050_OnTcpMaster_SwitchesOutputsAndReadsInputs()
        {
            using var b = new AdamBus();
            var net = b.StartNet();
            var io = b.Add4050("Net");
            b.Run();
            Assert.True(AdamBus.WaitFor(() => net.GetState() == ModuleState.Online && io.IsExist()));
            Assert.Equal("ADAM4050_A1.06", io.GetVersion());

            Assert.True(io.SetMtdValue(Mv("DO2", true)));
            // DO2 is bit 2 of the output mask: 1 << 2 = 0x04.
            Assert.Equal(0x04, b.Sim4050.DO);
            Assert.Equal(1, io.GetData("DO2").Value);
            // 0x05 sets bits 0 and 2. Once DI2 reads 1, DI0 must also read 1 and DI1 must read 0.
            b.Sim4050.DI = 0x05;
            Assert.True(AdamBus.WaitFor(() => io.GetData("DI2").Value == 1));
            Assert.Equal(1, io.GetData("DI0").Value);
            Assert.Equal(0, io.GetData("DI1").Value);
            // The value may also arrive as the string "False". It clears bit 2 and brings the mask
            // back to 0.
            Assert.True(io.SetMtdValue(Mv("DO2", "False")));
            Assert.Equal(0, b.Sim4050.DO);

            // Stopping the bus has to take the master itself Offline, not only its slaves.
            b.Bus.Stop();
            Assert.True(AdamBus.WaitFor(() => net.GetState() == ModuleState.Offline));
        }

        [Fact]
        public void Adam4050_AbsentSlave_IsDroppedAndReturns()
        {
            using var b = new AdamBus();
            b.StartNet();
            var io = b.Add4050("Net");
            var states = new List<ModuleState>();
            // The handler and the final check both lock states, because the event fills the list
            // while the test may be reading it.
            io.StateChanged += m => { lock (states) states.Add(m.GetState()); };
            b.Run();
            Assert.True(AdamBus.WaitFor(() => io.IsExist()));

            b.Sim4050.Present = false;
            Assert.True(AdamBus.WaitFor(() => !io.IsExist()));
            // An absent slave ends in ERROR and stops taking values. It becomes INITED again when
            // it answers, and INITED must be the last state reported.
            Assert.Equal(ModuleState.ERROR, io.GetState());
            Assert.False(io.SetMtdValue(Mv("DO1", true)));

            b.Sim4050.Present = true;
            Assert.True(AdamBus.WaitFor(() => io.IsExist()));
            Assert.Equal(ModuleState.INITED, io.GetState());
            lock (states)
            {
                Assert.Contains(ModuleState.ERROR, states);
                Assert.Equal(ModuleState.INITED, states[^1]);
            }
        }

        /// <summary>The serial run: ADAMMaster on a pty pair, ADAM4017 scaling its inputs.</summary>
        [Fact]
        public void Adam4017_OnSerialMaster_ReadsScaledVoltages()
        {
            // Without socat there is no pty pair for the serial master, so the test returns
            // without checking anything.
            if (!PtyPair.HasSocat)
            {
                return;
            }
            using var b = new AdamBus();
            var uart = b.StartSerial();
            var ai = b.Add4017("Uart");
            b.Run();
            Assert.True(AdamBus.WaitFor(() => uart.GetState() == ModuleState.Online && ai.IsExist()));
            Assert.Equal("ADAM4017_A1.06", ai.GetVersion());
            Assert.Equal(ModuleState.Ready, ai.GetState());

            b.Sim4017.Volts[3] = 5;
            // 4 + 5 V * (20 - 4) / 10 V = 12
            Assert.True(AdamBus.WaitFor(() => Math.Abs(ai.GetData("AI3").Value - 12) < 0.01));
            // There is no data named AI9, so GetData gives null rather than a value.
            Assert.Null(ai.GetData("AI9"));
        }

        [Fact]
        public void Adam4024_OnSerialMaster_SetsForcesAndReadsBack()
        {
            if (!PtyPair.HasSocat)
            {
                return;
            }
            using var b = new AdamBus();
            b.StartSerial();
            var ao = b.Add4024("Uart");
            b.Run();
            Assert.True(AdamBus.WaitFor(() => ao.IsExist()));

            // 50 on a 0..100 scale is 12 mA
            Assert.True(ao.SetMtdValue(AdamTests.Mv("AO1", 50.0)));
            Assert.Equal(12, b.Sim4024.OutmA[1], 3);
            Assert.Equal(12, ao.GetData("AO1").Value, 3);
            // Forcing sets 8 mA directly. While the force holds, the method value 75 on the next
            // lines is not applied.
            Assert.True(ao.SetData("AO1", true, 8));
            Assert.Equal(8, b.Sim4024.OutmA[1], 3);
            Assert.True(ao.SetMtdValue(AdamTests.Mv("AO1", 75.0)));
            Assert.Equal(8, b.Sim4024.OutmA[1], 3);
            // Releasing the force applies the last method value: 4 + 0.75 * 16 = 16 mA.
            Assert.True(ao.SetData("AO1", false, 0));
            Assert.Equal(16, b.Sim4024.OutmA[1], 3);
            // TwoLine keeps the output at 4 mA or more
            Assert.True(ao.SetMtdValue(AdamTests.Mv("AO0", -10.0)));
            // -10 would give 4 - 0.1 * 16 = 2.4 mA, which is held at the 4 mA floor.
            Assert.Equal(4, b.Sim4024.OutmA[0], 3);

            // DI3 is inverted by IOConverts
            Assert.True(AdamBus.WaitFor(() => ao.GetData("DI3").Value == 1));
            b.Sim4024.Inputs[0] = true;
            b.Sim4024.Inputs[3] = true;
            Assert.True(AdamBus.WaitFor(() => ao.GetData("DI0").Value == 1 && ao.GetData("DI3").Value == 0));
        }

        [Fact]
        public void Parsers_RefuseMalformedReplies()
        {
            if (!PtyPair.HasSocat)
            {
                return;
            }
            using var b = new AdamBus();
            b.StartSerial();
            var ai = b.Add4017("Uart");
            var ao = b.Add4024("Uart");
            var io = b.Add4050("Uart");
            b.Run();
            Assert.True(AdamBus.WaitFor(() => ai.IsExist() && ao.IsExist() && io.IsExist()));
            // 25 gives 4 + 0.25 * 16 = 8 mA, the value AO2 must still show after the faulty
            // read-backs.
            Assert.True(ao.SetMtdValue(AdamTests.Mv("AO2", 25.0)));
            b.Sim4050.DI = 0x01;
            Assert.True(AdamBus.WaitFor(() => Math.Abs(ai.GetData("AI0").Value - 5.6) < 0.01 && io.GetData("DI0").Value == 1));

            // Counts how often each faulty reply was served. For "#01" the count's parity
            // alternates between the wrong-length reply and the wrong-prefix reply.
            var hits = new Dictionary<string, int>();
            b.Fault.F = line =>
            {
                string reply = line switch
                {
                    // wrong length, and wrong prefix
                    "#01" => hits.GetValueOrDefault(line) % 2 == 0 ? ">+09.000" : "?" + new string('9', 56),
                    "$026C2" => "!02+1", // too short for a read-back
                    "$036" => "!0000", // too short for the DO/DI bits
                    _ => null
                };
                if (reply != null)
                {
                    lock (hits) hits[line] = hits.GetValueOrDefault(line) + 1;
                }
                return reply;
            };
            // These new simulator values would change AI0, AO2 and DI0 if a reply were accepted.
            // Their old values must stay, which shows the malformed replies were refused.
            b.Sim4017.Volts[0] = 9;
            b.Sim4024.OutmA[2] = 19;
            b.Sim4050.DI = 0;
            // Each faulty reply has to be served at least twice. Both "#01" variants are then seen
            // before the checks.
            Assert.True(AdamBus.WaitFor(() => { lock (hits) return hits.GetValueOrDefault("#01") >= 2 && hits.GetValueOrDefault("$026C2") >= 2 && hits.GetValueOrDefault("$036") >= 2; }));
            // Malformed replies alone must not drop any slave.
            Assert.True(ai.IsExist() && ao.IsExist() && io.IsExist());
            Assert.Equal(5.6, ai.GetData("AI0").Value, 1);
            Assert.Equal(8, ao.GetData("AO2").Value, 3);
            Assert.Equal(1, io.GetData("DI0").Value);

            // no reply at all: the slave is dropped
            b.Fault.F = line => null;
            b.Sim4017.Present = false;
            Assert.True(AdamBus.WaitFor(() => !ai.IsExist()));
            // A slave that stops answering must be dropped and go back to NotInit.
            Assert.Equal(ModuleState.NotInit, ai.GetState());
        }
    }
}
