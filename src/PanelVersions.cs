/*
 * Builds a scrollable WPF panel that lists official and installed game versions and adds loaders
 * to base versions, and turns every user action into an event for subscribers to carry out. The
 * host pushes state in through SetManifest (manifest plus installed list), SetBusy, SetProgress,
 * SetMessage and SetFabricMessage, and each call rebuilds or restyles only the controls it
 * affects. SetManifest fills installedIds before it rebuilds the rows, so the available list can
 * show an "installed" tag instead of an install button. The busy flag reaches the row buttons
 * through actionButtons and the loader buttons through RefreshFabricCombo. The last progress
 * percent is cached so the bar can be redrawn whenever its width changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using McRoomLauncher;

namespace McRoomLauncher
{
    /// <summary>
    /// 官方版本下载 / 修复 / 删除 的 UI 面板。
    /// 只做 UI + 事件；用到的 PageTitle / SectionTitle / Muted / SoftCard / SecondaryButton /
    /// ThinBar / FieldLabel / Tag 等来自 UiKit 与 McPanelUi。
    /// </summary>
    public class PanelVersions
    {
        /// <summary>
        /// Upper limit on rows added to the available list in one rebuild. Releases fill it first
        /// and other types take what is left, so a manifest with hundreds of entries never produces
        /// more than 40 row controls.
        /// </summary>
        private const int AvailablePerPage = 40;

        /// <summary>
        /// Element the host places on screen. The constructor sets it to the outer ScrollViewer,
        /// and it stays null until the constructor finishes.
        /// </summary>
        public FrameworkElement Root;

        // ---- 对外事件 ----
        public event EventHandler RefreshRequested;           // 刷新清单 + 已安装
        /// <summary>
        /// Raised with a version id by both the install buttons in the available rows and the
        /// reinstall buttons in the installed rows, so a subscriber cannot tell a first install
        /// from a repair.
        /// </summary>
        public event EventHandler<string> InstallRequested;   // 装/重装某版本
        public event EventHandler<string> DeleteRequested;    // 删某个已装版本
        /// <summary>
        /// These four loader events carry the trimmed text of the selected combo item, which is
        /// always a base-version id that RefreshFabricCombo put there.
        /// </summary>
        public event EventHandler<string> FabricInstallRequested; // 给某 MC 版本加装 Fabric
        public event EventHandler<string> ForgeInstallRequested;  // 给某 MC 版本加装 Forge
        public event EventHandler<string> NeoForgeInstallRequested; // 给某 MC 版本加装 NeoForge
        public event EventHandler<string> OptiFineInstallRequested; // 给某 MC 版本加装 OptiFine
        public event EventHandler OpenFolderRequested;        // 打开游戏目录
        /// <summary>
        /// Only the cancel button in the progress card raises this, and ApplyBusyUi enables that
        /// button only while busy is true.
        /// </summary>
        public event EventHandler CancelInstallRequested;     // 取消当前安装

        // ---- 状态 ----
        private List<McInstalledVersion> installed = new List<McInstalledVersion>();
        /// <summary>
        /// Set of installed ids, used only as a lookup by BuildAvailableRow. SetManifest clears and
        /// refills it, and the indexer assignment means duplicate ids simply overwrite each other
        /// instead of throwing.
        /// </summary>
        private readonly Dictionary<string, bool> installedIds = new Dictionary<string, bool>();
        /// <summary>
        /// Null until the first SetManifest call that passes a manifest. RebuildAvailable and
        /// DefaultMessage both treat null as "no manifest yet".
        /// </summary>
        private McManifest manifest;
        /// <summary>
        /// Drives button enablement: when true, the refresh button, the row buttons and the loader
        /// controls are off and only the cancel button is on.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Every row button whose enabled state must follow busy. Installed-row buttons carry no
        /// Tag, while available-row install buttons are tagged "install" so RebuildAvailable can
        /// drop its own batch without touching the rest.
        /// </summary>
        private readonly List<Button> actionButtons = new List<Button>();

        // 进度条（轨道 + 填充，按百分比改 Width）
        private double progressPercent;

        // ---- 控件 ----
        private Button btnRefresh;
        private TextBlock messageText;
        private StackPanel installedBox;
        private TextBlock installedCountText;
        private TextBlock installedEmptyText;
        private StackPanel availableBox;
        private TextBlock availableNote;
        private TextBlock availableEmptyText;
        // Fabric 加装
        private ComboBox fabricCombo;
        /// <summary>
        /// The four loader buttons are not in actionButtons. Their enabled state comes only from
        /// RefreshFabricCombo, which is why SetBusy calls it.
        /// </summary>
        private Button btnFabric;
        private Button btnForge;
        private Button btnNeoForge;
        private Button btnOptiFine;
        /// <summary>
        /// Enabled while busy and disabled otherwise, which is the reverse of every other action
        /// control.
        /// </summary>
        private Button btnCancelInstall;
        private TextBlock fabricMsg;
        /// <summary>
        /// Hidden until SetProgress receives a non-null report, and hidden again by a null one.
        /// </summary>
        private Grid progressCard;
        private TextBlock progressStage;
        private TextBlock progressPercentText;
        private TextBlock progressDetailText;
        /// <summary>
        /// Track grid and fill border of the bar. The fill width is set in pixels from the track's
        /// ActualWidth by ApplyProgressBar.
        /// </summary>
        private Grid progressBar;
        private Border progressFill;

        /// <summary>
        /// Builds the whole control tree top to bottom: the title row, the message line, the
        /// progress card, the loader card, the installed card and the available card. Every control
        /// that later calls update is kept in a field. The lists start empty until SetManifest
        /// runs.
        /// </summary>
        public PanelVersions()
        {
            // Single vertical column that holds all sections. It becomes the ScrollViewer content
            // at the end of the constructor.
            var col = new StackPanel { Margin = new Thickness(24, 18, 24, 20) };

            // ---------- 顶部：标题 + 刷新 ----------
            var titleRow = new Grid();
            // The star column lets the title take all spare width, while the auto column keeps the
            // source tag and the buttons at their natural size on the right.
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleStack = new StackPanel();
            TextBlock versionsTitle = UiKit.PageTitle("版本 / 下载");
            AutomationProperties.SetAutomationId(versionsTitle, "versions-title");
            titleStack.Children.Add(versionsTitle);
            var sub = UiKit.Muted("原版由官方清单直连下载，每个文件都校验 sha1；装好回「启动」页开游戏。");
            sub.Margin = new Thickness(0, 4, 0, 0);
            titleStack.Children.Add(sub);
            Grid.SetColumn(titleStack, 0);
            titleRow.Children.Add(titleStack);

            var actionStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Top
            };
            // Static badge that describes the download source. The panel never changes it after
            // construction.
            var srcTag = UiKit.Tag("官方源", UiKit.BrSuccessLight, UiKit.BrSuccessDeep);
            srcTag.VerticalAlignment = VerticalAlignment.Center;
            srcTag.Margin = new Thickness(0, 0, 10, 0);
            srcTag.ToolTip = "只从 Mojang 官方清单 / 官方 CDN 下载，逐文件 sha1 校验；非官方镜像源 P1 再议";
            // The automation id is put on the inner TextBlock only when the tag's child really is
            // one; any other child type is skipped without error.
            var srcTextBlock = srcTag.Child as TextBlock;
            if (srcTextBlock != null) AutomationProperties.SetAutomationId(srcTextBlock, "versions-source");
            actionStack.Children.Add(srcTag);

            var btnOpenFolder = UiKit.SecondaryButton("打开游戏目录");
            btnOpenFolder.VerticalAlignment = VerticalAlignment.Center;
            btnOpenFolder.Margin = new Thickness(0, 0, 10, 0);
            AutomationProperties.SetAutomationId(btnOpenFolder, "versions-open-folder");
            // Each click handler copies the same pattern: check the event for subscribers, then
            // raise it with this panel as the sender. With no subscriber the click does nothing.
            btnOpenFolder.Click += (s, e) => { if (OpenFolderRequested != null) OpenFolderRequested(this, EventArgs.Empty); };
            actionStack.Children.Add(btnOpenFolder);

            btnRefresh = UiKit.SecondaryButton("刷新");
            btnRefresh.VerticalAlignment = VerticalAlignment.Center;
            btnRefresh.MinWidth = 88;
            AutomationProperties.SetAutomationId(btnRefresh, "versions-refresh");
            btnRefresh.ToolTip = "重新从官方清单拉一次版本列表";
            // The refresh button only raises the event. Its text and enabled state change later
            // through SetBusy and ApplyBusyUi.
            btnRefresh.Click += (s, e) => { if (RefreshRequested != null) RefreshRequested(this, EventArgs.Empty); };
            actionStack.Children.Add(btnRefresh);

            Grid.SetColumn(actionStack, 1);
            titleRow.Children.Add(actionStack);
            col.Children.Add(titleRow);

            // ---------- 消息条 ----------
            messageText = new TextBlock();
            messageText.FontSize = 12;
            messageText.TextWrapping = TextWrapping.Wrap;
            messageText.Margin = new Thickness(0, 10, 0, 0);
            AutomationProperties.SetAutomationId(messageText, "versions-message");
            col.Children.Add(messageText);

            // ---------- 进度卡片（默认折叠）----------
            var progressStack = new StackPanel();
            var progressHeader = new Grid();
            progressHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            progressHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var progressTitle = UiKit.SectionTitle("安装进度");
            progressTitle.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(progressTitle, 0);
            progressHeader.Children.Add(progressTitle);
            progressPercentText = new TextBlock();
            progressPercentText.Text = "0%";
            progressPercentText.FontSize = 13;
            progressPercentText.FontWeight = FontWeights.SemiBold;
            progressPercentText.Foreground = UiKit.BrAccent;
            progressPercentText.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(progressPercentText, "versions-progress-percent");
            Grid.SetColumn(progressPercentText, 1);
            progressHeader.Children.Add(progressPercentText);
            progressStack.Children.Add(progressHeader);

            progressStage = new TextBlock();
            progressStage.FontSize = 12;
            progressStage.Foreground = UiKit.BrTextSecondary;
            progressStage.TextWrapping = TextWrapping.Wrap;
            progressStage.Margin = new Thickness(0, 8, 0, 0);
            AutomationProperties.SetAutomationId(progressStage, "versions-progress-stage");
            progressStack.Children.Add(progressStage);

            // ThinBar returns the track and hands out the fill element through the out parameter.
            // Both are kept so ApplyProgressBar can resize the fill against the track.
            progressBar = UiKit.ThinBar(out progressFill);
            progressBar.Margin = new Thickness(0, 10, 0, 0);
            // ApplyProgressBar does nothing while the track width is still 0, for example before
            // the first layout or while the card is collapsed. Re-applying on every size change
            // makes the cached percent show up once a real width exists.
            progressBar.SizeChanged += (s, e) => ApplyProgressBar();
            progressStack.Children.Add(progressBar);

            progressDetailText = new TextBlock();
            progressDetailText.FontSize = 12;
            progressDetailText.Foreground = UiKit.BrTextMuted;
            progressDetailText.TextWrapping = TextWrapping.Wrap;
            progressDetailText.Margin = new Thickness(0, 8, 0, 0);
            AutomationProperties.SetAutomationId(progressDetailText, "versions-progress-detail");
            progressStack.Children.Add(progressDetailText);

            var progressHint = new StackPanel { Orientation = Orientation.Horizontal };
            progressHint.Margin = new Thickness(0, 8, 0, 0);
            var hintLabel = UiKit.Muted("可以中途取消：已经下好的文件会保留，下次接着下。");
            hintLabel.VerticalAlignment = VerticalAlignment.Center;
            progressHint.Children.Add(hintLabel);
            btnCancelInstall = UiKit.SmallButton("取消下载");
            btnCancelInstall.Margin = new Thickness(12, 0, 0, 0);
            // Starts disabled. The ApplyBusyUi call at the end of the constructor then keeps it
            // off, because busy starts false.
            btnCancelInstall.IsEnabled = false;
            AutomationProperties.SetAutomationId(btnCancelInstall, "versions-cancel-install");
            btnCancelInstall.ToolTip = "只对原版下载 / Fabric 库下载有效；Forge 官方安装器不支持中途取消";
            btnCancelInstall.Click += (s, e) => { if (CancelInstallRequested != null) CancelInstallRequested(this, EventArgs.Empty); };
            progressHint.Children.Add(btnCancelInstall);
            progressStack.Children.Add(progressHint);

            progressCard = UiKit.SoftCard(progressStack);
            progressCard.Margin = new Thickness(0, 12, 0, 0);
            // Collapsed at start, so the panel shows no progress until the host reports some.
            progressCard.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(progressCard, "versions-progress");
            col.Children.Add(progressCard);

            // ---------- 「加装加载器」（Fabric / Forge / NeoForge / OptiFine） ----------
            var fabricStack = new StackPanel();
            var fabricHeader = new Grid();
            fabricHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fabricHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var fabricTitle = UiKit.SectionTitle("加装加载器（Fabric / Forge / NeoForge / 高清修复）");
            fabricTitle.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(fabricTitle, 0);
            fabricHeader.Children.Add(fabricTitle);
            var fabricTag = UiKit.Tag("官方 meta", UiKit.BrAccentLight, UiKit.BrAccent);
            fabricTag.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(fabricTag, 1);
            fabricHeader.Children.Add(fabricTag);
            fabricStack.Children.Add(fabricHeader);

            var fabricHint = UiKit.Muted("给已装好的原版加装加载器。Fabric 从官方 meta 拉清单并自动挑最新稳定版；Forge / NeoForge 下载官方安装器跑 --installClient；高清修复（OptiFine）官方只有图形安装器，会帮你下好并打开它，在窗口里点一次 Install 即可。装好后回「启动」页选新出现的版本启动。同一目录请不要再用别的安装器改文件。");
            fabricHint.Margin = new Thickness(0, 6, 0, 0);
            fabricHint.TextWrapping = TextWrapping.Wrap;
            fabricStack.Children.Add(fabricHint);

            var fabricPick = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var fabricPickLabel = UiKit.FieldLabel("原版版本");
            fabricPickLabel.VerticalAlignment = VerticalAlignment.Center;
            fabricPickLabel.Margin = new Thickness(0, 0, 8, 0);
            fabricPick.Children.Add(fabricPickLabel);
            // One combo feeds all four loader buttons. RefreshFabricCombo fills it from the
            // installed list and adds only versions that do not inherit from another one.
            fabricCombo = McPanelUi.Combo(200);
            fabricCombo.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(fabricCombo, "versions-fabric-mc");
            fabricCombo.ToolTip = "只能给这个游戏目录里已经装好的原版加装 Fabric";
            fabricPick.Children.Add(fabricCombo);

            btnFabric = UiKit.PrimaryButton("安装 Fabric");
            btnFabric.MinWidth = 132;
            btnFabric.Margin = new Thickness(10, 0, 0, 0);
            btnFabric.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(btnFabric, "versions-fabric-install");
            btnFabric.ToolTip = "下载 Fabric Loader 的库并写版本 JSON（父版本必须已完整安装）";
            btnFabric.Click += (s, e) =>
            {
                // The Fabric handler reads the index itself instead of using SelectedLoaderMc.
                // With no selection it returns, and the warning appears only when the combo is
                // missing or has no items.
                int idx = fabricCombo == null ? -1 : fabricCombo.SelectedIndex;
                if (idx < 0 || fabricCombo.Items.Count == 0)
                {
                    if (fabricCombo == null || fabricCombo.Items.Count == 0) SetFabricMessage("先装一个原版，再回来加装 Fabric。", MsgKind.Warn);
                    return;
                }
                // A null item becomes the empty string, and an id that is empty after trimming
                // stops the click without raising the event.
                string mc = fabricCombo.Items[idx] == null ? "" : fabricCombo.Items[idx].ToString();
                mc = mc.Trim();
                if (mc.Length == 0) return;
                // Hides any earlier loader message before raising, so a stale warning does not
                // stay next to a new install.
                if (fabricMsg != null) fabricMsg.Visibility = Visibility.Collapsed;
                if (FabricInstallRequested != null) FabricInstallRequested(this, mc);
            };
            fabricPick.Children.Add(btnFabric);

            btnForge = UiKit.SecondaryButton("安装 Forge");
            btnForge.MinWidth = 124;
            btnForge.Margin = new Thickness(10, 0, 0, 0);
            btnForge.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(btnForge, "versions-forge-install");
            btnForge.ToolTip = "从 Forge 官方 maven 下载 installer，用 Java 跑 --installClient（要下载几十 MB，装完在「已安装」里出现 1.21.x-forge-…）";
            btnForge.Click += (s, e) =>
            {
                int idx = fabricCombo == null ? -1 : fabricCombo.SelectedIndex;
                // Unlike the Fabric handler, no selection falls back to the first item when the
                // combo has any, so Forge can still go ahead with the top base version.
                if (idx < 0 && fabricCombo != null && fabricCombo.Items.Count > 0) idx = 0;
                if (idx < 0 || fabricCombo == null || fabricCombo.Items.Count == 0)
                {
                    SetFabricMessage("先装一个原版，再回来装 Forge。", MsgKind.Warn);
                    return;
                }
                string mc = fabricCombo.Items[idx] == null ? "" : fabricCombo.Items[idx].ToString();
                mc = mc.Trim();
                if (mc.Length == 0) return;
                if (ForgeInstallRequested != null) ForgeInstallRequested(this, mc);
            };
            fabricPick.Children.Add(btnForge);

            fabricStack.Children.Add(fabricPick);

            var nfPick = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            btnNeoForge = UiKit.SecondaryButton("安装 NeoForge");
            btnNeoForge.MinWidth = 150;
            btnNeoForge.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(btnNeoForge, "versions-neoforge-install");
            btnNeoForge.ToolTip = "下载 NeoForge 官方安装器（走镜像加速）并跑 --installClient，装完在「已安装」里出现 neoforge-…";
            btnNeoForge.Click += (s, e) =>
            {
                // SelectedLoaderMc returns an empty string both when it has already shown the
                // warning and when the item text is blank, so an empty result only means "do not
                // raise".
                string mc = SelectedLoaderMc("先装一个原版，再回来装 NeoForge。");
                if (mc.Length == 0) return;
                if (NeoForgeInstallRequested != null) NeoForgeInstallRequested(this, mc);
            };
            nfPick.Children.Add(btnNeoForge);
            btnOptiFine = UiKit.SecondaryButton("安装 高清修复");
            btnOptiFine.MinWidth = 150;
            btnOptiFine.Margin = new Thickness(10, 0, 0, 0);
            btnOptiFine.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(btnOptiFine, "versions-optifine-install");
            btnOptiFine.ToolTip = "下好对应原版的 OptiFine 安装器并打开它；官方安装器没有静默参数，在窗口里点 Install 即可";
            btnOptiFine.Click += (s, e) =>
            {
                string mc = SelectedLoaderMc("先装一个原版，再回来装高清修复。");
                if (mc.Length == 0) return;
                if (OptiFineInstallRequested != null) OptiFineInstallRequested(this, mc);
            };
            nfPick.Children.Add(btnOptiFine);
            fabricStack.Children.Add(nfPick);

            fabricMsg = new TextBlock();
            fabricMsg.FontSize = 12;
            fabricMsg.TextWrapping = TextWrapping.Wrap;
            fabricMsg.Margin = new Thickness(0, 10, 0, 0);
            fabricMsg.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(fabricMsg, "versions-fabric-msg");
            fabricStack.Children.Add(fabricMsg);

            // The loader card stays visible even with no base versions. In that case
            // RefreshFabricCombo disables the combo and the buttons instead of hiding the card.
            var fabricCard = UiKit.SoftCard(fabricStack);
            fabricCard.Margin = new Thickness(0, 12, 0, 0);
            AutomationProperties.SetAutomationId(fabricCard, "versions-fabric-card");
            col.Children.Add(fabricCard);

            // ---------- 已安装 ----------
            var installedStack = new StackPanel();
            var installedHeader = new Grid();
            installedHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            installedHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var installedTitle = UiKit.SectionTitle("已安装");
            installedTitle.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(installedTitle, 0);
            installedHeader.Children.Add(installedTitle);
            installedCountText = new TextBlock();
            installedCountText.FontSize = 12;
            installedCountText.Foreground = UiKit.BrTextMuted;
            installedCountText.VerticalAlignment = VerticalAlignment.Center;
            installedCountText.HorizontalAlignment = HorizontalAlignment.Right;
            AutomationProperties.SetAutomationId(installedCountText, "versions-installed-count");
            Grid.SetColumn(installedCountText, 1);
            installedHeader.Children.Add(installedCountText);
            installedStack.Children.Add(installedHeader);

            installedEmptyText = new TextBlock();
            installedEmptyText.Text = "本机还没有已安装的版本。从下面「可安装」里挑一个装上就能启动。";
            installedEmptyText.FontSize = 12;
            installedEmptyText.Foreground = UiKit.BrTextMuted;
            installedEmptyText.TextWrapping = TextWrapping.Wrap;
            installedEmptyText.Margin = new Thickness(0, 10, 0, 0);
            AutomationProperties.SetAutomationId(installedEmptyText, "versions-installed-empty");
            installedStack.Children.Add(installedEmptyText);

            // Holds the row borders made by BuildInstalledRow. RebuildInstalled clears it and
            // refills it on every SetManifest.
            installedBox = new StackPanel();
            installedBox.Margin = new Thickness(0, 6, 0, 0);
            AutomationProperties.SetAutomationId(installedBox, "versions-installed-list");
            installedStack.Children.Add(installedBox);

            var installedCard = UiKit.SoftCard(installedStack);
            installedCard.Margin = new Thickness(0, 12, 0, 0);
            col.Children.Add(installedCard);

            // ---------- 可安装 ----------
            var availableStack = new StackPanel();
            var availableTitle = UiKit.SectionTitle("可安装");
            availableStack.Children.Add(availableTitle);

            availableNote = new TextBlock();
            availableNote.FontSize = 12;
            availableNote.Foreground = UiKit.BrTextMuted;
            availableNote.TextWrapping = TextWrapping.Wrap;
            availableNote.Margin = new Thickness(0, 6, 0, 0);
            AutomationProperties.SetAutomationId(availableNote, "versions-available-note");
            availableStack.Children.Add(availableNote);

            availableEmptyText = new TextBlock();
            availableEmptyText.Text = "版本清单还没拉到：点右上角【刷新】重试。";
            availableEmptyText.FontSize = 12;
            availableEmptyText.Foreground = UiKit.BrTextMuted;
            availableEmptyText.TextWrapping = TextWrapping.Wrap;
            availableEmptyText.Margin = new Thickness(0, 10, 0, 0);
            AutomationProperties.SetAutomationId(availableEmptyText, "versions-available-empty");
            availableStack.Children.Add(availableEmptyText);

            availableBox = new StackPanel();
            availableBox.Margin = new Thickness(0, 6, 0, 0);
            AutomationProperties.SetAutomationId(availableBox, "versions-available-list");
            availableStack.Children.Add(availableBox);

            var availableCard = UiKit.SoftCard(availableStack);
            availableCard.Margin = new Thickness(0, 12, 0, 0);
            col.Children.Add(availableCard);

            // 外层滚动
            var root = new ScrollViewer();
            root.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            root.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            root.PanningMode = PanningMode.VerticalOnly;
            root.Focusable = false;
            root.Background = UiKit.BrTransparent;
            root.Content = col;
            Root = root;

            // Shows a placeholder message until the first SetManifest. ApplyBusyUi then sets the
            // starting enablement of the refresh and cancel buttons.
            SetMessage("正在准备版本列表…", MsgKind.Info);
            ApplyBusyUi();
        }

        // ================= 对外更新绑定 =================

        public void SetManifest(McManifest manifest, List<McInstalledVersion> installed, string message, MsgKind kind)
        {
            // A null manifest is stored as is and shows the "not fetched" state in the available
            // card. A null installed list becomes an empty list, so the later loops never check
            // for null.
            this.manifest = manifest;
            this.installed = installed == null ? new List<McInstalledVersion>() : installed;

            // The id set must be refilled before RebuildAvailable. Otherwise the available rows
            // would be marked against the previous installed list. Entries with a null or empty id
            // are left out, matching the rows that RebuildInstalled skips.
            installedIds.Clear();
            for (int i = 0; i < this.installed.Count; i++)
            {
                McInstalledVersion v = this.installed[i];
                if (v != null && v.Id != null && v.Id.Length > 0) installedIds[v.Id] = true;
            }

            // Order matters here. RebuildInstalled clears all of actionButtons, RebuildAvailable
            // then adds its install buttons back, and RefreshFabricCombo reads the new installed
            // list.
            RebuildInstalled();
            RebuildAvailable();
            RefreshFabricCombo();
            string txt = message == null ? "" : message;
            // An empty or null message is replaced by a summary. For example, a manifest with 600
            // versions and 3 installed gives "官方清单共 600 个版本，本机已安装 3 个。".
            if (txt.Length == 0) txt = DefaultMessage();
            SetMessage(txt, kind);
            // The rows are built with IsEnabled set to !busy already. This call also brings the
            // refresh label and the cancel button back in line with busy.
            ApplyBusyUi();
        }

        /// <summary>
        /// Shows one progress report. Stage name and message go on one line, the percent goes to
        /// the label and the bar, and the file and byte counters go to the detail line.
        /// </summary>
        public void SetProgress(McProgress p)
        {
            if (progressCard == null) return;
            // A null report is how the host hides the card. The cached percent is kept, so the
            // next report overwrites it anyway.
            if (p == null) { progressCard.Visibility = Visibility.Collapsed; return; }
            progressCard.Visibility = Visibility.Visible;

            string stage = McPanelUi.StageName(p.Stage);
            // The message is joined with " · " only when it is non-empty, so a report without a
            // message shows just the stage name.
            if (p.Message != null && p.Message.Length > 0) stage = stage + " · " + p.Message;
            progressStage.Text = stage;

            int pct = p.Percent;
            // The "done" stage always shows 100% whatever the reported percent. Other stages pass
            // the percent through unclamped; only the bar width is clamped, in ApplyProgressBar.
            if (p.Stage == "done") pct = 100;
            progressPercent = pct;
            progressPercentText.Text = pct + "%";
            ApplyProgressBar();

            // The line is built from counters and formatted sizes. For example, 12 of 40 files
            // gives "文件 12/40 · " followed by the two formatted byte amounts.
            string detail = "文件 " + p.FilesDone + "/" + p.FilesTotal
                + " · " + McUtil.FormatBytes(p.BytesDone) + " / " + McUtil.FormatBytes(p.BytesTotal);
            string speed = McUtil.FormatSpeed(p.SpeedBps);
            // Speed is added only when FormatSpeed returns non-empty text, so a report without a
            // usable speed leaves that part out.
            if (speed.Length > 0) detail = detail + " · " + speed;
            progressDetailText.Text = detail;
        }

        /// <summary>
        /// Stores the flag and pushes it to the controls. ApplyBusyUi covers the refresh, row and
        /// cancel buttons, and RefreshFabricCombo is needed because the loader combo and buttons
        /// take their state only from there.
        /// </summary>
        public void SetBusy(bool busy)
        {
            this.busy = busy;
            ApplyBusyUi();
            // The loader combo and buttons take their enabled state from busy too.
            RefreshFabricCombo();
        }

        /// <summary>
        /// Sets the top message line. Text and colour come from the arguments; null counts as
        /// empty, and empty text collapses the line so it leaves no gap.
        /// </summary>
        public void SetMessage(string text, MsgKind kind)
        {
            if (messageText == null) return;
            string t = text == null ? "" : text;
            messageText.Text = t;
            messageText.Foreground = McPanelUi.KindBrush(kind);
            messageText.Visibility = t.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        // ================= 内部：渲染 =================

        private void RebuildInstalled()
        {
            // Recreates one row per installed version. Clearing actionButtons here also drops any
            // install buttons of the available list, so callers must run RebuildAvailable
            // afterwards, as SetManifest does.
            if (installedBox == null) return;
            installedBox.Children.Clear();
            actionButtons.Clear();

            for (int i = 0; i < installed.Count; i++)
            {
                McInstalledVersion v = installed[i];
                // Entries with a null or empty id get no row but still keep their list index, so
                // the index passed to BuildInstalledRow can skip numbers.
                if (v == null || v.Id == null || v.Id.Length == 0) continue;
                installedBox.Children.Add(BuildInstalledRow(v, i));
            }

            // The count and the empty or list toggle use installed.Count, the raw list length, not
            // the number of rows actually added.
            installedCountText.Text = installed.Count > 0 ? ("本机 " + installed.Count + " 个") : "本机 0 个";
            installedEmptyText.Visibility = installed.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            installedBox.Visibility = installed.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Lays out one installed version in seven columns: id, type, Java, size, complete tag,
        /// reinstall, delete. Only the id column stretches, and long ids are cut with an ellipsis.
        /// </summary>
        private FrameworkElement BuildInstalledRow(McInstalledVersion v, int index)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // id
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 类型
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // java
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 大小
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 完整
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 重装
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 删除

            var id = new TextBlock();
            id.Text = v.Id;
            id.FontSize = 13.5;
            id.FontWeight = FontWeights.SemiBold;
            id.Foreground = UiKit.BrText;
            id.TextTrimming = TextTrimming.CharacterEllipsis;
            id.VerticalAlignment = VerticalAlignment.Center;
            id.UseLayoutRounding = true;
            AutomationProperties.SetAutomationId(id, "versions-installed-id-" + v.Id);
            Grid.SetColumn(id, 0);
            row.Children.Add(id);

            // An empty type name from TypeName shows a fixed "unknown type" label, so the tag
            // never renders blank.
            string typeText = McPanelUi.TypeName(v.Type);
            var typeTag = UiKit.Tag(typeText.Length > 0 ? typeText : "类型未知",
                UiKit.BrAccentLight, UiKit.BrAccent);
            typeTag.VerticalAlignment = VerticalAlignment.Center;
            typeTag.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(typeTag, 1);
            row.Children.Add(typeTag);

            var javaText = new TextBlock();
            // A JavaMajor of zero or less shows the "not detected" text in the muted colour
            // instead of a number.
            javaText.Text = v.JavaMajor > 0 ? ("Java " + v.JavaMajor) : "Java 未探测";
            javaText.FontSize = 12;
            javaText.Foreground = v.JavaMajor > 0 ? UiKit.BrTextSecondary : UiKit.BrTextMuted;
            javaText.VerticalAlignment = VerticalAlignment.Center;
            javaText.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(javaText, 2);
            row.Children.Add(javaText);

            var sizeText = new TextBlock();
            sizeText.Text = McUtil.FormatBytes(v.Size);
            sizeText.FontSize = 12;
            sizeText.Foreground = UiKit.BrTextMuted;
            sizeText.VerticalAlignment = VerticalAlignment.Center;
            sizeText.Margin = new Thickness(12, 0, 0, 0);
            sizeText.MinWidth = 60;
            sizeText.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(sizeText, 3);
            row.Children.Add(sizeText);

            // Text, colours and tooltip all switch on the single Complete flag.
            var completeTag = UiKit.Tag(v.Complete ? "完整" : "不完整",
                v.Complete ? UiKit.BrSuccessLight : UiKit.BrWarningLight,
                v.Complete ? UiKit.BrSuccessDeep : UiKit.BrWarningDeep);
            completeTag.VerticalAlignment = VerticalAlignment.Center;
            completeTag.Margin = new Thickness(12, 0, 0, 0);
            completeTag.ToolTip = v.Complete
                ? "jar + 关键库/资源抽查存在"
                : "缺少 jar 或关键库/资源，启动可能失败；建议删掉重装";
            Grid.SetColumn(completeTag, 4);
            row.Children.Add(completeTag);

            var btnReinstall = UiKit.SmallButton("重装");
            btnReinstall.VerticalAlignment = VerticalAlignment.Center;
            btnReinstall.Margin = new Thickness(12, 0, 0, 0);
            // The state is taken from busy when the row is built; later changes reach this button
            // only through actionButtons.
            btnReinstall.IsEnabled = !busy;
            btnReinstall.ToolTip = "重新下载/校验缺失文件（不动你的存档和设置）";
            // The id is copied into its own local so the click handler raises the id this row was
            // built for.
            string reId = v.Id;
            btnReinstall.Click += (s, e) => { if (InstallRequested != null) InstallRequested(this, reId); };
            AutomationProperties.SetAutomationId(btnReinstall, "versions-reinstall-" + v.Id);
            // Both buttons are added without a Tag, so RebuildAvailable's filter for "install"
            // keeps them in the list.
            actionButtons.Add(btnReinstall);
            Grid.SetColumn(btnReinstall, 5);
            row.Children.Add(btnReinstall);

            var btnDelete = UiKit.SmallButton("删除");
            btnDelete.VerticalAlignment = VerticalAlignment.Center;
            btnDelete.Margin = new Thickness(14, 0, 0, 0);
            btnDelete.IsEnabled = !busy;
            btnDelete.ToolTip = "只删这个版本的目录（二次确认；不碰共享存档）";
            string delId = v.Id;
            btnDelete.Click += (s, e) => { if (DeleteRequested != null) DeleteRequested(this, delId); };
            AutomationProperties.SetAutomationId(btnDelete, "versions-delete-" + v.Id);
            actionButtons.Add(btnDelete);
            Grid.SetColumn(btnDelete, 6);
            row.Children.Add(btnDelete);

            // The list index decides the top gap, through MakeRowBorder. The row id is also set as
            // an automation id on the border.
            Border b = MakeRowBorder(row, index);
            AutomationProperties.SetAutomationId(b, "versions-installed-row-" + v.Id);
            return b;
        }

        /// <summary>
        /// Rebuilds the available list from the manifest, shows at most AvailablePerPage rows and
        /// updates the summary note and the empty state. It can run on its own, because it removes
        /// only its own tagged buttons from actionButtons.
        /// </summary>
        private void RebuildAvailable()
        {
            if (availableBox == null) return;
            availableBox.Children.Clear();

            // 之前已经渲染出去的按钮只从 action 列表里抽掉「可安装」这一批；
            // 已安装行的按钮要保留。
            for (int i = actionButtons.Count - 1; i >= 0; i--)
            {
                // The loop walks backwards so that RemoveAt does not shift the elements still
                // waiting to be checked.
                string tag = actionButtons[i].Tag as string;
                if (tag == "install") actionButtons.RemoveAt(i);
            }

            // With no manifest the note is cleared, the "not fetched" text is shown and the list
            // is hidden, so the previous rows, already cleared above, never come back.
            if (manifest == null)
            {
                availableNote.Text = "";
                availableEmptyText.Text = "版本清单还没拉到：点右上角【刷新】重试。";
                availableEmptyText.Visibility = Visibility.Visible;
                availableBox.Visibility = Visibility.Collapsed;
                return;
            }

            // 先放正式版，再放快照/古早版，总数控制在 AvailablePerPage（避免把 1000+ 行一次加进 UI）
            var releases = new List<McVersionSummary>();
            var others = new List<McVersionSummary>();
            for (int i = 0; i < manifest.Versions.Count; i++)
            {
                McVersionSummary v = manifest.Versions[i];
                if (v == null || v.Id == null || v.Id.Length == 0) continue;
                if (v.Type == "release") releases.Add(v); else others.Add(v);
            }

            var shown = new List<McVersionSummary>();
            // Releases fill the page first, then other types fill what is left. For example, 100
            // releases out of 900 give 40 release rows; 30 releases give 30 releases plus the
            // first 10 others.
            for (int i = 0; i < releases.Count && shown.Count < AvailablePerPage; i++) shown.Add(releases[i]);
            for (int i = 0; i < others.Count && shown.Count < AvailablePerPage; i++) shown.Add(others[i]);

            for (int i = 0; i < shown.Count; i++)
            {
                availableBox.Children.Add(BuildAvailableRow(shown[i], i));
            }

            // Totals come from manifest.Versions.Count, which also counts any entries skipped for
            // a missing id, next to the release count.
            string note = "官方清单共 " + manifest.Versions.Count + " 个版本（正式版 " + releases.Count + " 个）";
            if (manifest.LatestRelease != null && manifest.LatestRelease.Length > 0) note = note + " · 最新正式版 " + manifest.LatestRelease;
            if (manifest.LatestSnapshot != null && manifest.LatestSnapshot.Length > 0) note = note + " · 最新快照 " + manifest.LatestSnapshot;
            // The "first N shown" sentence is added only when rows were cut off. A manifest of 25
            // valid versions gets no such sentence.
            if (shown.Count < manifest.Versions.Count)
            {
                note = note + "；这里按「正式版优先」列出前 " + shown.Count + " 个（往下装完可以再刷新看）。";
            }
            availableNote.Text = note;

            // An existing manifest that yields no rows shows a different empty text from the
            // null-manifest case, so the two situations can be told apart.
            bool any = shown.Count > 0;
            availableBox.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            availableEmptyText.Text = any ? "" : "清单里没有可安装的版本（清单内容异常），点【刷新】重试。";
            availableEmptyText.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Builds one available-version row. Whether the version is installed decides if the last
        /// column is a status tag or an install button, and a match with LatestRelease adds a
        /// "latest" tag.
        /// </summary>
        private FrameworkElement BuildAvailableRow(McVersionSummary v, int index)
        {
            // Lookup against the ids collected in SetManifest. Matching is exact, so only an
            // installed id that equals the manifest id counts.
            bool installedAlready = installedIds.ContainsKey(v.Id);
            // Only the latest release gets the tag; the latest snapshot is shown in the note only.
            bool isLatest = manifest != null && v.Id == manifest.LatestRelease;

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var id = new TextBlock();
            id.Text = v.Id;
            id.FontSize = 13.5;
            id.FontWeight = FontWeights.SemiBold;
            id.Foreground = UiKit.BrText;
            id.TextTrimming = TextTrimming.CharacterEllipsis;
            id.VerticalAlignment = VerticalAlignment.Center;
            id.UseLayoutRounding = true;
            Grid.SetColumn(id, 0);
            row.Children.Add(id);

            StackPanel tagHost = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            if (isLatest)
            {
                var latestTag = UiKit.Tag("最新", UiKit.BrSuccessLight, UiKit.BrSuccessDeep);
                latestTag.Margin = new Thickness(0, 0, 6, 0);
                latestTag.VerticalAlignment = VerticalAlignment.Center;
                tagHost.Children.Add(latestTag);
            }
            string typeText = McPanelUi.TypeName(v.Type);
            if (typeText.Length == 0) typeText = "未知类型";
            // Release rows use the accent colours and all other types use the neutral ones, based
            // on the raw type string and not on the display name.
            var typeTag = UiKit.Tag(typeText,
                v.Type == "release" ? UiKit.BrAccentLight : UiKit.BrNeutralLight,
                v.Type == "release" ? UiKit.BrAccent : UiKit.BrTextSecondary);
            typeTag.VerticalAlignment = VerticalAlignment.Center;
            tagHost.Children.Add(typeTag);
            Grid.SetColumn(tagHost, 1);
            row.Children.Add(tagHost);

            var dateText = new TextBlock();
            dateText.Text = McPanelUi.DateOnly(v.ReleaseTime);
            dateText.FontSize = 12;
            dateText.Foreground = UiKit.BrTextMuted;
            dateText.VerticalAlignment = VerticalAlignment.Center;
            dateText.Margin = new Thickness(12, 0, 0, 0);
            dateText.MinWidth = 74;
            Grid.SetColumn(dateText, 2);
            row.Children.Add(dateText);

            // An installed version gets a status tag and no button, so it cannot be installed
            // again from here; reinstall is only in the installed list.
            if (installedAlready)
            {
                var doneTag = UiKit.Tag("已安装", UiKit.BrSuccessLight, UiKit.BrSuccessDeep);
                doneTag.VerticalAlignment = VerticalAlignment.Center;
                doneTag.Margin = new Thickness(14, 0, 0, 0);
                Grid.SetColumn(doneTag, 3);
                row.Children.Add(doneTag);
            }
            else
            {
                var btnInstall = UiKit.SmallButton("安装");
                btnInstall.MinWidth = 68;
                btnInstall.VerticalAlignment = VerticalAlignment.Center;
                btnInstall.Margin = new Thickness(14, 0, 0, 0);
                btnInstall.IsEnabled = !busy;
                // The "install" Tag is the marker RebuildAvailable uses to remove these buttons
                // from actionButtons before the next rebuild.
                btnInstall.Tag = "install";
                btnInstall.ToolTip = "下载并安装 " + v.Id + "（官方 URL + sha1 校验）";
                string installId = v.Id;
                btnInstall.Click += (s, e) => { if (InstallRequested != null) InstallRequested(this, installId); };
                AutomationProperties.SetAutomationId(btnInstall, "versions-install-" + v.Id);
                actionButtons.Add(btnInstall);
                Grid.SetColumn(btnInstall, 3);
                row.Children.Add(btnInstall);
            }

            Border b = MakeRowBorder(row, index);
            AutomationProperties.SetAutomationId(b, "versions-available-row-" + v.Id);
            return b;
        }

        /// <summary>
        /// Wraps a row in a rounded, padded border. The first row (index 0) gets no top margin and
        /// every other row gets 4, so rows are spaced without a gap above the list.
        /// </summary>
        private Border MakeRowBorder(UIElement content, int index)
        {
            return new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, index == 0 ? 0 : 4, 0, 0),
                Background = UiKit.BrTransparent,
                SnapsToDevicePixels = true,
                Child = content
            };
        }

        /// <summary>
        /// Applies busy to the refresh button, which is disabled and relabelled, to every tracked
        /// row button and, the other way round, to the cancel button. The loader controls are
        /// handled separately in RefreshFabricCombo.
        /// </summary>
        private void ApplyBusyUi()
        {
            if (btnRefresh != null)
            {
                btnRefresh.IsEnabled = !busy;
                btnRefresh.Content = busy ? "刷新中…" : "刷新";
            }
            for (int i = 0; i < actionButtons.Count; i++) actionButtons[i].IsEnabled = !busy;
            // Cancel is useful only while a job runs, so it follows busy directly instead of
            // !busy.
            if (btnCancelInstall != null) btnCancelInstall.IsEnabled = busy;
        }

        private string DefaultMessage()
        {
            // A missing manifest counts as 0 available versions, so the summary still builds
            // before the first fetch.
            int available = manifest == null ? 0 : manifest.Versions.Count;
            return "官方清单共 " + available + " 个版本，本机已安装 " + installed.Count + " 个。";
        }

        // ================= 加装加载器 =================

        private void RefreshFabricCombo()
        {
            // Refills the loader combo with base versions only and keeps the previous choice when
            // it is still present. It then sets the combo and the four loader buttons from the
            // result and busy.
            if (fabricCombo == null) return;
            // 保留当前选项（如果还在）
            string keep = "";
            // The choice is remembered by its text, not its index, because the item list is
            // rebuilt and positions may shift.
            if (fabricCombo.SelectedIndex >= 0 && fabricCombo.SelectedIndex < fabricCombo.Items.Count)
                keep = fabricCombo.Items[fabricCombo.SelectedIndex] == null ? "" : fabricCombo.Items[fabricCombo.SelectedIndex].ToString();

            fabricCombo.Items.Clear();
            int reuse = -1;
            for (int i = 0; i < installed.Count; i++)
            {
                McInstalledVersion v = installed[i];
                if (v == null || v.Id == null || v.Id.Length == 0) continue;
                // Versions that inherit from another version, which are loader installs, are left
                // out, so a loader can only target a base version.
                if (v.HasInheritsFrom) continue; // 只允许给原版加装
                fabricCombo.Items.Add(v.Id);
                // Ordinal matching restores the earlier choice. For example, a previous "1.20.1"
                // followed by items "1.21" and "1.20.1" gives reuse = 1; if it vanished, the first
                // item is selected.
                if (string.Equals(v.Id, keep, StringComparison.Ordinal)) reuse = fabricCombo.Items.Count - 1;
            }

            // With no base versions, a placeholder item is selected and the combo is disabled, so
            // the buttons below see it and stay off.
            if (fabricCombo.Items.Count == 0)
            {
                fabricCombo.Items.Add("（先装一个原版）");
                fabricCombo.SelectedIndex = 0;
                fabricCombo.IsEnabled = false;
            }
            else
            {
                fabricCombo.SelectedIndex = reuse >= 0 ? reuse : 0;
                // A real list is enabled only when not busy; the placeholder case stays disabled
                // whatever busy is.
                fabricCombo.IsEnabled = !busy;
            }

            // The placeholder text here must match the one added above exactly; otherwise the
            // buttons would be enabled for the placeholder item.
            bool hasVersion = !busy && fabricCombo.Items.Count > 0
                && fabricCombo.SelectedIndex >= 0
                && fabricCombo.Items[fabricCombo.SelectedIndex].ToString() != "（先装一个原版）";
            if (btnFabric != null) btnFabric.IsEnabled = hasVersion;
            if (btnForge != null) btnForge.IsEnabled = hasVersion;
            if (btnNeoForge != null) btnNeoForge.IsEnabled = hasVersion;
            if (btnOptiFine != null) btnOptiFine.IsEnabled = hasVersion;
        }

        /// <summary>
        /// Same display rule as SetMessage, but for the loader card's message line. It is public so
        /// the host can report loader results, and the click handlers use it for their warnings.
        /// </summary>
        public void SetFabricMessage(string text, MsgKind kind)
        {
            if (fabricMsg == null) return;
            string t = text == null ? "" : text;
            fabricMsg.Text = t;
            fabricMsg.Foreground = McPanelUi.KindBrush(kind);
            fabricMsg.Visibility = t.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Shared helper: read the version-combo selection, show the caller's warn text when nothing
        /// is selected, otherwise clear the fabric message and return the selected MC id (empty ⇒
        /// the combo was blank). Used by the NeoForge and OptiFine buttons.
        /// </summary>
        private string SelectedLoaderMc(string warnWhenEmpty)
        {
            int idx = fabricCombo == null ? -1 : fabricCombo.SelectedIndex;
            // No selection falls back to the first item when the combo has any, matching the Forge
            // handler.
            if (idx < 0 && fabricCombo != null && fabricCombo.Items.Count > 0) idx = 0;
            if (idx < 0 || fabricCombo == null || fabricCombo.Items.Count == 0)
            {
                SetFabricMessage(warnWhenEmpty, MsgKind.Warn);
                return "";
            }
            string mc = fabricCombo.Items[idx] == null ? "" : fabricCombo.Items[idx].ToString();
            mc = mc.Trim();
            // A blank item returns empty without a warning and leaves the current message alone.
            if (mc.Length == 0) return "";
            if (fabricMsg != null) fabricMsg.Visibility = Visibility.Collapsed;
            return mc;
        }

        /// <summary>
        /// Converts the cached percent into a fill width in pixels. It is called from SetProgress
        /// and from the track's SizeChanged event.
        /// </summary>
        private void ApplyProgressBar()
        {
            if (progressBar == null || progressFill == null) return;
            double total = progressBar.ActualWidth;
            // A zero width means the track has not been laid out or is collapsed. Returning leaves
            // the fill as it is until SizeChanged calls again.
            if (total <= 0) return;
            double pct = progressPercent;
            if (pct < 0) pct = 0;
            if (pct > 100) pct = 100;
            // The percent is clamped to 0 through 100 first. For example, a 300 px track at 45%
            // gives a fill of 135 px, and 120% gives the full 300 px.
            progressFill.Width = total * pct / 100.0;
        }
    }
}
