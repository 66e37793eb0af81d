using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DorviNor.Tests
{
    // What the tests ask of the device stand-in: the backlight level, and the lines it writes.
    static class Device
    {
        [DllImport("libc")]
        static extern int dup(int fd);
        [DllImport("libc")]
        static extern int dup2(int fd, int fd2);
        [DllImport("libc")]
        static extern int close(int fd);

        // The HAL's backlight control: 9 gives the current level, any other value sets it.
        public static uint Backlight(uint level)
        {
            Utilities.KernelIoControl(0x01013E9C, IntPtr.Zero, level, IntPtr.Zero, 0, ref level);
            return level;
        }

        // Runs action and returns the lines that the stand-in wrote to standard error meanwhile.
        public static string Output(Action action)
        {
            string file = Path.GetTempFileName();
            using (FileStream stream = File.OpenWrite(file))
            {
                int saved = dup(2);
                dup2((int)stream.SafeFileHandle.DangerousGetHandle(), 2);
                try { action(); }
                finally { dup2(saved, 2); close(saved); }
            }
            string text = File.ReadAllText(file);
            File.Delete(file);
            return text;
        }
    }
}
