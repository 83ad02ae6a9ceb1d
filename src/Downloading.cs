using System;
using System.Windows.Forms;

namespace Updater
{
    /// <summary>
    /// The progress window of a download or an upgrade.
    /// </summary>
    public partial class Downloading : Form
    {
        public Downloading(string _text)
        {
            InitializeComponent();
            label1.Text = _text;
        }

        public void UpdateSubLabel(string _text)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<string>(UpdateSubLabel), _text);
                return;
            }
            label2.Text = _text;
            PaintNow();
        }

        public void UpdateForm(int _percentage)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<int>(UpdateForm), _percentage);
                return;
            }
            progressBar1.Value = Math.Max(0, Math.Min(100, _percentage));
            PaintNow();
        }

        /// <summary>
        /// The extraction loops don't pump messages, so the window and each control paint now.
        /// </summary>
        private void PaintNow()
        {
            Refresh();
            foreach (Control c in Controls)
            {
                c.Refresh();
            }
        }
    }
}
