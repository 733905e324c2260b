using System.Drawing;
using System.Windows.Forms;

namespace OneTouch
{
    /// <summary>
    /// A small borderless window shown over the main window while a call runs.
    /// </summary>
    public class PleaseWait : Form
    {
        public PleaseWait()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            Size = new Size(240, 60);
            Controls.Add(new Label { Text = "Please wait...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }

        public int LeftLocation { get; set; }
        public int TopLocation { get; set; }

        public void SetLocation()
        {
            Location = new Point(LeftLocation, TopLocation);
        }
    }
}
