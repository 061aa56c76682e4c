/*
 * Tests of the CPU-temperature helper (VMMonitorCpuThermal's CpuThermal/Program.cs) through its own Main and
 * ErrorCode. VMMonitorFolderAudit's WindowsAudit shares a full name with this helper's, so the helper's assembly comes in
 * under the extern alias CpuThermal; its private members are reached by reflection.
 */
extern alias CpuThermal;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using Xunit;

namespace VMMonitor.Tests {
    public class CpuThermalTests {
        private static readonly Type Program = typeof(CpuThermal::VMMonitor.CpuThermal.Program);

        private static object Call(string name, params object[] args) =>
            Program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        /// <summary>
        /// Only "--session" with a 32-digit guid passes the first check; every other shape exits 2
        /// before any pipe is opened.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("--session 0123456789abcdef0123456789abcdef --owner")]
        [InlineData("--sessions 0123456789abcdef0123456789abcdef")]
        [InlineData("--session 01234567-89ab-cdef-0123-456789abcdef")]
        public void BadArgumentsExitTwo(string line) =>
            Assert.Equal(2, Call("Main", new object[] { line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) }));

        /// <summary>
        /// error_code comes from the innermost exception: a Win32 error gives its native code and
        /// anything else its HResult.
        /// </summary>
        [Fact]
        public void ErrorCodeTakesTheInnermostError() {
            Assert.Equal(1223, Call("ErrorCode", new InvalidOperationException("outer", new Win32Exception(1223))));
            Assert.Equal(0x20, Call("ErrorCode", new Exception("outer", new IOException("inner", 0x20))));
        }
    }
}
