/*
 * Runs a WinForms setup window that copies an embedded zip resource into a fresh temp folder,
 * extracts it, runs its Install.ps1 with the system Windows PowerShell, and then saves the chosen
 * UI language. The language box drives every displayed string through T. Its first value comes
 * from the OS UI culture, then a saved ui-language.txt, then the DALVOLOR_LANGUAGE variable.
 * Install does its work on a BackgroundWorker, and the busy flag blocks a second run and closing
 * the window until the completion handler runs. The manager button is enabled only after a
 * successful install in the same session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

internal class Setup
{
    /// <summary>
    /// WinForms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new Installer());
    }
}

internal class Installer : Form
{
    private ComboBox lang;
    private Label info, status;
    private Button install, manager;
    private bool busy;
    private bool Ko { get { return lang.SelectedIndex == 0; } }
    /// <summary>
    /// Index 0 returns the Korean text and index 2 returns the Japanese text only when it is given;
    /// otherwise English is used, so index 2 with ja null falls back to en.
    /// </summary>
    private string T(string ko, string en, string ja = null) { return Ko ? ko : lang.SelectedIndex == 2 && ja != null ? ja : en; }

    public Installer()
    {
        Text = "DalvoLor Titler Setup"; ClientSize = new System.Drawing.Size(700, 350);
        BackColor = System.Drawing.Color.FromArgb(0x18, 0x21, 0x2d); ForeColor = System.Drawing.Color.White;
        Font = new System.Drawing.Font("Segoe UI", 11); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        lang = new ComboBox(); lang.Items.AddRange(new object[] { "한국어", "English", "日本語" }); lang.DropDownStyle = ComboBoxStyle.DropDownList; lang.SetBounds(535, 24, 140, 30);
        var title = new Label { Text = "DalvoLor Titler", Left = 24, Top = 20, Width = 460, Height = 40, Font = new System.Drawing.Font("Segoe UI", 23) };
        info = new Label(); info.SetBounds(24, 85, 650, 95);
        install = new Button(); install.SetBounds(24, 190, 310, 45);
        manager = new Button(); manager.SetBounds(350, 190, 325, 45);
        status = new Label(); status.SetBounds(24, 250, 650, 80);
        Controls.AddRange(new Control[] { title, lang, info, install, manager, status });
        manager.Enabled = false;
        // This handler must be attached before SelectedIndex is first set below, because moving
        // from -1 to a real index raises the event and fills in the initial texts.
        lang.SelectedIndexChanged += delegate {
            info.Text = T("프로젝트를 저장하고 VEGAS를 모두 종료한 뒤 설치하세요.\n설치된 VEGAS 버전을 자동으로 찾아 연결합니다.\n설치 후 구매 인증을 완료해야 사용할 수 있습니다.",
                "Save your project and close VEGAS before installing.\nInstalled supported VEGAS versions are detected automatically.\nPurchase activation is required after installation.",
                "プロジェクトを保存し、VEGASをすべて終了してからインストールしてください。\n対応するVEGASを自動検出します。\nインストール後に購入ライセンスの認証が必要です。").Replace("\n", Environment.NewLine);
            install.Text = T("설치 / 업데이트", "Install / Update", "インストール / 更新"); manager.Text = T("인증 / 인증 해제 관리", "Activation / Deactivation", "認証 / 認証解除");
        };
        string code = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Any read error is ignored, so the culture code stays in effect.
        try { string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvoLor", "Titler", "ui-language.txt"); if (File.Exists(path)) code = File.ReadAllText(path).Trim(); } catch { }
        string env = Environment.GetEnvironmentVariable("DALVOLOR_LANGUAGE");
        // The variable overrides the saved file only when it holds a recognised code; the next
        // line maps anything else to English, for example "de" or "fr" give index 1.
        if (env == "ko" || env == "en" || env == "ja") code = env;
        lang.SelectedIndex = code == "ko" ? 0 : code == "ja" ? 2 : 1;
        install.Click += delegate { Install(); };
        manager.Click += delegate {
            try {
                // The array order must match the order of the combo box items, because the
                // selected index picks the code.
                SaveLanguage(new[] { "ko", "en", "ja" }[lang.SelectedIndex]);
                Process.Start(new ProcessStartInfo(ManagerPath()) { UseShellExecute = true });
            } catch (Exception ex) { status.Text = ex.Message; }
        };
        // Closing is cancelled while an install is running.
        FormClosing += delegate(object s, FormClosingEventArgs e) { e.Cancel = busy; };
    }

    /// <summary>
    /// The second file only ever gets "ko" or "en", so "ja" is stored there as "en".
    /// </summary>
    internal static void SaveLanguage(string code)
    {
        if (code != "ko" && code != "en" && code != "ja") throw new ArgumentException("language");
        string uiPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvoLor", "Titler", "ui-language.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(uiPath)); File.WriteAllText(uiPath, code);
        string titlerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvoLor", "dalvolor-titler", "language.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(titlerPath)); File.WriteAllText(titlerPath, code == "ko" ? "ko" : "en");
    }

    private static string ManagerPath() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvoLor", "Titler", "Customer", "DalvoLor Titler Manager.exe"); }

    private void Install()
    {
        if (busy) return;
        // The code is read here on the UI thread, because the worker thread must not touch
        // controls.
        string chosenLanguage = new[] { "ko", "en", "ja" }[lang.SelectedIndex];
        busy = true; install.Enabled = manager.Enabled = lang.Enabled = false; status.Text = T("설치 중입니다…", "Installing…", "インストール中…");
        var worker = new System.ComponentModel.BackgroundWorker();
        worker.DoWork += delegate {
            // Any process whose name starts with "vegas", in any case, aborts the install; the
            // thrown message becomes e.Error and is shown in status.
            foreach (var p in Process.GetProcesses())
                using (p) if (p.ProcessName.StartsWith("vegas", StringComparison.OrdinalIgnoreCase)) throw new Exception("VEGAS를 모두 종료해주세요. Close all VEGAS windows.");
            foreach (var p in Process.GetProcessesByName("DalvoLor Titler Manager")) using (p) throw new Exception("인증관리 창을 닫고 다시 설치해주세요. Close Activation Manager before installing.");
            // The GUID in "N" format gives a new folder for each run, so earlier runs do not
            // collide.
            string root = Path.Combine(Path.GetTempPath(), "DalvoLorTitlerSetup-" + Guid.NewGuid().ToString("N")), zip = Path.Combine(root, "payload.zip");
            Directory.CreateDirectory(root);
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload"), f = File.Create(zip)) s.CopyTo(f);
            ZipFile.ExtractToDirectory(zip, root);
            // An optional order file placed next to the setup executable replaces any copy that
            // came from the zip.
            string titlerSeed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dalvolor-titler.order.json");
            if (File.Exists(titlerSeed)) File.Copy(titlerSeed, Path.Combine(root, "dalvolor-titler.order.json"), true);
            var psi = new ProcessStartInfo {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + '"' + Path.Combine(root, "Install.ps1") + '"',
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // Module lookup is limited to the system and Program Files module folders.
            psi.EnvironmentVariables["PSModulePath"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "Modules") + ";" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsPowerShell", "Modules");
            // Stderr is read asynchronously while stdout is read to the end, so neither full pipe
            // can stall the child; a nonzero exit throws with both outputs.
            using (var p = Process.Start(psi)) { var err = p.StandardError.ReadToEndAsync(); string outText = p.StandardOutput.ReadToEnd(); p.WaitForExit(); if (p.ExitCode != 0) throw new Exception(err.Result + "\n" + outText); }
            // The language is saved only after the script succeeds.
            SaveLanguage(chosenLanguage);
        };
        worker.RunWorkerCompleted += delegate(object s, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            // This runs on the UI thread; the manager button is enabled only when no exception was
            // thrown.
            busy = false; install.Enabled = lang.Enabled = true; manager.Enabled = e.Error == null;
            status.Text = e.Error == null ? T("설치 완료. 인증관리에서 구매 인증을 진행하세요.", "Installed. Open Activation Manager to activate your purchase.", "インストール完了。認証管理から購入ライセンスを認証してください。") : e.Error.Message;
            worker.Dispose();
        };
        worker.RunWorkerAsync();
    }
}
