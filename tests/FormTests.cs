/*
 * Tests that drive Form1 as a finger would and then check what reached the backlight level, the
 * work area, the registry and the standard error output. Field reads the form's private controls
 * by name, Touch checks that a control sits on the page now shown before raising its protected
 * OnClick, OnMouseDown or OnMouseUp, and Click is Touch with an empty click. The tests share the
 * backlight level, the work area and the power timeouts, so the assembly attribute runs them one
 * after another instead of interleaving them.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorviNor.Tests
{
    public class FormTests
    {
        /// <summary>
        /// GetField returns null for a name that does not match a private instance field, so a
        /// misspelt name fails here with a NullReferenceException and not with an assertion.
        /// </summary>
        static T Field<T>(Form1 form, string name)
        {
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        // Touches a button as a finger would (on is OnClick, OnMouseDown or OnMouseUp): only one that
        // stands on the page on screen.
        static void Touch(Form1 form, string button, string on, EventArgs args)
        {
            Control control = Field<Control>(form, button);
            // Fails when the control's page is not the one selected, so a test must first walk to
            // that page, as the calibration test does with two Next clicks.
            Assert.Same(Field<TabControl>(form, "tabControl1").SelectedTab, control.Parent);
            // The On methods are protected, so they are reached by reflection; raising them runs
            // every handler attached to the control's events.
            typeof(Control).GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args });
        }

        static void Click(Form1 form, string button)
        {
            Touch(form, button, "OnClick", EventArgs.Empty);
        }

        [Fact]
        public void StartShowsTheLevelTheHalHoldsFullScreenAndOnlyOnce()
        {
            // Set before the form is built, so the label must come from the level the HAL holds at
            // startup.
            Device.Backlight(3);
            Form1 form = null;
            // The form is built inside the lambda so that what its constructor writes to standard
            // error is captured.
            Assert.Contains("taskbar hidden", Device.Output(() => form = new Form1()));
            using (form)
            {
                Assert.Equal("3", Field<Label>(form, "tabBL").Text.Trim());
                RECT area = new RECT();
                Utilities.SystemParametersInfo(Utilities.SPI_GETWORKAREA, 0, ref area, 0);
                Assert.Equal(new RECT { Right = 480, Bottom = 272 }, area);
            }
            // The two calls in a row differ: the first returns false and the repeated one returns
            // true.
            Assert.False(Form1.IsInstanceRunning());
            Assert.True(Form1.IsInstanceRunning());
        }

        [Fact]
        public void BacklightPlusAndMinusStayWithinOneToEight()
        {
            Device.Backlight(6);
            using (Form1 form = new Form1())
            {
                // From 6, ten unclamped presses would reach 16; the label and the HAL both stop at
                // 8.
                for (int i = 0; i < 10; i++)
                    Click(form, "tabButton_up");
                Assert.Equal("8", Field<Label>(form, "tabBL").Text.Trim());
                // Passing 9 reads the level back, showing the HAL was set and not only the label.
                Assert.Equal(8u, Device.Backlight(9));
                // Ten presses from 8 would reach -2 without the floor; the level stays at 1.
                for (int i = 0; i < 10; i++)
                    Click(form, "tabButton_down");
                Assert.Equal("1", Field<Label>(form, "tabBL").Text.Trim());
                Assert.Equal(1u, Device.Backlight(9));
                string seen = "";
                // One left-button press at x 24, y 25.
                MouseEventArgs finger = new MouseEventArgs(MouseButtons.Left, 1, 24, 25, 0);
                Field<Control>(form, "tabButton_up").MouseDown += (sender, e) => seen += "down ";
                Field<Control>(form, "tabButton_up").MouseUp += (sender, e) => seen += "up";
                Touch(form, "tabButton_up", "OnMouseDown", finger);
                Touch(form, "tabButton_up", "OnMouseUp", finger);
                Assert.Equal("down up", seen);
            }
        }

        [Fact]
        public void NextAndBackWalkThroughThePages()
        {
            using (Form1 form = new Form1())
            {
                TabControl pages = Field<TabControl>(form, "tabControl1");
                Click(form, "button6");
                Assert.Equal("Suspend", pages.SelectedTab.Text);
                Click(form, "button4");
                Assert.Equal("Calibration", pages.SelectedTab.Text);
                Click(form, "button3");
                Assert.Equal("Suspend", pages.SelectedTab.Text);
                Click(form, "button2");
                Assert.Equal("Backlight", pages.SelectedTab.Text);
            }
        }

        /// <summary>
        /// Reads one 4-byte value under the power timeouts key, checks that it is a DWORD and turns
        /// its bytes into a uint in machine byte order.
        /// </summary>
        static uint Timeout(string name)
        {
            UIntPtr key = UIntPtr.Zero;
            Utilities.KeyType type = Utilities.KeyType.None;
            byte[] data = new byte[4];
            uint size = 4;
            Assert.Equal(0, Utilities.RegOpenKeyEx(Utilities.HKLM, "System\\CurrentControlSet\\Control\\Power\\Timeouts", 0, Utilities.KeyAccess.None, ref key));
            Assert.Equal(0, Utilities.RegQueryValueEx(key, name, IntPtr.Zero, ref type, data, ref size));
            Utilities.RegCloseKey(key);
            Assert.Equal(Utilities.KeyType.Dword, type);
            return BitConverter.ToUInt32(data, 0);
        }

        [Fact]
        public void SuspendListsWriteTheTimeoutsAndTellThePowerManager()
        {
            // An auto-reset event, created unsignalled before the form, so a zero-wait result of 0
            // means the form signalled it, and that wait also clears it for the second check.
            IntPtr reload = Utilities.CreateEvent(IntPtr.Zero, false, false, "PowerManager/ReloadActivityTimeouts");
            using (Form1 form = new Form1())
            {
                // Index 5 is expected to store 600 in BattSuspend.
                Field<ComboBox>(form, "comboBox1").SelectedIndex = 5;
                Assert.Equal(600u, Timeout("BattSuspend"));
                Assert.Equal(0, Utilities.WaitForSingleObject(reload, 0));
                Field<ComboBox>(form, "comboBox2").SelectedIndex = 7;
                // Index 7 is expected to store int.MaxValue.
                Assert.Equal((uint)int.MaxValue, Timeout("ACSuspend"));
                Assert.Equal(0, Utilities.WaitForSingleObject(reload, 0));
            }
        }

        [Fact]
        public void CalibrationPageStartsTheTouchCalibration()
        {
            using (Form1 form = new Form1())
            {
                Click(form, "button6");
                Click(form, "button4");
                Assert.Contains("TouchCalibrate", Device.Output(() => Click(form, "tabBtn_Calibration")));
            }
        }

        [Fact]
        public void ExitGivesTheTaskbarAndTheWorkAreaBack()
        {
            // A work area other than the full screen is set first, so the test shows that exit
            // restores the area that was there before.
            RECT before = new RECT { Right = 480, Bottom = 246 }, after = new RECT();
            Utilities.SystemParametersInfo(Utilities.SPI_SETWORKAREA, 0, ref before, 0);
            Form1 form = new Form1();
            form.Show();
            Assert.Contains("taskbar shown", Device.Output(() => Click(form, "button1")));
            // Clicking button1 disposes the form, which is why no using block is needed.
            Assert.True(form.IsDisposed);
            Utilities.SystemParametersInfo(Utilities.SPI_GETWORKAREA, 0, ref after, 0);
            Assert.Equal(before, after);
        }
    }
}
