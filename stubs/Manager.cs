// Stand-in for the Activation Manager, the product's licence client, which is not part of this
// project. It names the UI language that the setup saved, activates nothing and takes no key.
using System;
using System.IO;
using System.Windows.Forms;

internal class Manager
{
    [STAThread]
    static void Main()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvoLor", "Titler", "ui-language.txt");
        string code = File.Exists(path) ? File.ReadAllText(path).Trim() : "(none)";
        MessageBox.Show("UI language: " + code + Environment.NewLine + "Activation is not available here.", "Activation Manager (stand-in)");
    }
}
