/*
 * Tests for the Utilities wrappers: registry helpers under the current user, event signalling,
 * starting and waiting on programs, listing and killing processes, and the soft reset call.
 * Registry helpers return 0 on success and 2 where the value or key does not exist. The program
 * tests write small shell scripts that touch a marker file, so a marker's existence shows when the
 * program ran.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace DorviNor.Tests
{
    public class UtilitiesTests
    {
        /// <summary>
        /// The return values of WaitForSingleObject for a signalled object and for an elapsed wait.
        /// </summary>
        const int WAIT_OBJECT_0 = 0, WAIT_TIMEOUT = 0x102;

        [Fact]
        public void RegistryHelpersKeepValuesUnderTheCurrentUser()
        {
            const string key = "Software\\NorsaNexTests";
            string text = "untouched";
            uint number = 0;
            Assert.Equal(0, Utilities.CreateKey(key));
            Assert.Equal(0, Utilities.CreateValueString(key, "Name", "backlight"));
            Assert.Equal(0, Utilities.CreateValueDWORD(key, "Level", 7));
            UIntPtr handle = UIntPtr.Zero;
            // Stored with its terminating null character, to check that GetStringValue drops it
            // and returns exactly "suspend".
            byte[] terminated = Encoding.Unicode.GetBytes("suspend\0");
            Utilities.RegOpenKeyEx(Utilities.HKCU, key, 0, Utilities.KeyAccess.None, ref handle);
            Utilities.RegSetValueEx(handle, "Stored", 0, Utilities.KeyType.String, terminated, (uint)terminated.Length);
            Utilities.RegCloseKey(handle);
            Assert.Equal(0, Utilities.GetStringValue(key, "Stored", ref text));
            Assert.Equal("suspend", text);
            Assert.Equal(0, Utilities.GetStringValue(key, "Name", ref text));
            Assert.Equal("backlight", text);
            Assert.Equal(0, Utilities.GetDWORDValue(key, "Level", ref number));
            Assert.Equal(7u, number);
            Assert.Equal(0, Utilities.DeleteValue(key, "Name"));
            // A missing value returns 2 and leaves the ref string as it was.
            Assert.Equal(2, Utilities.GetStringValue(key, "Name", ref text));
            Assert.Equal("backlight", text);
            Assert.Equal(0, Utilities.DeleteKey(key));
            // After the key is deleted, writing a value into it returns 2, so CreateValueDWORD
            // does not create the key itself.
            Assert.Equal(2, Utilities.CreateValueDWORD(key, "Level", 7));
        }

        [Fact]
        public void EventsAreSetResetAndPulsed()
        {
            // A manual-reset event: it stays signalled through waits until it is reset.
            IntPtr handle = Utilities.CreateEvent(IntPtr.Zero, true, false, null);
            Assert.True(Utilities.SetEvent(handle));
            Assert.Equal(WAIT_OBJECT_0, Utilities.WaitForSingleObject(handle, 0));
            Utilities.ResetEvent(handle);
            Assert.Equal(WAIT_TIMEOUT, Utilities.WaitForSingleObject(handle, 0));
            Utilities.SetEvent(handle);
            // Pulsing an event that is already set leaves it unsignalled afterwards.
            Utilities.PulseEvent(handle);
            Assert.Equal(WAIT_TIMEOUT, Utilities.WaitForSingleObject(handle, 0));
            Utilities.CloseHandle(handle);
        }

        static string Script(string body)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "#!/bin/sh\n" + body + "\n");
            // Waits for chmod so that the script is executable before it is started.
            System.Diagnostics.Process.Start("chmod", "+x " + file).WaitForExit();
            return file;
        }

        [Fact]
        public void CreateProcessWaitReturnsOnceTheProgramHasEnded()
        {
            string done = Path.GetTempFileName() + ".done";
            string script = Script("sleep 1; touch " + done);
            // The script sleeps one second before touching the marker, so the marker existing
            // right after the call shows the call waited for the program to end.
            Assert.True(Utilities.CreateProcessWait(script, "", null));
            Assert.True(File.Exists(done));
            File.Delete(done);
            File.Delete(script);
        }

        [Fact]
        public void LaunchAppPathStartsTheProgram()
        {
            string done = Path.GetTempFileName() + ".done";
            string script = Script("touch " + done);
            Assert.True(Utilities.LaunchAppPath(script));
            // LaunchAppPath does not wait, so this polls up to 100 times at 50 ms, about 5 seconds
            // in all.
            for (int i = 0; i < 100 && !File.Exists(done); i++)
                Thread.Sleep(50);
            Assert.True(File.Exists(done));
            File.Delete(done);
            File.Delete(script);
        }

        [Fact]
        public void ProcessListsTheRunningProcessesAndKillsOne()
        {
            int self = System.Diagnostics.Process.GetCurrentProcess().Id;
            // Process here is the project's type, not System.Diagnostics.Process, and its
            // ProcessId is cast to int to match the system id.
            Process own = Process.GetProcesses().Single(p => (int)p.ProcessId == self);
            Assert.Equal(File.ReadAllText("/proc/self/comm").Trim(), own.ProcessName);
            Assert.True(own.ThreadCount > 1);
            Utilities.ProcessInfo child = new Utilities.ProcessInfo();
            Utilities.CreateProcess("sleep", "30", child);
            Process.GetProcesses().Single(p => (int)p.ProcessId == child.ProcessId).Kill();
            // The child's process handle must become signalled within 5000 ms after the kill.
            Assert.Equal(WAIT_OBJECT_0, Utilities.WaitForSingleObject(child.hProcess, 5000));
        }

        [Fact]
        public void SoftResetSendsTheHalItsResetCode()
        {
            // CTL_CODE packs device, access, function and method as in the Windows macro: 0x0101
            // shifted left 16 gives 0x01010000, and function 15 shifted left 2 gives 0x3C.
            Assert.Equal(0x0101003Cu, Utilities.CTL_CODE(Utilities.FILE_DEVICE_HAL, 15, Utilities.METHOD_BUFFERED, Utilities.FILE_ANY_ACCESS));
            Assert.Contains("soft reset", Device.Output(Utilities.softReset));
        }
    }
}
