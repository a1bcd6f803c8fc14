using System.Windows.Forms;

namespace Connect
{
    public partial class frmProgress : Form
    {
        public frmProgress()
        {
            InitializeComponent();
        }

        public void UpdateProgress(int value, string text)
        {
            pbProgress.Value = value;
            lblStatus.Text = text;
        }

        /// <summary>
        /// Fills the bar, shows the text and lets the user press OK.
        /// </summary>
        public void UpdateComplete(string text)
        {
            pbProgress.Value = pbProgress.Maximum;
            lblStatus.Text = text;
            btnOK.Enabled = true;
        }
    }
}
