/*
 * Builds a scrollable WPF panel for browsing mods, modpacks, shaders, resource packs and data
 * packs. Listings come as JSON from PortalClient.ResGet, and one result at a time can expand into
 * a detail view with version rows. Searches and detail loads run on thread-pool threads and post
 * their results back through the dispatcher captured in the constructor; each chain tags its
 * request with a sequence number so only the most recently started reply is applied. Every result
 * is a StackPanel whose first child is the row button and whose later children are the expanded
 * detail, a layout that collapsing, styling and retries all depend on. Icons are fetched over HTTP
 * with a byte cap into a static cache, and download or page links are handed to the system
 * browser. EnsureLoaded triggers the first load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace McRoomLauncher
{

    /// <summary>
    /// 联机端「资源库」——Modrinth 模组/整合包/光影/材质包/数据包浏览与下载。
    ///
    /// 搜索与详情经服务端 /api/res/* 只读代理获取；下载不走服务器，
    /// 点「下载」用系统浏览器打开官方链接；图标直接下载，失败时保留占位框。
    /// </summary>
    public class PanelRes
    {
        // 展开搜索结果时每页条数
        const int PageSize = 20;
        // 详情里展开的版本条数
        const int VersionLimit = 10;
        // 图标最大字节数（防一条畸形响应吃内存）
        const int MaxIconBytes = 3 * 1024 * 1024;

        /// <summary>
        /// TypeKeys and TypeNames are parallel arrays read with the same index: the constructor
        /// builds one tab per index and stores it in typeButtons, and ApplyTabStyles compares
        /// TypeKeys[i] with curType. All three must stay the same length (five here).
        /// </summary>
        static readonly string[] TypeKeys = { "mod", "modpack", "shader", "resourcepack", "datapack" };
        static readonly string[] TypeNames = { "模组", "整合包", "光影", "材质包", "数据包" };

        // 按 URL 缓存已下载的图标：滚动/重绘不重复下载
        static readonly object IconLock = new object();
        /// <summary>
        /// Static, so every PanelRes instance shares it; nothing in this class removes entries.
        /// LoadIconAsync reads and writes it from thread-pool threads, so every access takes
        /// IconLock.
        /// </summary>
        static readonly Dictionary<string, BitmapImage> IconCache = new Dictionary<string, BitmapImage>();

        /// <summary>
        /// Filled in the constructor at the same indexes as TypeKeys; ApplyTabStyles skips null
        /// slots, so it tolerates running before a slot is filled.
        /// </summary>
        readonly Button[] typeButtons = new Button[5];
        /// <summary>
        /// curType and curQuery hold the type and keyword of the last search started, not the last
        /// one answered; refresh, tab switches and the search-error retry reuse them.
        /// </summary>
        string curType = "mod";
        /// <summary>
        /// Always non-null: StartSearch turns a null query into an empty string before storing it,
        /// and an empty value means the hot list sorted by downloads.
        /// </summary>
        string curQuery = "";

        TextBox searchBox;
        Button btnSearch;
        Button btnRefresh;
        Button btnHot;
        TextBlock statusText;
        TextBlock emptyText;
        Grid errorCard;
        TextBlock errorText;
        Button btnRetry;
        /// <summary>
        /// Set only by ShowError and cleared by StartSearch, so the retry button does nothing while
        /// a fresh search is in flight.
        /// </summary>
        Action retryAction;
        StackPanel listBox;

        /// <summary>同一时刻只展开一个项目详情（slug）。</summary>
        string expandedSlug = "";

        /// <summary>
        /// Set by both EnsureLoaded and StartSearch, so a search the user starts before the page is
        /// first shown also suppresses the automatic hot-list load.
        /// </summary>
        bool loaded;

        // 两个异步链路（搜索 / 详情）各自的序号：只认「最后发起的那次」回包
        int searchSeq;
        /// <summary>
        /// Also bumped by CollapseAllDetails, which every StartSearch calls, so a pending detail
        /// reply is dropped once the list it belongs to has been rebuilt.
        /// </summary>
        int detailSeq;

        /// <summary>
        /// Taken from the ScrollViewer in the constructor; background callbacks post through it, so
        /// the panel must be built on the UI thread that displays it.
        /// </summary>
        Dispatcher ui;

        /// <summary>
        /// The ScrollViewer that wraps everything; callers place this element in their own layout.
        /// </summary>
        public System.Windows.FrameworkElement Root;

        public PanelRes()
        {
            StackPanel root = new StackPanel();
            root.Margin = new Thickness(24, 18, 24, 20);

            // —— 标题行：标题 + 副标题 + 刷新 ——
            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel left = new StackPanel();
            left.Children.Add(UiKit.PageTitle("资源库"));
            TextBlock sub = UiKit.Muted("模组 / 整合包 / 光影 / 材质包 / 数据包，下载直接在浏览器打开 Modrinth 官方 CDN");
            sub.Margin = new Thickness(0, 4, 0, 0);
            left.Children.Add(sub);
            Grid.SetColumn(left, 0);
            head.Children.Add(left);

            btnRefresh = UiKit.SecondaryButton("刷新");
            btnRefresh.VerticalAlignment = VerticalAlignment.Top;
            AutomationProperties.SetAutomationId(btnRefresh, "res-refresh");
            btnRefresh.ToolTip = "重新加载当前分类/关键词";
            // Re-runs the stored type and keyword rather than reading the text box, so text typed
            // but not yet searched is ignored.
            btnRefresh.Click += delegate { StartSearch(curType, curQuery); };
            Grid.SetColumn(btnRefresh, 1);
            head.Children.Add(btnRefresh);
            root.Children.Add(head);

            // —— 资源类型切换（软胶囊标签条）——
            StackPanel tabs = new StackPanel();
            StackPanel tabRow = new StackPanel();
            tabRow.Orientation = Orientation.Horizontal;
            tabRow.Margin = new Thickness(0, 0, 0, 12);
            for (int i = 0; i < TypeKeys.Length; i++)
            {
                // 闭包必须对每个按钮独立捕获
                int idx = i;
                Button tb = UiKit.SecondaryButton(TypeNames[i]);
                tb.MinWidth = 84;
                tb.Margin = new Thickness(0, 0, 8, 0);
                AutomationProperties.SetAutomationId(tb, "res-type-" + TypeKeys[idx]);
                // Switching type keeps the current keyword, so a search for a name is repeated
                // under the new type.
                tb.Click += delegate { StartSearch(TypeKeys[idx], curQuery); };
                typeButtons[idx] = tb;
                tabRow.Children.Add(tb);
            }
            tabs.Children.Add(tabRow);

            // —— 搜索框 + 热门 / 搜索 ——
            Grid searchRow = new Grid();
            searchRow.ColumnDefinitions.Add(new ColumnDefinition());
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            searchBox = UiKit.Input(false);
            searchBox.FontSize = 14;
            searchBox.MinWidth = 220;
            searchBox.ToolTip = "输入模组名/关键词，回车搜索（留空就是该分类的热门榜）";
            AutomationProperties.SetAutomationId(searchBox, "res-search-input");
            searchBox.KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e)
            {
                // Enter goes through DoSearch, which trims and caps the box text, the same path as
                // the Search button.
                if (e.Key == System.Windows.Input.Key.Return) DoSearch();
            };
            Grid.SetColumn(searchBox, 0);
            searchRow.Children.Add(searchBox);

            btnSearch = UiKit.PrimaryButton("搜索");
            btnSearch.MinWidth = 96;
            btnSearch.Margin = new Thickness(10, 0, 0, 0);
            AutomationProperties.SetAutomationId(btnSearch, "res-search");
            btnSearch.Click += delegate { DoSearch(); };
            Grid.SetColumn(btnSearch, 1);
            searchRow.Children.Add(btnSearch);

            btnHot = UiKit.SecondaryButton("热门榜");
            btnHot.MinWidth = 96;
            btnHot.Margin = new Thickness(10, 0, 0, 0);
            AutomationProperties.SetAutomationId(btnHot, "res-hot");
            btnHot.ToolTip = "清空关键词，看当前分类按下载量排的热门";
            btnHot.Click += delegate
            {
                // Clearing the box keeps its text in step with the empty keyword, so a later Enter
                // or Search does not bring the old query back.
                searchBox.Text = "";
                StartSearch(curType, "");
            };
            Grid.SetColumn(btnHot, 2);
            searchRow.Children.Add(btnHot);

            tabs.Children.Add(searchRow);

            Grid tabsCard = UiKit.SoftCard(tabs);
            tabsCard.Margin = new Thickness(0, 14, 0, 0);
            root.Children.Add(tabsCard);

            // —— 状态行（加载中 / 结果数 / 提示）——
            statusText = new TextBlock();
            statusText.FontSize = 12;
            statusText.Foreground = UiKit.BrTextSecondary;
            statusText.TextWrapping = TextWrapping.Wrap;
            statusText.Margin = new Thickness(0, 10, 0, 0);
            // Hidden until the first search writes a loading or result message.
            statusText.Visibility = Visibility.Collapsed;
            AutomationProperties.SetAutomationId(statusText, "res-status");
            root.Children.Add(statusText);

            // —— 错误条（含重试）——
            StackPanel errPanel = new StackPanel();
            errorText = new TextBlock();
            errorText.FontSize = 13;
            errorText.Foreground = UiKit.BrErrorDeep;
            errorText.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(errorText, "res-error-text");
            errPanel.Children.Add(errorText);
            btnRetry = UiKit.SecondaryButton("重试");
            btnRetry.MinWidth = 96;
            btnRetry.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            btnRetry.Margin = new Thickness(0, 10, 0, 0);
            AutomationProperties.SetAutomationId(btnRetry, "res-retry");
            // retryAction is null between searches and after a successful reply, so the check is
            // needed.
            btnRetry.Click += delegate { if (retryAction != null) retryAction(); };
            errPanel.Children.Add(btnRetry);
            errorCard = UiKit.SoftCard(errPanel);
            errorCard.Margin = new Thickness(0, 10, 0, 0);
            errorCard.Visibility = Visibility.Collapsed;
            root.Children.Add(errorCard);

            // —— 结果列表（每条是 项目行 [+ 展开的详情]）——
            StackPanel listPanel = new StackPanel();
            // Each child added by BuildCard is a per-result StackPanel: index 0 is the row button
            // and anything after it is the expanded detail.
            listBox = new StackPanel();
            listPanel.Children.Add(listBox);
            // Placeholder text shown before the first reply; ApplySearchReply replaces it with an
            // empty-result message when needed.
            emptyText = UiKit.Body("打开「资源库」会自动加载当前分类的热门内容。");
            emptyText.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(emptyText, "res-empty");
            listPanel.Children.Add(emptyText);

            Grid listCard = UiKit.SoftCard(listPanel);
            listCard.Margin = new Thickness(0, 14, 0, 0);
            root.Children.Add(listCard);

            ScrollViewer sv = new ScrollViewer();
            sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            sv.PanningMode = PanningMode.VerticalOnly;
            sv.Focusable = false;
            sv.Background = UiKit.BrTransparent;
            sv.Content = root;
            Root = sv;
            ui = sv.Dispatcher;

            // Highlights the initial "mod" tab so the strip is styled before any search runs.
            ApplyTabStyles();
        }

        /// <summary>切页进来时调用一次：首次自动加载当前分类的热门内容。</summary>
        public void EnsureLoaded()
        {
            // Only the first call starts a load; later page switches keep whatever the list
            // already shows.
            if (loaded) return;
            loaded = true;
            StartSearch(curType, "");
        }

        void DoSearch()
        {
            // A null box text becomes empty, which StartSearch treats as the hot list; longer
            // input is cut so that, for example, 150 typed characters send only the first 100.
            string q = searchBox.Text == null ? "" : searchBox.Text.Trim();
            if (q.Length > 100) q = q.Substring(0, 100);
            StartSearch(curType, q);
        }

        // —— 搜索链路：/api/res/search?type=…&sort=…&limit=…&offset=0&q=… ——
        static string SearchPath(string type, string query)
        {
            StringBuilder sb = new StringBuilder();
            // The type and the keyword are URL-escaped; limit and offset are fixed, so only the
            // first PageSize results are ever requested.
            sb.Append("/api/res/search?type=").Append(Uri.EscapeDataString(type));
            // The sort is picked from the keyword: for "mod" with no keyword the path is
            // /api/res/search?type=mod&sort=downloads&limit=20&offset=0, and with keyword q it
            // uses sort=relevance and adds &q= with q escaped.
            sb.Append("&sort=").Append(query.Length > 0 ? "relevance" : "downloads");
            sb.Append("&limit=").Append(PageSize);
            sb.Append("&offset=0");
            if (query.Length > 0) sb.Append("&q=").Append(Uri.EscapeDataString(query));
            return sb.ToString();
        }

        void StartSearch(string type, string query)
        {
            string ty = type;
            string q = query;
            // An empty or null type falls back to "mod"; any other unknown value is sent as given
            // and shown by TypeName as the raw string.
            if (ty == null || ty.Length == 0) ty = "mod";
            if (q == null) q = "";

            curType = ty;
            curQuery = q;
            loaded = true;
            ApplyTabStyles();

            // The new number is captured by the callback below; any reply carrying a smaller
            // number is dropped when it arrives.
            int seq = ++searchSeq;
            // Collapsing before clearing bumps detailSeq and resets expandedSlug, so a detail
            // reply still in flight for an old card never attaches to a removed row.
            CollapseAllDetails();
            listBox.Children.Clear();
            emptyText.Visibility = Visibility.Collapsed;
            errorCard.Visibility = Visibility.Collapsed;
            // Clearing retryAction here means an error card from an earlier search cannot retry
            // after the new one starts.
            retryAction = null;

            string tyName = TypeName(ty);
            statusText.Text = q.Length > 0 ? "正在搜索「" + q + "」…" : "正在加载" + tyName + "热门榜…";
            statusText.Visibility = Visibility.Visible;

            string path = SearchPath(ty, q);
            // ResGet is a blocking call, so it runs on a pool thread to keep the UI responsive;
            // the reply, even a null one, is always posted back.
            ThreadPool.QueueUserWorkItem(delegate
            {
                PortalReply r = PortalClient.ResGet(path);
                // Background priority lets input and rendering go first; all UI work from here
                // runs on the dispatcher thread.
                ui.BeginInvoke(DispatcherPriority.Background, (Action)delegate
                {
                    if (seq != searchSeq) return; // 已有更新的搜索在飞：旧回包直接丢弃
                    // ty and q are this request's own values, which match curType and curQuery
                    // because the sequence check has just passed.
                    ApplySearchReply(ty, q, r);
                });
            });
        }

        void ApplySearchReply(string type, string query, PortalReply r)
        {
            // On failure the list stays empty (StartSearch cleared it) and the retry closure reads
            // curType and curQuery when clicked, not when the error was shown.
            if (r == null || !r.Ok)
            {
                string why = r == null ? "未知错误" : ErrText(r);
                statusText.Text = "";
                statusText.Visibility = Visibility.Collapsed;
                ShowError("资源库加载失败：" + why + "（检查网络后点「重试」）", delegate { StartSearch(curType, curQuery); });
                return;
            }

            List<ResItem> hits = new List<ResItem>();
            string arr = MiniJson.Section(r.Body, "hits");
            // Each JSON object in the hits array becomes one ResItem, in server order.
            foreach (string o in MiniJson.Objects(arr)) hits.Add(ResItem.Parse(o));
            // Falls back to hits.Count when the body has no total, so the status line never lacks
            // a number.
            int total = MiniJson.Int(r.Body, "total", hits.Count);

            string typeName = TypeName(type);
            // Cleared again on the UI thread just before filling, so the list only ever holds this
            // reply's cards.
            listBox.Children.Clear();
            // The index only decides the top margin: the card at index 0 gets none and later cards
            // get 8.
            for (int i = 0; i < hits.Count; i++) BuildCard(hits[i], i);

            // Emptiness is judged on the parsed hit count, and it toggles the list and the
            // empty-state text opposite to each other.
            bool any = hits.Count > 0;
            listBox.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            emptyText.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
            if (!any)
            {
                emptyText.Text = query.Length > 0
                    ? "没搜到和「" + query + "」相关的" + typeName + "。换个关键词，或点「热门榜」看看。"
                    : "这个分类下暂时没有内容。可以点右上角「刷新」再试一次，或换一个分类看看。";
            }
            // For example, keyword "jei" with total 57 and 20 hits gives 搜索「jei」· 共 57 个结果，显示前 20
            // 个; with no keyword the text names the type's hot list instead.
            statusText.Text = query.Length > 0
                ? "搜索「" + query + "」· 共 " + total + " 个结果，显示前 " + hits.Count + " 个"
                : typeName + "热门榜（按下载量）· 共 " + total + " 个，显示前 " + hits.Count + " 个";
            statusText.Visibility = Visibility.Visible;
            errorCard.Visibility = Visibility.Collapsed;
            // Tabs are styled again here, though StartSearch already did so for the same type.
            ApplyTabStyles();
        }

        void ShowError(string message, Action onRetry)
        {
            // A null message falls back to a generic failure text; the card stays visible until
            // the next StartSearch hides it.
            errorText.Text = message == null ? "加载失败" : message;
            retryAction = onRetry;
            errorCard.Visibility = Visibility.Visible;
        }

        // true：中文名真的有「中文」——有内容且与英文原名不同
        static bool HasZhName(string zh, string en)
        {
            // Examples: ("钠", "Sodium") is true; ("Sodium", "sodium") is false because the match
            // ignores case; a non-blank name with a null or blank English name is true; a null or
            // blank first argument is false.
            if (zh == null) return false;
            string z = zh.Trim();
            if (z.Length == 0) return false;
            string e = en == null ? "" : en.Trim();
            if (e.Length == 0) return true;
            return !String.Equals(z, e, StringComparison.OrdinalIgnoreCase);
        }

        static string ErrText(PortalReply r)
        {
            // Prefers the reply's own error text and falls back to the status code, for example
            // "HTTP 503".
            if (r == null) return "未知错误";
            if (r.Error != null && r.Error.Length > 0) return r.Error;
            return "HTTP " + r.Status;
        }

        void ApplyTabStyles()
        {
            for (int i = 0; i < typeButtons.Length; i++)
            {
                Button tb = typeButtons[i];
                if (tb == null) continue;
                // Only the button whose key equals curType gets the accent fill, border and white
                // text; all others get the plain card look.
                bool active = TypeKeys[i] == curType;
                tb.Background = active ? UiKit.BrAccent : UiKit.BrCard;
                tb.BorderBrush = active ? UiKit.BrAccent : UiKit.BrBorder;
                tb.Foreground = active ? UiKit.BrWhite : UiKit.BrText;
            }
        }
        // 结果组装规则：独立中文名另起一行；内容简介只出自 description
        void BuildCard(ResItem h, int index)
        {
            // The key is used as the card's Tag, its automation ids and the detail request id; an
            // item with an empty key adds nothing to the list.
            string slug = h.Key;
            if (slug.Length == 0) return;

            StackPanel item = new StackPanel();
            // Cards after the first get an 8-unit gap above them.
            item.Margin = new Thickness(0, index == 0 ? 0 : 8, 0, 0);

            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());

            // 图标（默认 / 加载失败都显示占位框）
            FrameworkElement icon = BuildIcon(h.IconUrl, 48);
            icon.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(icon, 0);
            row.Children.Add(icon);

            StackPanel info = new StackPanel();
            info.Margin = new Thickness(12, 0, 0, 0);

            // 英文标题行：资源类型标签贴在一起
            Grid line1 = new Grid();
            line1.ColumnDefinitions.Add(new ColumnDefinition());
            line1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock title = new TextBlock();
            title.Text = h.TitleText;
            title.FontSize = 14;
            title.FontWeight = FontWeights.SemiBold;
            title.Foreground = UiKit.BrText;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.VerticalAlignment = VerticalAlignment.Center;
            title.UseLayoutRounding = true;
            Grid.SetColumn(title, 0);
            line1.Children.Add(title);
            Border badge = UiKit.Tag(TypeName(h.Type), UiKit.BrAccentLight, UiKit.BrAccent);
            badge.VerticalAlignment = VerticalAlignment.Center;
            badge.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(badge, 1);
            line1.Children.Add(badge);
            info.Children.Add(line1);

            // 中文名：有就另起一行（没有就彻底不占空间）
            if (HasZhName(h.TitleZh, h.TitleText))
            {
                TextBlock zh = new TextBlock();
                zh.Text = h.TitleZh.Trim();
                zh.FontSize = 12;
                zh.Foreground = UiKit.BrTextSecondary;
                zh.TextWrapping = TextWrapping.NoWrap;
                zh.TextTrimming = TextTrimming.CharacterEllipsis;
                zh.Margin = new Thickness(0, 1, 0, 0);
                zh.UseLayoutRounding = true;
                AutomationProperties.SetAutomationId(zh, "res-card-zh-" + slug);
                info.Children.Add(zh);
            }

            // 简介：换行压成空格，过长截断
            string body = h.Description == null ? "" : h.Description.Replace("\r", " ").Replace("\n", " ").Trim();
            // Keeps the first 180 characters and appends an ellipsis, so the shown text is at most
            // 181 characters.
            if (body.Length > 180) body = body.Substring(0, 180) + "…";
            TextBlock desc = UiKit.Body(body);
            desc.TextWrapping = TextWrapping.Wrap;
            desc.Margin = new Thickness(0, 3, 0, 0);
            info.Children.Add(desc);

            StringBuilder meta = new StringBuilder();
            meta.Append("下载 ").Append(HumanCount(h.Downloads));
            // The author segment is left out when empty; downloads and update date are always
            // present, with DateText giving a dash for a missing date.
            if (h.Author.Length > 0) meta.Append(" · 作者 ").Append(h.Author);
            meta.Append(" · 更新 ").Append(DateText(h.Updated));
            TextBlock metaLine = new TextBlock();
            metaLine.Text = meta.ToString();
            metaLine.FontSize = 12;
            metaLine.Foreground = UiKit.BrTextMuted;
            metaLine.Margin = new Thickness(0, 4, 0, 0);
            metaLine.TextTrimming = TextTrimming.CharacterEllipsis;
            info.Children.Add(metaLine);

            Grid.SetColumn(info, 1);
            row.Children.Add(info);

            Button rowBtn = UiKit.RowButton(row);
            // The slug in Tag is how ApplyCardStyles finds the expanded row later, so it must stay
            // a string.
            rowBtn.Tag = slug;
            rowBtn.Padding = new Thickness(10, 10, 10, 10);
            rowBtn.BorderThickness = new Thickness(1);
            rowBtn.BorderBrush = UiKit.BrBorder;
            rowBtn.Background = UiKit.BrCard;
            rowBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            rowBtn.UseLayoutRounding = true;
            rowBtn.ToolTip = "点击展开详情";
            AutomationProperties.SetAutomationId(rowBtn, "res-card-" + slug);
            AutomationProperties.SetName(rowBtn, h.TitleText + " · " + TypeName(h.Type) + " · 下载 " + HumanCount(h.Downloads) + " · 更新 " + DateText(h.Updated));
            // The closure keeps this card's own StackPanel, so the detail is appended under this
            // row button as the card's second child.
            rowBtn.Click += delegate { ToggleDetail(item, slug); };
            item.Children.Add(rowBtn);

            listBox.Children.Add(item);
        }

        // ================= 展开详情（一次只开一个） =================

        void ToggleDetail(StackPanel item, string slug)
        {
            // Clicking the row that is already open closes it instead of reloading.
            if (expandedSlug == slug)
            {
                CollapseAllDetails();
                return;
            }
            // Order matters: CollapseAllDetails resets expandedSlug to empty, so the new slug must
            // be set after it, and the restyle must follow to highlight the new row.
            CollapseAllDetails();
            expandedSlug = slug;
            ApplyCardStyles();

            TextBlock loading = UiKit.Muted("正在加载详情…");
            loading.Margin = new Thickness(14, 10, 14, 4);
            // The loading line sits at child index 1 and is removed when the reply arrives.
            item.Children.Add(loading);
            StartDetail(item, slug);
        }

        void CollapseAllDetails()
        {
            detailSeq++; // 作废还在飞的详情回包
            // An empty slug means no card is open; ApplyCardStyles and the reply checks in
            // StartDetail rely on that.
            expandedSlug = "";
            for (int i = 0; i < listBox.Children.Count; i++)
            {
                StackPanel item = listBox.Children[i] as StackPanel;
                if (item == null) continue;
                while (item.Children.Count > 1) item.Children.RemoveAt(1);
            }
            // Restyling after removal leaves every row unhighlighted because expandedSlug is now
            // empty.
            ApplyCardStyles();
        }

        void ApplyCardStyles()
        {
            for (int i = 0; i < listBox.Children.Count; i++)
            {
                StackPanel item = listBox.Children[i] as StackPanel;
                // Children that are not cards or have no row button are skipped rather than
                // assumed.
                if (item == null || item.Children.Count == 0) continue;
                Button rowBtn = item.Children[0] as Button;
                if (rowBtn == null) continue;
                string tag = rowBtn.Tag as string;
                // The length check keeps an empty Tag from matching the empty "nothing open"
                // state.
                bool on = expandedSlug.Length > 0 && tag == expandedSlug;
                rowBtn.Background = on ? UiKit.BrAccentLight : UiKit.BrCard;
                rowBtn.BorderBrush = on ? UiKit.BrAccent : UiKit.BrBorder;
            }
        }

        void StartDetail(StackPanel host, string slug)
        {
            // Taken before the requests start; a later detail, a collapse or a new search raises
            // detailSeq and makes this reply stale.
            int seq = ++detailSeq;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // 依次请求项目详情与版本历史
                PortalReply pr = PortalClient.ResGet("/api/res/project?id=" + Uri.EscapeDataString(slug));
                PortalReply vr = PortalClient.ResGet("/api/res/versions?project=" + Uri.EscapeDataString(slug) + "&limit=" + VersionLimit);
                ui.BeginInvoke(DispatcherPriority.Background, (Action)delegate
                {
                    if (seq != detailSeq || expandedSlug != slug) return; // 已切走/已收起
                    while (host.Children.Count > 1) host.Children.RemoveAt(1);
                    // Only a failed project request replaces the whole detail with an error and
                    // retry button; a failed version request is shown inside the detail instead.
                    if (pr == null || !pr.Ok)
                    {
                        host.Children.Add(BuildDetailError(host, slug, "详情加载失败：" + ErrText(pr)));
                        return;
                    }
                    // The project object is parsed from the "project" section of the body.
                    ResProject p = ResProject.Parse(MiniJson.Section(pr.Body, "project"));
                    List<ResVersion> versions = new List<ResVersion>();
                    string verError = "";
                    if (vr != null && vr.Ok)
                    {
                        string arr = MiniJson.Section(vr.Body, "versions");
                        foreach (string o in MiniJson.Objects(arr)) versions.Add(ResVersion.Parse(o));
                    }
                    else
                    {
                        // A non-empty verError tells BuildDetail to show the version failure with
                        // its own retry instead of the version list.
                        verError = ErrText(vr);
                    }
                    // Treated as empty only when title, body and versions are all missing; any one
                    // of them is enough to show the detail.
                    if (p.Title.Length == 0 && p.Body.Length == 0 && versions.Count == 0)
                    {
                        host.Children.Add(BuildDetailError(host, slug, "详情内容为空，服务端可能暂时取不到这个项目。"));
                        return;
                    }
                    host.Children.Add(BuildDetail(host, slug, p, versions, verError));
                });
            });
        }

        /// <summary>
        /// host and slug are captured so the retry can rebuild this card's detail in place.
        /// </summary>
        UIElement BuildDetailError(StackPanel host, string slug, string message)
        {
            StackPanel panel = new StackPanel();
            panel.Margin = new Thickness(14, 10, 14, 6);
            TextBlock t = new TextBlock();
            t.Text = message;
            t.FontSize = 13;
            t.Foreground = UiKit.BrErrorDeep;
            t.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(t);
            Button btn = UiKit.SecondaryButton("重试详情");
            btn.MinWidth = 110;
            btn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            btn.Margin = new Thickness(0, 10, 0, 0);
            AutomationProperties.SetAutomationId(btn, "res-detail-retry");
            // The retry keeps expandedSlug untouched, so the reply passes the slug check in
            // StartDetail as long as the card stays open; collapsing the card removes this button
            // anyway.
            btn.Click += delegate
            {
                while (host.Children.Count > 1) host.Children.RemoveAt(1);
                TextBlock loading = UiKit.Muted("正在加载详情…");
                loading.Margin = new Thickness(14, 10, 14, 4);
                host.Children.Add(loading);
                StartDetail(host, slug);
            };
            panel.Children.Add(btn);
            return panel;
        }

        UIElement BuildDetail(StackPanel host, string slug, ResProject p, List<ResVersion> versions, string verError)
        {
            StackPanel panel = new StackPanel();
            panel.Margin = new Thickness(14, 10, 14, 6);

            // —— 头部：图标 + 名称 + 操作 ——
            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // An empty icon URL makes BuildIcon skip the download, leaving the 64-unit
            // placeholder.
            FrameworkElement icon = BuildIcon(p.IconUrl.Length > 0 ? p.IconUrl : "", 64);
            icon.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(icon, 0);
            head.Children.Add(icon);

            StackPanel titles = new StackPanel();
            titles.Margin = new Thickness(14, 0, 12, 0);
            titles.VerticalAlignment = VerticalAlignment.Top;
            TextBlock tEn = new TextBlock();
            tEn.Text = p.TitleText;
            tEn.FontSize = 17;
            tEn.FontWeight = FontWeights.SemiBold;
            tEn.Foreground = UiKit.BrText;
            tEn.TextWrapping = TextWrapping.Wrap;
            tEn.UseLayoutRounding = true;
            titles.Children.Add(tEn);
            // 独立中文名（有才显示）
            if (p.TitleZh.Length > 0)
            {
                TextBlock tZh = new TextBlock();
                tZh.Text = p.TitleZh;
                tZh.FontSize = 15;
                tZh.Foreground = UiKit.BrTextSecondary;
                tZh.TextWrapping = TextWrapping.Wrap;
                tZh.Margin = new Thickness(0, 2, 0, 0);
                tZh.UseLayoutRounding = true;
                AutomationProperties.SetAutomationId(tZh, "res-detail-title-zh");
                titles.Children.Add(tZh);
            }
            // 简介：英文 / 中文各一段，缺失就不显示
            if (p.Description.Length > 0)
            {
                TextBlock tDesc = new TextBlock();
                // Line breaks are flattened to spaces here too, but without the 180-character cut
                // used on cards.
                tDesc.Text = p.Description.Replace("\r", " ").Replace("\n", " ").Trim();
                tDesc.FontSize = 12.5;
                tDesc.Foreground = UiKit.BrTextMuted;
                tDesc.TextWrapping = TextWrapping.Wrap;
                tDesc.LineHeight = 19;
                tDesc.Margin = new Thickness(0, 6, 0, 0);
                AutomationProperties.SetAutomationId(tDesc, "res-detail-desc-en");
                titles.Children.Add(tDesc);
            }
            if (p.DescZh.Length > 0)
            {
                TextBlock tDescZh = new TextBlock();
                tDescZh.Text = p.DescZh.Replace("\r", " ").Replace("\n", " ").Trim();
                tDescZh.FontSize = 12.5;
                tDescZh.Foreground = UiKit.BrTextSecondary;
                tDescZh.TextWrapping = TextWrapping.Wrap;
                tDescZh.LineHeight = 19;
                tDescZh.Margin = new Thickness(0, 3, 0, 0);
                AutomationProperties.SetAutomationId(tDescZh, "res-detail-desc-zh");
                titles.Children.Add(tDescZh);
            }

            StringBuilder meta = new StringBuilder();
            meta.Append(TypeName(p.Type));
            meta.Append(" · 下载 ").Append(HumanCount(p.Downloads));
            meta.Append(" · 关注 ").Append(HumanCount(p.Followers));
            // At most three authors are named; more add a count, as JoinNames shows.
            if (p.Authors.Count > 0) meta.Append(" · 作者 ").Append(JoinNames(p.Authors, 3));
            if (p.LicenseName.Length > 0) meta.Append(" · 许可 ").Append(p.LicenseName);
            TextBlock metaLine = new TextBlock();
            metaLine.Text = meta.ToString();
            metaLine.FontSize = 12;
            metaLine.Foreground = UiKit.BrTextSecondary;
            metaLine.TextWrapping = TextWrapping.Wrap;
            metaLine.Margin = new Thickness(0, 5, 0, 0);
            titles.Children.Add(metaLine);

            // The tag line appears only when there is at least one loader or game version, and the
            // separator is added only when both parts exist.
            if (p.GameVersions.Count > 0 || p.Loaders.Count > 0)
            {
                StringBuilder tags = new StringBuilder();
                if (p.Loaders.Count > 0) tags.Append("加载器 ").Append(JoinNames(p.Loaders, 6));
                if (p.GameVersions.Count > 0)
                {
                    if (tags.Length > 0) tags.Append(" · ");
                    tags.Append("游戏版本 ").Append(JoinNames(p.GameVersions, 6));
                }
                TextBlock tagLine = new TextBlock();
                tagLine.Text = tags.ToString();
                tagLine.FontSize = 12;
                tagLine.Foreground = UiKit.BrTextMuted;
                tagLine.TextWrapping = TextWrapping.Wrap;
                tagLine.Margin = new Thickness(0, 4, 0, 0);
                titles.Children.Add(tagLine);
            }

            Grid.SetColumn(titles, 1);
            head.Children.Add(titles);

            Button openPage = UiKit.SecondaryButton("在浏览器打开 Modrinth 页");
            openPage.MinHeight = 34;
            openPage.VerticalAlignment = VerticalAlignment.Top;
            AutomationProperties.SetAutomationId(openPage, "res-open-modrinth");
            string pageUrl = p.PageUrl;
            openPage.ToolTip = pageUrl;
            // With no page URL the button is disabled; a non-http URL would still be refused by
            // OpenInBrowser.
            openPage.IsEnabled = pageUrl.Length > 0;
            openPage.Click += delegate { OpenInBrowser(pageUrl); };
            Grid.SetColumn(openPage, 2);
            head.Children.Add(openPage);

            panel.Children.Add(head);

            // —— 正文（转成纯文本显示）——
            panel.Children.Add(SectionDivider("介绍"));
            // The body is converted from markdown; if nothing remains, the short description is
            // used, and failing that a fixed notice.
            string text = PlainText(p.Body);
            if (text.Length == 0) text = p.Description.Length > 0 ? p.Description : "（这个项目没有提供介绍正文）";
            TextBlock bodyText = new TextBlock();
            bodyText.Text = text;
            bodyText.FontSize = 12.5;
            bodyText.Foreground = UiKit.BrTextSecondary;
            bodyText.TextWrapping = TextWrapping.Wrap;
            bodyText.LineHeight = 20;
            bodyText.Margin = new Thickness(0, 8, 0, 0);
            AutomationProperties.SetAutomationId(bodyText, "res-detail-body");
            panel.Children.Add(bodyText);

            // —— 版本历史 ——
            panel.Children.Add(SectionDivider("版本（最近 " + VersionLimit + " 条）"));
            // A version failure takes priority over an empty list, so an error is never shown as
            // "no versions".
            if (verError.Length > 0)
            {
                TextBlock et = new TextBlock();
                et.Text = "版本列表加载失败：" + verError;
                et.FontSize = 12;
                et.Foreground = UiKit.BrWarningDeep;
                et.TextWrapping = TextWrapping.Wrap;
                et.Margin = new Thickness(0, 6, 0, 0);
                panel.Children.Add(et);
                Button retryVer = UiKit.SecondaryButton("重试版本列表");
                retryVer.MinWidth = 120;
                retryVer.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                retryVer.Margin = new Thickness(0, 8, 0, 0);
                // Retrying versions reloads both project and versions through StartDetail,
                // replacing this whole detail with a loading line first.
                retryVer.Click += delegate
                {
                    while (host.Children.Count > 1) host.Children.RemoveAt(1);
                    TextBlock loading = UiKit.Muted("正在加载详情…");
                    loading.Margin = new Thickness(14, 10, 14, 4);
                    host.Children.Add(loading);
                    StartDetail(host, slug);
                };
                panel.Children.Add(retryVer);
            }
            else if (versions.Count == 0)
            {
                TextBlock none = UiKit.Muted("这个项目暂时没有可列出的版本。");
                none.Margin = new Thickness(0, 6, 0, 0);
                panel.Children.Add(none);
            }
            else
            {
                // The index is passed so the first row gets a smaller top margin (6 instead of 8).
                for (int i = 0; i < versions.Count; i++) panel.Children.Add(BuildVersionRow(p, versions[i], i));
            }

            return panel;
        }

        UIElement BuildVersionRow(ResProject p, ResVersion v, int index)
        {
            Grid row = new Grid();
            // Column 1 is declared but holds no element, so the buttons sit in columns 2 and 3
            // after the flexible info column.
            row.Margin = new Thickness(0, index == 0 ? 6 : 8, 0, 0);
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel info = new StackPanel();
            StackPanel line1 = new StackPanel();
            line1.Orientation = Orientation.Horizontal;
            TextBlock vName = new TextBlock();
            vName.Text = v.DisplayName;
            vName.FontSize = 13;
            vName.FontWeight = FontWeights.SemiBold;
            vName.Foreground = UiKit.BrText;
            vName.TextTrimming = TextTrimming.CharacterEllipsis;
            // The width cap keeps a long version name from pushing the type tag and buttons off
            // the row.
            vName.MaxWidth = 460;
            vName.VerticalAlignment = VerticalAlignment.Center;
            line1.Children.Add(vName);
            Border vtag = UiKit.Tag(VersionTypeName(v.Type), UiKit.BrNeutralLight, UiKit.BrTextSecondary);
            vtag.Margin = new Thickness(8, 0, 0, 0);
            vtag.VerticalAlignment = VerticalAlignment.Center;
            line1.Children.Add(vtag);
            info.Children.Add(line1);

            StringBuilder meta = new StringBuilder();
            meta.Append(DateText(v.Published));
            // Game versions and loaders are each capped at four names; the size is added only for
            // a positive byte count.
            if (v.GameVersions.Count > 0) meta.Append(" · ").Append(JoinNames(v.GameVersions, 4));
            if (v.Loaders.Count > 0) meta.Append(" · ").Append(JoinNames(v.Loaders, 4));
            if (v.FileSize > 0) meta.Append(" · ").Append(SizeText(v.FileSize));
            TextBlock vMeta = new TextBlock();
            vMeta.Text = meta.ToString();
            vMeta.FontSize = 12;
            vMeta.Foreground = UiKit.BrTextMuted;
            vMeta.TextTrimming = TextTrimming.CharacterEllipsis;
            vMeta.Margin = new Thickness(0, 2, 0, 0);
            info.Children.Add(vMeta);

            Grid.SetColumn(info, 0);
            row.Children.Add(info);

            // 版本行只做两件事——「下载」与「打开版本页」
            Button dl = UiKit.SoftButton("下载");
            dl.MinHeight = 32;
            dl.MinWidth = 64;
            dl.Margin = new Thickness(12, 0, 0, 0);
            dl.VerticalAlignment = VerticalAlignment.Center;
            // Automation ids use the version number, so two versions with the same number share an
            // id.
            AutomationProperties.SetAutomationId(dl, "res-download-" + v.VersionNumber);
            string dlUrl = v.FileUrl;
            string dlName = v.FileName;
            dl.ToolTip = dlUrl.Length > 0 ? dlUrl : "这个版本没有主文件";
            // With no main file URL the button is disabled and its tooltip says so.
            dl.IsEnabled = dlUrl.Length > 0;
            dl.Click += delegate
            {
                // The hint is shown only when the browser launch succeeds; on failure
                // OpenInBrowser has already written its own message to the status line.
                if (OpenInBrowser(dlUrl))
                {
                    ShowHint("已交给系统浏览器下载" + (dlName.Length > 0 ? "：" + dlName : "。"));
                }
            };
            Grid.SetColumn(dl, 2);
            row.Children.Add(dl);

            Button openVer = UiKit.SmallButton("版本页");
            openVer.Margin = new Thickness(8, 0, 0, 0);
            openVer.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(openVer, "res-version-page-" + v.VersionNumber);
            string verUrl = p.PageUrl;
            // The version page is the project page URL plus "/version/" and the version id; with
            // no id the button simply opens the project page.
            if (verUrl.Length > 0 && v.Id.Length > 0) verUrl = verUrl + "/version/" + v.Id;
            openVer.ToolTip = verUrl;
            openVer.IsEnabled = verUrl.Length > 0;
            openVer.Click += delegate { OpenInBrowser(verUrl); };
            Grid.SetColumn(openVer, 3);
            row.Children.Add(openVer);

            return new Border
            {
                Padding = new Thickness(8, 6, 8, 6),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                BorderBrush = UiKit.BrBorder,
                Background = UiKit.BrBackground,
                Child = row,
                UseLayoutRounding = true,
            };
        }

        static UIElement SectionDivider(string title)
        {
            StackPanel wrap = new StackPanel();
            wrap.Margin = new Thickness(0, 14, 0, 0);
            TextBlock t = UiKit.SectionTitle(title);
            wrap.Children.Add(t);
            Border rule = new Border();
            rule.Height = 1;
            rule.Background = UiKit.BrBorder;
            rule.Margin = new Thickness(0, 8, 0, 0);
            wrap.Children.Add(rule);
            return wrap;
        }

        void ShowHint(string message)
        {
            // Reuses the status line for one-off hints, so the next search overwrites the message.
            if (statusText == null) return;
            statusText.Text = message == null ? "" : message;
            // An empty message hides the line instead of leaving a blank gap.
            statusText.Visibility = statusText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ================= 图标：默认占位 → 异步下载 =================

        static FrameworkElement BuildIcon(string url, double size)
        {
            Border frame = new Border();
            frame.Width = size;
            frame.Height = size;
            frame.CornerRadius = new CornerRadius(10);
            frame.Background = UiKit.BrAccentLight;
            frame.ClipToBounds = true;
            frame.SnapsToDevicePixels = true;
            frame.UseLayoutRounding = true;

            Grid inner = new Grid();
            TextBlock placeholder = new TextBlock();
            placeholder.Text = "▦";
            // The glyph scales with the frame, for example 48 × 0.42 ≈ 20.2 for cards and about
            // 26.9 for the 64-unit detail icon.
            placeholder.FontSize = size * 0.42;
            placeholder.Foreground = UiKit.BrAccent;
            placeholder.FontFamily = new FontFamily("Segoe UI Symbol, Microsoft YaHei UI");
            placeholder.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            placeholder.VerticalAlignment = VerticalAlignment.Center;
            inner.Children.Add(placeholder);

            Image img = new Image();
            img.Width = size;
            img.Height = size;
            // The image shares the grid cell with the placeholder and draws over it; until a
            // source is set it is empty, so the placeholder shows through.
            img.Stretch = Stretch.UniformToFill;
            inner.Children.Add(img);
            frame.Child = inner;

            // No request is made for a null or empty URL, so the frame keeps its placeholder.
            if (url != null && url.Length > 0) LoadIconAsync(img, placeholder, url);
            return frame;
        }

        static void LoadIconAsync(Image img, TextBlock placeholder, string url)
        {
            string u = url;
            ThreadPool.QueueUserWorkItem(delegate
            {
                BitmapImage bmp = null;
                bool cached = false;
                // The cache is only read under the lock; two loads of the same URL started
                // together can both download, and the later write replaces the earlier entry.
                lock (IconLock)
                {
                    if (IconCache.TryGetValue(u, out bmp)) cached = true;
                }
                if (!cached)
                {
                    try
                    {
                        byte[] bytes = FetchBytes(u);
                        if (bytes != null && bytes.Length > 0)
                        {
                            using (MemoryStream ms = new MemoryStream(bytes))
                            {
                                BitmapImage bi = new BitmapImage();
                                bi.BeginInit();
                                // OnLoad decodes the whole image during EndInit, so the
                                // MemoryStream can be disposed as soon as the using block ends.
                                bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                                bi.CacheOption = BitmapCacheOption.OnLoad;
                                // Only the width is set, so WPF scales the height to keep the
                                // image's aspect ratio.
                                bi.DecodePixelWidth = 128; // 图标最大 64×64，解码期缩小省内存
                                bi.StreamSource = ms;
                                bi.EndInit();
                                // Freezing lets the bitmap made on a pool thread be used on the UI
                                // thread and shared through the cache across cards.
                                bi.Freeze();
                                bmp = bi;
                            }
                        }
                    }
                    catch
                    {
                        // Any decode or download failure leaves bmp null, which keeps the
                        // placeholder and stores nothing in the cache.
                        bmp = null;
                    }
                    if (bmp != null)
                    {
                        lock (IconLock) { IconCache[u] = bmp; }
                    }
                }
                if (bmp == null) return; // 保持占位
                try
                {
                    // Posts to the image's own dispatcher; the empty catches keep a closed window
                    // or a failing assignment from throwing on a pool thread.
                    img.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate
                    {
                        try
                        {
                            img.Source = bmp;
                            if (placeholder != null) placeholder.Visibility = Visibility.Collapsed;
                        }
                        catch
                        {
                        }
                    });
                }
                catch
                {
                }
            });
        }

        // 下载图标字节，失败返回 null
        static byte[] FetchBytes(string url)
        {
            try
            {
                // Called before every request so the connection can use newer TLS versions.
                AppInfo.EnableModernTls();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                // Both the connect timeout and the read timeout are 12 seconds, so one stuck icon
                // occupies a pool thread for a bounded time.
                req.Timeout = 12000;
                req.ReadWriteTimeout = 12000;
                req.UserAgent = AppInfo.UserAgent;
                req.Accept = "image/*";
                req.KeepAlive = false;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    // Any status outside 200–299 counts as failure and keeps the placeholder.
                    if ((int)resp.StatusCode < 200 || (int)resp.StatusCode >= 300) return null;
                    using (Stream s = resp.GetResponseStream())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Read in 16 KB chunks with a running total so an oversized body is
                        // dropped before it is fully buffered.
                        byte[] buf = new byte[16384];
                        int total = 0;
                        while (true)
                        {
                            int n = s.Read(buf, 0, buf.Length);
                            if (n <= 0) break;
                            total += n;
                            // Once more than MaxIconBytes (3,145,728 bytes) have been read the
                            // whole download is dropped and null is returned.
                            if (total > MaxIconBytes) return null;
                            ms.Write(buf, 0, n);
                        }
                        return ms.ToArray();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        // 用系统默认浏览器打开链接
        bool OpenInBrowser(string url)
        {
            // A null or blank URL returns false with no hint, which is why callers disable buttons
            // that have no URL.
            if (url == null || url.Trim().Length == 0) return false;
            string target = url.Trim();
            // Only http and https links are launched; any other scheme returns false without a
            // message.
            if (!target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !target.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                // UseShellExecute lets the shell open the URL with the default browser instead of
                // treating it as a program path.
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                return true;
            }
            catch (Exception e)
            {
                // The exception text is shortened and the full link is shown so the user can copy
                // it by hand.
                ShowHint("打不开系统浏览器（" + Short(e.Message) + "），请手动复制链接：" + url.Trim());
                return false;
            }
        }

        static string Short(string s)
        {
            if (s == null) return "";
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            // Line breaks become spaces and the text is cut to 60 characters so the status line
            // stays short.
            return s.Length > 60 ? s.Substring(0, 60) : s;
        }

        // ================= 工具 =================

        public static string TypeName(string type)
        {
            // Known keys map to Chinese labels; an unknown type is returned unchanged, and a null
            // or empty one becomes "资源".
            if (type == "modpack") return "整合包";
            if (type == "shader") return "光影";
            if (type == "resourcepack") return "材质包";
            if (type == "datapack") return "数据包";
            if (type == "mod") return "模组";
            return type == null || type.Length == 0 ? "资源" : type;
        }

        // 接口路径用的资源类型
        public static string TypePath(string type)
        {
            // Known keys pass through and anything else, including null, becomes "mod", so the
            // result is always one of the five supported keys.
            if (type == "modpack") return "modpack";
            if (type == "shader") return "shader";
            if (type == "resourcepack") return "resourcepack";
            if (type == "datapack") return "datapack";
            return "mod";
        }

        static string VersionTypeName(string type)
        {
            // Release, beta and alpha get Chinese labels; any other value is shown as given, and
            // an empty one becomes "版本".
            if (type == "release") return "正式版";
            if (type == "beta") return "测试版";
            if (type == "alpha") return "预览版";
            return type == null || type.Length == 0 ? "版本" : type;
        }

        static string HumanCount(int n)
        {
            // Examples: 123,456,789 gives "1.2 亿", 15,300 gives "1.5 万", 10,000 gives "1 万" and
            // 9,999 stays "9999"; format "0.#" keeps at most one decimal.
            if (n >= 100000000) return (n / 100000000.0).ToString("0.#", CultureInfo.InvariantCulture) + " 亿";
            if (n >= 10000) return (n / 10000.0).ToString("0.#", CultureInfo.InvariantCulture) + " 万";
            return n.ToString(CultureInfo.InvariantCulture);
        }

        static string DateText(string iso)
        {
            // Keeps the first 10 characters, which for an ISO-8601 timestamp is the yyyy-MM-dd
            // part; shorter text is returned as is and missing text becomes a dash.
            if (iso == null) return "—";
            string s = iso.Trim();
            if (s.Length == 0) return "—";
            if (s.Length >= 10) return s.Substring(0, 10);
            return s;
        }

        static string SizeText(int bytes)
        {
            // Examples: 1,572,864 gives "1.5 MB", 2,048 gives "2 KB", 500 gives "500 B"; zero or
            // negative gives a dash.
            if (bytes <= 0) return "—";
            if (bytes >= 1048576) return (bytes / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB";
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        }

        static string JoinNames(List<string> items, int max)
        {
            if (items == null || items.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            // Shows at most max names and reports the full count: ["a","b","c","d"] with max 3
            // gives "a、b、c 等 4 个".
            int n = items.Count < max ? items.Count : max;
            for (int i = 0; i < n; i++)
            {
                if (i > 0) sb.Append("、");
                sb.Append(items[i]);
            }
            if (items.Count > max) sb.Append(" 等 ").Append(items.Count).Append(" 个");
            return sb.ToString();
        }

        // ——— 把 markdown 转成一段易读的纯文本 ———
        public static string PlainText(string md)
        {
            if (md == null) return "";
            // Every line ending style is reduced to LF before splitting, so CRLF and bare CR input
            // behave the same.
            string t = md.Replace("\r\n", "\n").Replace('\r', '\n');
            string[] lines = t.Split('\n');
            StringBuilder sb = new StringBuilder();
            bool fence = false;
            for (int k = 0; k < lines.Length; k++)
            {
                string line = lines[k];
                string trimmed = line.TrimStart();
                // A line starting with ``` (after leading spaces) toggles code mode and is itself
                // dropped.
                if (trimmed.StartsWith("```", StringComparison.Ordinal))
                {
                    fence = !fence;
                    continue;
                }
                if (fence)
                {
                    // Inside a code block lines keep their text and indentation, losing only
                    // trailing spaces, with no markdown stripping.
                    sb.Append(line.TrimEnd()).Append('\n');
                    continue;
                }
                string content = line;
                // 标题 # / 引用 > / 无序列表 - * +
                int hashes = 0;
                while (hashes < content.Length && content[hashes] == '#') hashes++;
                // A heading marker is removed only when the #s are followed by a space, so "##
                // Title" becomes "Title" but "#tag" is kept.
                if (hashes > 0 && hashes < content.Length && content[hashes] == ' ')
                    content = content.Substring(hashes + 1);
                // Any run of quote markers is removed, for example "> > quoted" becomes "quoted".
                content = content.TrimStart();
                while (content.Length > 0 && content[0] == '>') content = content.Substring(1).TrimStart();
                // "- ", "* " and "+ " bullets become "· "; numbered lists are left as written.
                if (content.StartsWith("- ", StringComparison.Ordinal) || content.StartsWith("* ", StringComparison.Ordinal))
                    content = "· " + content.Substring(2);
                else
                    if (content.StartsWith("+ ", StringComparison.Ordinal))
                        content = "· " + content.Substring(2);
                // 行内强调符号、链接语法
                content = content.Replace("**", "").Replace("__", "").Replace("`", "");
                // Links and images are handled after the emphasis markers are removed, so bold
                // text inside link labels is already plain.
                content = StripLinks(content);
                sb.Append(content.TrimEnd()).Append('\n');
            }
            string result = sb.ToString();
            // 折叠 3 个及以上连续空行
            for (;;)
            {
                // Repeats until no triple LF remains, because one replace pass over a longer run
                // can leave a new triple behind.
                int p = result.IndexOf("\n\n\n", StringComparison.Ordinal);
                if (p < 0) break;
                result = result.Replace("\n\n\n", "\n\n");
            }
            result = result.Trim();
            // Text over 4000 characters keeps the first 4000 and gets a note saying it was cut.
            if (result.Length > 4000)
                result = result.Substring(0, 4000) + "\n\n…（正文太长，只显示前 " + 4000 + " 个字符）";
            return result;
        }

        static string StripLinks(string s)
        {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < s.Length)
            {
                // Dropping the "!" turns image syntax ![alt](src) into ordinary link syntax, which
                // the next branch reduces to the alt text.
                if (s[i] == '!' && i + 1 < s.Length && s[i + 1] == '[') { i++; continue; }
                if ((s[i] == '[')) // [文本](链接)
                {
                    // "[text](url)" becomes "text"; for example "see [docs](x) now" gives "see
                    // docs now". A bracket with no matching "](...)" is copied literally.
                    int close = s.IndexOf(']', i + 1);
                    if (close > 0 && close + 1 < s.Length && s[close + 1] == '(')
                    {
                        int endp = s.IndexOf(')', close + 2);
                        if (endp > 0)
                        {
                            sb.Append(s.Substring(i + 1, close - i - 1));
                            i = endp + 1;
                            continue;
                        }
                    }
                }
                sb.Append(s[i]);
                i++;
            }
            return sb.ToString();
        }
    }
}
