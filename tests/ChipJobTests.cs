/*
 * Drives the chip job state machines and the backup read command against the test device, then
 * checks what they leave behind. Each test installs a generated chip script whose last function is
 * JOB. It builds a parameter that points at that function and is a read unless content is given,
 * then runs a machine from Start through a single Input to its end state. The checks look at the
 * recorded state changes and their progress, the error on the last change, the bytes left in
 * Content and the device's chip memory. Expected bytes come from Memory, which gives each
 * address's low byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirorel.KC501.Studio.Core;
using Mirorel.KC501.Studio.Script;
using Xunit;
using AppContext = Mirorel.KC501.Studio.AppContext;

namespace KC501Studio.Tests
{
    public class ChipJobTests
    {
        private readonly DeviceProxy proxy;

        /// <summary>
        /// xUnit creates a new instance for each test, so every test connects and installs the full
        /// chip script before it runs.
        /// </summary>
        public ChipJobTests()
        {
            proxy = TestDevice.Connect();
            UseScript(ScriptBuilder.ChipFunctions);
        }

        /// <summary>
        /// The chip script's functions start at line 1 in order; the job's own function is JOB.
        /// </summary>
        private static void UseScript(string[] functions)
        {
            AppContext.Default.CurrentICScript = new ScriptFile(ScriptBuilder.Write("chip.bin", functions.Concat(new[] { "JOB" }).ToArray()));
        }

        /// <summary>
        /// FuncLine is the function count, which is the line of JOB, the last function, because
        /// lines are numbered from 1. For example, after UseScript(new[] { "BACKUPINIT", "END" })
        /// there are three functions and FuncLine is 3. Without content the parameter is a read,
        /// and Content is a zeroed buffer of count bytes for the job to fill.
        /// </summary>
        private static ICProcessParameter Parameter(uint count, uint address, ICType type = ICType.EEPROM, byte[] content = null)
        {
            return new ICProcessParameter()
            {
                FuncLine = (uint)AppContext.Default.CurrentICScript.Functions.Length,
                IsRead = content == null,
                Count = count,
                Address = address,
                BlockSize = 256,
                Content = content ?? new byte[count],
                IcType = type,
                Context = AppContext.Default
            };
        }

        /// <summary>
        /// The handler is attached before Start so no change is missed. The end state is asserted
        /// right after Input, so Input has to drive the machine all the way to its end before it
        /// returns. The changes come back in the order they were raised.
        /// </summary>
        private static List<StateChangedEventArgs> Run(StateMachine<ICProcessParameter> machine, ICProcessParameter parameter)
        {
            var states = new List<StateChangedEventArgs>();
            machine.OnStateChanged += (s, e) => states.Add(e);
            machine.Start();
            machine.Input(parameter);
            Assert.Equal(StateMachine<ICProcessParameter>.STATE_END, machine.CurrentState);
            return states;
        }

        /// <summary>
        /// result is read as soon as Execute returns, so it is null unless CommandEvent is raised
        /// before then.
        /// </summary>
        private CommandResult RunBackupRead(ICProcessParameter parameter)
        {
            CommandResult result = null;
            var command = new BackupReadCommand() { Device = proxy, Parameter = parameter };
            command.CommandEvent += (c, e) => result = e.Result;
            command.Execute();
            return result;
        }

        /// <summary>
        /// Expected chip bytes are each address's low byte, e.g. Memory(0x1FE, 4) gives FE FF 00
        /// 01.
        /// </summary>
        private static byte[] Memory(uint address, int count)
        {
            return Enumerable.Range((int)address, count).Select(a => (byte)a).ToArray();
        }

        [Fact]
        public void ReadFillsContentInBlocksWithProgress()
        {
            var parameter = Parameter(600, 0x100);
            var machine = new ICReadStateMachine(proxy);
            var progress = new List<int>();
            // A change without a state object is recorded as -1.
            machine.OnStateChanged += (s, e) => progress.Add(e.UserState1 == null ? -1 : ((ICReadState)e.UserState1).Progress);
            Assert.Null(Run(machine, parameter).Last().Error);
            // 600 bytes in 256-byte blocks makes three blocks of 256, 256 and 88. 256/600 and
            // 512/600 give 42 and 85 with the fraction dropped, then 100 after the last block and
            // 100 again on the final change.
            Assert.Equal(new[] { -1, 42, 85, 100, 100 }, progress);
            Assert.Equal(Memory(0x100, 600), parameter.Content);
        }

        [Fact]
        public void WrittenBlockReadsBack()
        {
            // 255 - i differs from Memory's pattern at 0x2000 (FF against 00 at the first byte),
            // so the read-back can only match if the write landed.
            var data = Enumerable.Range(0, 300).Select(i => (byte)(255 - i)).ToArray();
            var states = Run(new ICWriteStateMachine(proxy), Parameter(300, 0x2000, content: data));
            Assert.Null(states.Last().Error);
            Assert.Equal(100.0, ((ICWriteState)states.Last().UserState1).Progress);
            // A fresh parameter with no content is a read into a zeroed buffer.
            var read = Parameter(300, 0x2000);
            Run(new ICReadStateMachine(proxy), read);
            Assert.Equal(data, read.Content);
        }

        [Fact]
        public void BlockDataIsSentOnlyWhenNotReading()
        {
            // The read machines given data send it; the write machine given a read sends the
            // header alone.
            var data = Enumerable.Range(0, 256).Select(i => (byte)(i * 3)).ToArray();
            // Passing content makes IsRead false, so the read machine sends the data, and the
            // device memory at 0x4000 is checked instead of Content.
            Run(new ICReadStateMachine(proxy), Parameter(256, 0x4000, content: data));
            Assert.Equal(data, TestDevice.Device.ChipMemory.Skip(0x4000).Take(256));
            Run(new ICUnlockReadStateMachine(proxy), Parameter(256, 0x5000, content: data));
            Assert.Equal(data, TestDevice.Device.ChipMemory.Skip(0x5000).Take(256));
            // No content makes IsRead true here; only the absence of an error is checked.
            Assert.Null(Run(new ICWriteStateMachine(proxy), Parameter(16, 0x10)).Last().Error);
        }

        [Fact]
        public void ReadIdLockAndEditCopyTheChipId()
        {
            var machines = new StateMachine<ICProcessParameter>[] { new ICReadIDStateMachine(proxy), new ICLockStateMachine(proxy), new ICEditEEnNVRStateMachine(proxy) };
            foreach (var machine in machines)
            {
                // Each machine gets its own zeroed ECU parameter, so the id bytes cannot carry
                // over from the previous machine.
                var parameter = Parameter(4, 0, ICType.ECU);
                var states = Run(machine, parameter);
                Assert.Null(states.Last().Error);
                Assert.Equal(new byte[] { 0x24, 0xC0, 0x20, 0x01 }, parameter.Content);
            }
        }

        [Fact]
        public void UnlockReadUsesBackupInit()
        {
            UseScript(new[] { "BACKUPINIT" });
            var parameter = Parameter(300, 0x40);
            var states = Run(new ICUnlockReadStateMachine(proxy), parameter);
            Assert.Null(states.Last().Error);
            Assert.Equal(Memory(0x40, 300), parameter.Content);
        }

        [Fact]
        public void ReadKeyCopiesTheAnswer()
        {
            var parameter = Parameter(16, 0x80);
            var states = Run(new ICReadKeyStateMachine(proxy), parameter);
            Assert.Null(states.Last().Error);
            Assert.Equal(Memory(0x80, 16), parameter.Content);
        }

        [Fact]
        public void BackupReadPostsTheReadBytes()
        {
            var result = RunBackupRead(Parameter(300, 0x300));
            Assert.Null(result.Error);
            Assert.Equal(Memory(0x300, 300), (byte[])result.Data);
        }

        [Fact]
        public void InitMissingOrUnansweredEndsWithInitError()
        {
            // BOOT gives the script no init function, so both the read machine and the backup read
            // command end with the init error.
            UseScript(new[] { "BOOT" });
            Assert.Equal("Init ic failed.", Run(new ICReadStateMachine(proxy), Parameter(16, 0)).Last().Error.Message);
            Assert.Equal("Init ic failed.", RunBackupRead(Parameter(16, 0)).Error.Message);

            UseScript(ScriptBuilder.ChipFunctions);
            // The full script is back, but with the device stopped the init gets no answer, and
            // the write ends with the same error.
            TestDevice.Stop();
            Assert.Equal("Init ic failed.", Run(new ICWriteStateMachine(proxy), Parameter(4, 0, content: new byte[4])).Last().Error.Message);
            TestDevice.Connect();
        }

        [Fact]
        public void FailedBlockEndsReadWithReadError()
        {
            // 0xFF00 + 600 = 0x10158, so the range crosses 0xFFFF. The test expects a read error
            // and only one change into STATE_READING, meaning the machine goes no further once a
            // block fails.
            var states = Run(new ICReadStateMachine(proxy), Parameter(600, 0xFF00));
            Assert.Equal("read failed.", states.Last().Error.Message);
            Assert.Single(states, s => s.CurrentState == ICReadStateMachine.STATE_READING);
        }

        [Fact]
        public void EcuReadUsesBackupInitAndRunsEnd()
        {
            UseScript(new[] { "BACKUPINIT", "END" });
            var parameter = Parameter(16, 0x10, ICType.ECU);
            Assert.Null(Run(new ICReadStateMachine(proxy), parameter).Last().Error);
            Assert.Equal(Memory(0x10, 16), parameter.Content);
            Assert.Equal("I:call line 2", TestDevice.Device.LogLines.Last());
        }
    }
}
