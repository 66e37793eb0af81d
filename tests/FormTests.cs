using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorviNor.Tests
{
    public class FormTests
    {
        static T Field<T>(Form1 form, string name)
        {
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        // Clicks a button as a finger would: only one that stands on the page on screen.
        static void Click(Form1 form, string button)
        {
            Control control = Field<Control>(form, button);
            Assert.Same(Field<TabControl>(form, "tabControl1").SelectedTab, control.Parent);
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void StartShowsTheLevelTheHalHoldsFullScreenAndOnlyOnce()
        {
            Device.Backlight(3);
            Form1 form = null;
            Assert.Contains("taskbar hidden", Device.Output(() => form = new Form1()));
            using (form)
            {
                Assert.Equal("3", Field<Label>(form, "tabBL").Text.Trim());
                RECT area = new RECT();
                Utilities.SystemParametersInfo(Utilities.SPI_GETWORKAREA, 0, ref area, 0);
                Assert.Equal(new[] { 0, 0, 480, 272 }, new[] { area.Left, area.Top, area.Right, area.Bottom });
            }
            Assert.False(Form1.IsInstanceRunning());
            Assert.True(Form1.IsInstanceRunning());
        }

        [Fact]
        public void BacklightPlusAndMinusStayWithinOneToEight()
        {
            Device.Backlight(6);
            using (Form1 form = new Form1())
            {
                for (int i = 0; i < 10; i++)
                    Click(form, "tabButton_up");
                Assert.Equal("8", Field<Label>(form, "tabBL").Text.Trim());
                Assert.Equal(8u, Device.Backlight(9));
                for (int i = 0; i < 10; i++)
                    Click(form, "tabButton_down");
                Assert.Equal("1", Field<Label>(form, "tabBL").Text.Trim());
                Assert.Equal(1u, Device.Backlight(9));
            }
        }
    }
}
