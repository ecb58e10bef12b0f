using System.Windows.Forms;

namespace smoothoperator
{
  /// <summary>
  /// The main window that Program.StartWindowsForms opens; nothing in the program gives it content.
  /// </summary>
  public class MainForm : Form
  {
  }
}
