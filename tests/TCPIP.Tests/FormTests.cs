using System;
using System.Windows.Forms;
using TCPIP;
using Xunit;

namespace TCPIP.Tests
{
    public class FormTests
    {
        [Fact]
        public void ButtonOpensThenClosesAfterUpdateText()
        {
            using (var form = new TCPIPFormC())
            {
                int opened = 0, closed = 0;
                form.OpenConnection += (s, e) => opened++;
                form.CloseConnection += (s, e) => closed++;
                var button = (Button)form.Controls["button1"];
                form.Show();

                button.PerformClick();
                form.UpdateText(true);
                button.PerformClick();

                Assert.Equal(1, opened);
                Assert.Equal(1, closed);
                Assert.Equal("Close", button.Text);
            }
        }
    }
}
