/*
 * Empty Windows Forms window whose layout comes only from InitializeComponent.
 */
using System.Windows.Forms;

namespace SetupCustomAction
{
    public partial class CustomForm : Form
    {
        public CustomForm()
        {
            InitializeComponent();
        }
    }
}
