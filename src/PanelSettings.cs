/*
 * Builds the settings page and keeps its controls in step with a Settings object. LoadFrom copies
 * saved values in and ApplyTo copies the current choices back; the owner reacts to SaveRequested,
 * OpenGameDirRequested and OpenLogRequested. The Java and memory drop-downs show labels, while the
 * parallel lists javaPaths and memoryValues hold the value behind each item, so every refill must
 * rebuild both together. SetJavaList can run again once Java detection finishes, and javaTouched
 * records whether the user picked a Java since the last load, so such a refill keeps that pick
 * instead of the saved path.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace McRoomLauncher
{
    /// <summary>
    /// 「设置」页：启动与安装代码读的 Mc* 设置（玩家名、游戏目录、版本隔离、Java、内存、JVM 参数、
    /// 下载并发）。只做 UI + 事件；读写 Settings 由 LoadFrom / ApplyTo 完成，落盘由主窗口做。
    /// </summary>
    public class PanelSettings
    {
        /// <summary>
        /// Memory steps in MB, from 1 GB to 16 GB. FillMemory lists them in this order and stops at
        /// the first step above physical memory.
        /// </summary>
        private static readonly int[] MemorySizes = new int[] { 1024, 2048, 3072, 4096, 6144, 8192, 12288, 16384 };

        public FrameworkElement Root;

        // ---- 对外事件 ----
        public event EventHandler SaveRequested;          // 点【保存】且校验通过
        public event EventHandler OpenGameDirRequested;   // 打开游戏目录
        public event EventHandler OpenLogRequested;       // 打开日志目录

        // ---- 控件 ----
        private readonly TextBlock messageText;
        private readonly TextBox playerBox;
        private readonly TextBox gameDirBox;
        private readonly CheckBox isolateBox;
        private readonly ComboBox javaCombo;
        private readonly ComboBox memoryCombo;
        private readonly TextBox jvmArgsBox;
        private readonly ComboBox concurrencyCombo;

        // 下拉框条目背后的值（与条目一一对应）
        private readonly List<string> javaPaths = new List<string>();
        /// <summary>
        /// Holds the MB value behind each memory item, with 0 meaning automatic.
        /// </summary>
        private readonly List<int> memoryValues = new List<int>();
        /// <summary>
        /// Stays true while the code itself refills the Java combo, so those selection changes do
        /// not count as user edits.
        /// </summary>
        private bool fillingJava;
        private bool javaTouched;     // 上次 LoadFrom 之后用户自己改过 Java

        public PanelSettings()
        {
            var col = new StackPanel { Margin = new Thickness(24, 18, 24, 20) };

            // ---------- 顶部：标题 + 保存 ----------
            var titleRow = new Grid();
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titleStack = new StackPanel();
            TextBlock title = UiKit.PageTitle("设置");
            AutomationProperties.SetAutomationId(title, "settings-title");
            titleStack.Children.Add(title);
            var sub = UiKit.Muted("游戏启动相关；改完点【保存】，下次启动游戏生效。");
            sub.Margin = new Thickness(0, 4, 0, 0);
            titleStack.Children.Add(sub);
            titleRow.Children.Add(titleStack);
            var btnSave = UiKit.PrimaryButton("保存");
            btnSave.MinWidth = 88;
            btnSave.VerticalAlignment = VerticalAlignment.Top;
            AutomationProperties.SetAutomationId(btnSave, "settings-save");
            btnSave.Click += delegate { Save(); };
            Grid.SetColumn(btnSave, 1);
            titleRow.Children.Add(btnSave);
            col.Children.Add(titleRow);

            // ---------- 消息条 ----------
            messageText = new TextBlock();
            messageText.FontSize = 12;
            messageText.TextWrapping = TextWrapping.Wrap;
            messageText.Margin = new Thickness(0, 10, 0, 0);
            messageText.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(messageText, "settings-message");
            col.Children.Add(messageText);

            // ---------- 游戏 ----------
            Grid game = Rows();
            playerBox = UiKit.Input(false);
            playerBox.MaxLength = 16;
            AutomationProperties.SetAutomationId(playerBox, "settings-player");
            var playerStack = new StackPanel();
            playerStack.Children.Add(playerBox);
            var playerHint = UiKit.Muted("离线模式用户名，3–16 位字母/数字/下划线");
            playerHint.Margin = new Thickness(0, 4, 0, 0);
            playerStack.Children.Add(playerHint);
            UiKit.InfoRow(game, 0, "玩家名", playerStack, 12);

            gameDirBox = UiKit.Input(false);
            gameDirBox.ToolTip = "留空 = 默认目录";
            AutomationProperties.SetAutomationId(gameDirBox, "settings-gamedir");
            var btnGameDir = UiKit.SecondaryButton("打开游戏目录");
            btnGameDir.Margin = new Thickness(10, 0, 0, 0);
            AutomationProperties.SetAutomationId(btnGameDir, "settings-open-gamedir");
            btnGameDir.Click += delegate { if (OpenGameDirRequested != null) OpenGameDirRequested(this, EventArgs.Empty); };
            UiKit.InfoRow(game, 1, "游戏目录", WithButton(gameDirBox, btnGameDir), 12);

            isolateBox = UiKit.CheckBox("版本隔离：每个版本独立存档/模组目录");
            AutomationProperties.SetAutomationId(isolateBox, "settings-isolate");
            UiKit.InfoRow(game, 2, "", isolateBox, 0);
            col.Children.Add(Card("游戏", game));

            // ---------- Java 与内存 ----------
            Grid java = Rows();
            javaCombo = McPanelUi.Combo(0);
            javaCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
            AutomationProperties.SetAutomationId(javaCombo, "settings-java");
            // Selection changes made outside a programmatic fill mark the Java choice as the
            // user's own.
            javaCombo.SelectionChanged += delegate { if (!fillingJava) javaTouched = true; };
            var btnBrowse = UiKit.SecondaryButton("浏览…");
            btnBrowse.Margin = new Thickness(10, 0, 0, 0);
            AutomationProperties.SetAutomationId(btnBrowse, "settings-java-browse");
            btnBrowse.Click += delegate { BrowseJava(); };
            UiKit.InfoRow(java, 0, "Java", WithButton(javaCombo, btnBrowse), 12);

            memoryCombo = McPanelUi.Combo(200);
            AutomationProperties.SetAutomationId(memoryCombo, "settings-memory");
            var memStack = new StackPanel();
            memStack.Children.Add(memoryCombo);
            // FillMemory reads the same figure again to cap the steps; a value of 0 or less means
            // it could not be read.
            double gb = McPanelUi.PhysicalMemoryGb();
            var memHint = UiKit.Muted(gb > 0 ? "本机物理内存约 " + gb.ToString("0.#") + " GB" : "读不到本机物理内存");
            memHint.Margin = new Thickness(0, 4, 0, 0);
            memStack.Children.Add(memHint);
            UiKit.InfoRow(java, 1, "内存", memStack, 12);

            jvmArgsBox = UiKit.Input(false);
            jvmArgsBox.ToolTip = "额外的 JVM 参数，空格分隔；不懂就留空";
            AutomationProperties.SetAutomationId(jvmArgsBox, "settings-jvmargs");
            UiKit.InfoRow(java, 2, "JVM 参数", jvmArgsBox, 0);
            col.Children.Add(Card("Java 与内存", java));

            // ---------- 下载 ----------
            Grid dl = Rows();
            concurrencyCombo = McPanelUi.Combo(120);
            AutomationProperties.SetAutomationId(concurrencyCombo, "settings-concurrency");
            var labels = new List<string>();
            // The items are the numbers 1 to 16, so item index plus one is the concurrency; index
            // 11 preselects 12.
            for (int i = 1; i <= 16; i++) labels.Add(i.ToString());
            McPanelUi.Fill(concurrencyCombo, labels, 11);
            UiKit.InfoRow(dl, 0, "同时下载", concurrencyCombo, 0);
            col.Children.Add(Card("下载", dl));

            // ---------- 日志 ----------
            var btnLog = UiKit.SecondaryButton("打开日志目录");
            btnLog.HorizontalAlignment = HorizontalAlignment.Left;
            btnLog.Margin = new Thickness(0, 12, 0, 0);
            AutomationProperties.SetAutomationId(btnLog, "settings-open-log");
            btnLog.Click += delegate { if (OpenLogRequested != null) OpenLogRequested(this, EventArgs.Empty); };
            col.Children.Add(Card("日志", btnLog));

            var root = new ScrollViewer();
            root.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            root.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            root.PanningMode = PanningMode.VerticalOnly;
            root.Focusable = false;
            root.Background = UiKit.BrTransparent;
            root.Content = col;
            Root = root;

            // Both combos are filled once here so the page has items to show before the first
            // LoadFrom.
            FillMemory(0);
            SetJavaList(null, "");
        }

        // ================= 对外 =================

        public void LoadFrom(Settings s)
        {
            if (s == null) return;
            playerBox.Text = s.McPlayerName ?? "";
            gameDirBox.Text = s.McGameDir ?? "";
            isolateBox.IsChecked = s.McIsolate;
            jvmArgsBox.Text = s.McJvmArgs ?? "";
            FillMemory(s.McMemoryMb);
            int c = s.McConcurrency;
            // The saved concurrency is clamped to 1–16 before it becomes an index, so 0 selects
            // item "1" and 40 selects "16".
            concurrencyCombo.SelectedIndex = (c < 1 ? 1 : (c > 16 ? 16 : c)) - 1;
            // 探测结果回来之前：「自动」+ 已保存的路径
            javaTouched = false;
            SetJavaList(null, s.McJavaPath);
            // Clearing it again after the fill means the next SetJavaList, such as the one with
            // detection results, still selects the saved path.
            javaTouched = false;
            // Loading also hides any earlier message, because an empty text collapses the bar.
            SetMessage("", MsgKind.Info);
        }

        public void ApplyTo(Settings s)
        {
            if (s == null) return;
            s.McPlayerName = playerBox.Text.Trim();
            s.McGameDir = gameDirBox.Text.Trim();
            s.McIsolate = isolateBox.IsChecked == true;
            int j = javaCombo.SelectedIndex;
            // An index outside javaPaths, as with no selection, saves "" and so automatic Java;
            // memory falls back to 0 the same way.
            s.McJavaPath = j >= 0 && j < javaPaths.Count ? javaPaths[j] : "";
            int m = memoryCombo.SelectedIndex;
            s.McMemoryMb = m >= 0 && m < memoryValues.Count ? memoryValues[m] : 0;
            s.McJvmArgs = jvmArgsBox.Text.Trim();
            int c = concurrencyCombo.SelectedIndex + 1;
            // With no selection the index is -1, which gives 0, and the clamp raises that to 1.
            s.McConcurrency = c < 1 ? 1 : (c > 16 ? 16 : c);
        }

        /// <summary>填 Java 下拉框：「自动」+ 探测到的每个 Java；已选路径不在列表里就补一条「手动指定」。</summary>
        public void SetJavaList(List<McJavaInfo> list, string selectedPath)
        {
            // 用户在这之前自己选过的，保留用户的选择
            if (javaTouched)
            {
                int cur = javaCombo.SelectedIndex;
                // The user's current pick overrides the selectedPath argument.
                if (cur >= 0 && cur < javaPaths.Count) selectedPath = javaPaths[cur];
            }
            // Whitespace and surrounding quotes are stripped so a quoted saved path still matches
            // a detected one.
            string want = (selectedPath ?? "").Trim().Trim('"');
            var labels = new List<string>();
            javaPaths.Clear();
            labels.Add("自动（按游戏版本挑选）");
            javaPaths.Add("");
            int selected = 0;
            if (list != null)
            {
                foreach (McJavaInfo j in list)
                {
                    // Entries without a path are skipped and take no combo item.
                    if (j == null || j.Path == null || j.Path.Length == 0) continue;
                    labels.Add("Java " + j.Major + " · " + j.Path);
                    javaPaths.Add(j.Path);
                    // Paths are compared case-insensitively after the same trimming; if several
                    // match, the last one is selected.
                    if (want.Length > 0 && string.Equals(j.Path.Trim().Trim('"'), want, StringComparison.OrdinalIgnoreCase))
                        selected = javaPaths.Count - 1;
                }
            }
            // A wanted path that matched nothing is kept as a manual entry. For example, with no
            // detection list, a saved path becomes item 1 after Automatic.
            if (want.Length > 0 && selected == 0)
            {
                labels.Add("手动指定 · " + want);
                javaPaths.Add(want);
                selected = javaPaths.Count - 1;
            }
            // The flag brackets the fill so the resulting SelectionChanged does not set
            // javaTouched.
            fillingJava = true;
            McPanelUi.Fill(javaCombo, labels, selected);
            fillingJava = false;
        }

        public void SetMessage(string text, MsgKind kind)
        {
            string t = text == null ? "" : text;
            messageText.Text = t;
            messageText.Foreground = McPanelUi.KindBrush(kind);
            // A null or empty text hides the bar so it takes no space.
            messageText.Visibility = t.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        // ================= 内部 =================

        private void Save()
        {
            string name = playerBox.Text.Trim();
            // An empty name passes unchecked; a non-empty one must be 3–16 letters, digits or
            // underscores, or SaveRequested is not raised.
            if (name.Length > 0 && !Regex.IsMatch(name, "^[A-Za-z0-9_]{3,16}$"))
            {
                SetMessage("玩家名只能是 3–16 位字母、数字或下划线。", MsgKind.Warn);
                playerBox.Focus();
                return;
            }
            if (SaveRequested != null) SaveRequested(this, EventArgs.Empty);
        }

        // 内存档位：「自动」+ 不超过物理内存的常用档；已保存的值不在档位里就插进去
        private void FillMemory(int savedMb)
        {
            double gb = McPanelUi.PhysicalMemoryGb();
            var labels = new List<string>();
            memoryValues.Clear();
            labels.Add("自动（推荐 " + McSystem.SuggestMemoryMb() + " MB）");
            memoryValues.Add(0);
            foreach (int mb in MemorySizes)
            {
                // With gb at 8, 8192 is the last step listed and the loop stops at 12288; when
                // memory is unreadable (gb 0), every step is listed.
                if (gb > 0 && mb > gb * 1024) break;
                // A saved value between steps is inserted before the first larger step, so 5000
                // lands between 4096 and 6144.
                if (savedMb > 0 && savedMb < mb && !memoryValues.Contains(savedMb)) { labels.Add(savedMb + " MB"); memoryValues.Add(savedMb); }
                labels.Add(mb + " MB");
                memoryValues.Add(mb);
            }
            // A saved value above every listed step, such as 12288 on an 8 GB machine, is appended
            // at the end so it stays selectable.
            if (savedMb > 0 && !memoryValues.Contains(savedMb)) { labels.Add(savedMb + " MB"); memoryValues.Add(savedMb); }
            // Selects the saved value, or Automatic at index 0 when none was saved.
            McPanelUi.Fill(memoryCombo, labels, memoryValues.IndexOf(savedMb > 0 ? savedMb : 0));
        }

        private void BrowseJava()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "选择 javaw.exe 或 java.exe";
            dlg.Filter = "Java (javaw.exe;java.exe)|javaw.exe;java.exe";
            dlg.CheckFileExists = true;
            bool? ok = null;
            // A dialog that throws is treated like a cancel.
            try { ok = dlg.ShowDialog(); } catch { }
            if (ok != true) return;
            string path = dlg.FileName;
            // A path already listed, compared case-insensitively, is reused instead of being added
            // twice.
            int i = javaPaths.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                fillingJava = true;
                // The item and its path are added together so the combo and javaPaths stay
                // aligned.
                javaCombo.Items.Add("手动指定 · " + path);
                javaPaths.Add(path);
                fillingJava = false;
                i = javaPaths.Count - 1;
            }
            // This is set outside the fillingJava guard, so it counts as a user choice and
            // survives a later SetJavaList.
            javaCombo.SelectedIndex = i;
        }

        // 96 px 标签列 + 内容列
        private static Grid Rows()
        {
            var g = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            return g;
        }

        /// <summary>
        /// Puts a control in a stretching left column and a content-sized button on the right, both
        /// centred vertically.
        /// </summary>
        private static Grid WithButton(FrameworkElement main, Button button)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            main.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(main);
            button.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(button, 1);
            g.Children.Add(button);
            return g;
        }

        /// <summary>
        /// Wraps a section title and its body in a soft card with 14 px of space above.
        /// </summary>
        private static Grid Card(string title, UIElement body)
        {
            var stack = new StackPanel();
            stack.Children.Add(UiKit.SectionTitle(title));
            stack.Children.Add(body);
            Grid card = UiKit.SoftCard(stack);
            card.Margin = new Thickness(0, 14, 0, 0);
            return card;
        }
    }
}
