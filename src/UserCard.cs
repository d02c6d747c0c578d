/*
 * Builds the account card as a WPF element tree in code and hands it to hosts through Root.
 * SetLoggedOut, SetLoggingIn and SetLoggedIn each set State and rewrite the card's texts, avatar,
 * button captions and visibility. The action button raises LoginRequested or LogoutRequested
 * according to State. The password button raises PasswordRequested and is visible only after
 * SetLoggedIn. The constructor ends by calling SetLoggedOut, so a new card always starts logged
 * out.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace McRoomLauncher
{
    public enum AccountState { LoggedOut, LoggingIn, LoggedIn }

    // 我的账户卡（账户入口与状态）
    public class UserCard
    {
        private readonly Border avatar;
        private readonly Canvas personGlyph;
        private readonly TextBlock avatarText;  // 已登录后显示昵称首字
        private readonly TextBlock mainText;
        private readonly TextBlock subText;
        private readonly Button btnAction;      // 登录/退出
        private readonly Button btnPassword;    // 修改密码（仅已登录可见）

        /// <summary>
        /// Root is the element a host puts into its layout. It is assigned once, in the
        /// constructor.
        /// </summary>
        public FrameworkElement Root;
        public AccountState State { get; private set; }

        public event EventHandler LoginRequested;     // 点"登录"
        public event EventHandler LogoutRequested;    // 点"退出登录"
        public event EventHandler PasswordRequested;  // 点"修改密码"

        public UserCard()
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };

            // 头像：个人剪影（画笔路径）；已登录后改显示昵称首字
            var glyphHost = new Grid();
            // The canvas is the same 36×36 size as the avatar circle. The 9-wide head placed at
            // left 13.5 has its centre at x = 18, the circle's midpoint.
            personGlyph = new Canvas { Width = 36, Height = 36 };
            var head = new Ellipse { Width = 9, Height = 9 };
            Canvas.SetLeft(head, 13.5);
            Canvas.SetTop(head, 7.5);
            head.Fill = UiKit.BrAccent;
            personGlyph.Children.Add(head);
            // The body runs from x 9 to x 27, symmetric about 18, and is closed flat at y 29.5.
            var body = new Path { Data = Geometry.Parse(
                "M9,29.5 C9,23.8 13.2,20.8 18,20.8 C22.8,20.8 27,23.8 27,29.5 Z") };
            body.Fill = UiKit.BrAccent;
            personGlyph.Children.Add(body);
            avatarText = new TextBlock
            {
                FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = UiKit.BrAccent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            // Both children sit in the single Grid cell and overlap. Each Set method makes exactly
            // one of them visible.
            glyphHost.Children.Add(personGlyph);
            glyphHost.Children.Add(avatarText);

            // A corner radius of 18, half the 36 size, turns the border into a circle.
            avatar = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                Background = UiKit.BrAccentLight, SnapsToDevicePixels = true,
                Child = glyphHost
            };
            content.Children.Add(avatar);

            var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0) };
            mainText = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = UiKit.BrText };
            // subText is added to the card below the avatar row rather than under mainText, so it
            // gets the full card width. Long lines are cut with an ellipsis.
            subText = new TextBlock { FontSize = 11, Foreground = UiKit.BrTextMuted,
                Margin = new Thickness(0, 6, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            txt.Children.Add(mainText);
            content.Children.Add(txt);

            btnAction = UiKit.SmallButton("登录");
            AutomationProperties.SetAutomationId(btnAction, "user-action");
            btnAction.Margin = new Thickness(0, 10, 0, 0);
            // In the LoggingIn state neither branch matches, so a click is ignored even apart from
            // the button being disabled.
            btnAction.Click += delegate {
                if (State == AccountState.LoggedIn) { if (LogoutRequested != null) LogoutRequested(this, EventArgs.Empty); }
                else if (State == AccountState.LoggedOut) { if (LoginRequested != null) LoginRequested(this, EventArgs.Empty); }
            };

            var card = new StackPanel();
            card.Children.Add(content);
            card.Children.Add(subText);
            card.Children.Add(btnAction);
            btnPassword = UiKit.SmallButton("修改密码");
            AutomationProperties.SetAutomationId(btnPassword, "user-passwd");
            btnPassword.Margin = new Thickness(0, 6, 0, 0);
            btnPassword.Visibility = Visibility.Collapsed;
            btnPassword.Click += delegate { if (PasswordRequested != null) PasswordRequested(this, EventArgs.Empty); };
            card.Children.Add(btnPassword);

            Root = new Border
            {
                Background = UiKit.BrCard, BorderBrush = UiKit.BrBorder, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(20), Padding = new Thickness(12, 12, 12, 12),
                SnapsToDevicePixels = true, Child = card
            };
            // Every control must exist before this call, because SetLoggedOut writes to all of
            // them.
            SetLoggedOut();
        }

        // 未登录：普通用户只看到「登录」
        public void SetLoggedOut()
        {
            State = AccountState.LoggedOut;
            mainText.Text = "未登录";
            subText.Text = "登录后查看我的房间";
            personGlyph.Visibility = Visibility.Visible;
            avatarText.Visibility = Visibility.Collapsed;
            btnAction.Content = "登录";
            btnAction.IsEnabled = true;
            btnAction.ToolTip = "用 QQ 号或密码登录（第一次用验证码）";
            btnPassword.Visibility = Visibility.Collapsed;
        }

        // 正在登录（登录请求发出后、有结果前）
        public void SetLoggingIn()
        {
            State = AccountState.LoggingIn;
            mainText.Text = "正在登录…";
            subText.Text = "—";
            personGlyph.Visibility = Visibility.Visible;
            avatarText.Visibility = Visibility.Collapsed;
            btnAction.Content = "登录中…";
            // Disabling the button keeps a second login request from being sent while the first
            // has no result yet.
            btnAction.IsEnabled = false;
            btnAction.ToolTip = "正在登录，请稍候";
            btnPassword.Visibility = Visibility.Collapsed;
        }

        // 已登录
        public void SetLoggedIn(PortalUser u)
        {
            State = AccountState.LoggedIn;
            // Uses the trimmed nickname if it is not blank; otherwise "QQ用户" plus the last four
            // characters of Qq. For example, Qq "123456789" gives "QQ用户6789", and a null user
            // gives just "QQ用户".
            string name = (u != null && u.Nickname != null && u.Nickname.Trim().Length > 0) ? u.Nickname.Trim()
                : ("QQ用户" + Tail4(u == null ? "" : u.Qq));
            mainText.Text = name;
            // With a null user this shows an empty QQ number and the role "普通用户".
            subText.Text = "QQ " + (u == null ? "" : u.Qq) + " · " + (u == null ? "普通用户" : u.RoleText);
            // name is never empty here, because the fallback carries a fixed prefix, so there is
            // always a first character to take.
            avatarText.Text = name.Substring(0, 1);
            avatarText.Visibility = Visibility.Visible;
            personGlyph.Visibility = Visibility.Collapsed;
            btnAction.Content = "退出登录";
            btnAction.IsEnabled = true;
            btnAction.ToolTip = "退出后会清掉本机保存的登录凭据";
            btnPassword.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Returns "" for null or empty input, the whole string when it is four characters or
        /// fewer, and otherwise the last four; "12345" gives "2345".
        /// </summary>
        private static string Tail4(string qq)
        {
            if (qq == null || qq.Length == 0) return "";
            return qq.Length <= 4 ? qq : qq.Substring(qq.Length - 4);
        }
    }
}
