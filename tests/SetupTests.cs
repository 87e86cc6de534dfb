using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

// The controls are read in the order Installer adds them: title, lang, info, install, manager, status.
[TestFixture]
public class SetupTests
{
    private string data, cwd;

    [SetUp]
    public void Fresh()
    {
        data = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); Environment.SetEnvironmentVariable("DALVOLOR_LANGUAGE", null);
        cwd = Environment.CurrentDirectory; Environment.CurrentDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "stubs");
    }

    [TearDown]
    public void Clean() { Environment.CurrentDirectory = cwd; Directory.Delete(data, true); }

    private string Saved(string folder, string file) { string p = Path.Combine(data, "DalvoLor", folder, file); return File.Exists(p) ? File.ReadAllText(p) : null; }

    private static Installer Open() { var f = new Installer(); f.Show(); return f; }

    private static void Click(Installer f, int button) { ((Button)f.Controls[button]).PerformClick(); }

    private static void WaitForInstall(Installer f)
    {
        for (DateTime end = DateTime.Now.AddMinutes(2); !f.Controls[3].Enabled && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
        Assert.IsTrue(f.Controls[3].Enabled, "the install did not finish");
    }

    private static string InstallText() { using (var f = new Installer()) return f.Controls[3].Text; }

    [Test]
    public void StartPicksLanguageAndTheBoxSwitchesTexts()
    {
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
        Assert.AreEqual("インストール / 更新", InstallText(), "the UI culture comes first");
        Directory.CreateDirectory(Path.Combine(data, "DalvoLor", "Titler")); File.WriteAllText(Path.Combine(data, "DalvoLor", "Titler", "ui-language.txt"), "ko\n");
        Assert.AreEqual("설치 / 업데이트", InstallText(), "a saved file wins over the culture");
        Environment.SetEnvironmentVariable("DALVOLOR_LANGUAGE", "ja");
        Assert.AreEqual("インストール / 更新", InstallText(), "the variable wins over the file");
        Environment.SetEnvironmentVariable("DALVOLOR_LANGUAGE", "fr");
        Assert.AreEqual("설치 / 업데이트", InstallText(), "any other variable is ignored");
        File.WriteAllText(Path.Combine(data, "DalvoLor", "Titler", "ui-language.txt"), "");
        using (var f = new Installer()) {
            Assert.AreEqual("Install / Update", f.Controls[3].Text, "an unknown code gives English");
            ((ComboBox)f.Controls[1]).SelectedIndex = 0;
            StringAssert.StartsWith("프로젝트를 저장하고", f.Controls[2].Text);
            Assert.AreEqual("인증 / 인증 해제 관리", f.Controls[4].Text);
            Assert.AreEqual("설치 / 업데이트", f.Controls[3].Text);
        }
    }

    [Test]
    public void InstallInstallsPayloadAndSavesLanguage()
    {
        string order = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dalvolor-titler.order.json");
        File.WriteAllText(order, "{\"titles\":[1]}");
        try {
            using (var f = Open()) {
                ((ComboBox)f.Controls[1]).SelectedIndex = 2;
                Click(f, 3); f.Close();
                Assert.IsTrue(f.Visible, "closing is refused while the install runs");
                WaitForInstall(f);
                Assert.AreEqual("インストール完了。認証管理から購入ライセンスを認証してください。", f.Controls[5].Text);
                Assert.IsTrue(f.Controls[4].Enabled);
            }
        } finally { File.Delete(order); }
        Assert.AreEqual("ja", Saved("Titler", "ui-language.txt")); Assert.AreEqual("en", Saved("dalvolor-titler", "language.txt"));
        Assert.AreEqual("{\"titles\":[1]}", Saved("dalvolor-titler", "dalvolor-titler.order.json"));
    }

    [Test]
    public void InstallRefusesWhileVegasOrManagerRunsAndReportsScriptFailure()
    {
        foreach (string name in new[] { "vegas-test", "DalvoLor Titler Manager" }) {
            string copy = Path.Combine(data, name); File.Copy("/bin/sleep", copy);
            var p = Process.Start(copy, "60");
            try {
                using (var f = Open()) {
                    Click(f, 3); WaitForInstall(f);
                    StringAssert.Contains(name == "vegas-test" ? "Close all VEGAS windows." : "Close Activation Manager before installing.", f.Controls[5].Text);
                }
            } finally { Process.GetProcessById(p.Id).Kill(); p.WaitForExit(); p.Dispose(); }
            Assert.IsFalse(Directory.Exists(Path.Combine(data, "DalvoLor")), name + ": nothing is installed or saved");
        }
        Directory.CreateDirectory(Path.Combine(data, "DalvoLor", "Titler")); File.WriteAllText(Path.Combine(data, "DalvoLor", "Titler", "Customer"), "");
        using (var f = Open()) {
            Click(f, 3); WaitForInstall(f);
            StringAssert.Contains("already exists", f.Controls[5].Text);
            Assert.IsFalse(f.Controls[4].Enabled);
        }
        Assert.IsNull(Saved("Titler", "ui-language.txt")); Assert.IsNull(Saved("dalvolor-titler", "language.txt"));
    }

    [Test]
    public void ActivationSavesLanguageAndStartsManager()
    {
        string manager = Path.Combine(data, "DalvoLor", "Titler", "Customer", "DalvoLor Titler Manager.exe");
        using (var f = Open()) {
            Click(f, 3); WaitForInstall(f);
            string installed = f.Controls[5].Text;
            ((ComboBox)f.Controls[1]).SelectedIndex = 0;
            Click(f, 4);
            var started = new List<int>();
            // The started process holds its parent's command line until it has exec'd the Manager.
            for (DateTime end = DateTime.Now.AddSeconds(20); started.Count == 0 && DateTime.Now < end; Thread.Sleep(50))
                foreach (string proc in Directory.GetDirectories("/proc")) {
                    int id;
                    try { if (int.TryParse(Path.GetFileName(proc), out id) && File.ReadAllText(Path.Combine(proc, "cmdline")).Contains(manager)) started.Add(id); } catch (IOException) { }
                }
            foreach (int id in started) Process.GetProcessById(id).Kill();
            Assert.AreEqual(1, started.Count, "the Manager was started once");
            Assert.AreEqual(installed, f.Controls[5].Text, "no error is shown");
            Assert.AreEqual("ko", Saved("Titler", "ui-language.txt")); Assert.AreEqual("ko", Saved("dalvolor-titler", "language.txt"));
            File.Delete(manager);
            Click(f, 4);
            StringAssert.Contains("Cannot find the specified file", f.Controls[5].Text, "a missing Manager shows the error");
        }
    }
}
