/*
 * Holds the runtime half of the launcher window: a shell tray icon, the account lifecycle, the
 * room list, the frpc tunnel and its traffic relay, logging, and game install and launch. Slow
 * work such as portal calls, installs and process kills runs on pool threads and posts its UI
 * changes back through Ui; stopping and closing let late callbacks return without touching the UI.
 * Connecting runs Connect, then FetchConn on a pool thread, then ApplyConn, which opens a traffic
 * session, writes frpc.toml, starts the runner and begins the ten-second DoWatch loop. Disconnect
 * and the closing handler undo those steps, and most 401 replies end in SessionExpired.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace McRoomLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Owns a notification-area icon for the main window, added through Shell_NotifyIcon.
        /// Clicks arrive as a private message caught by an HwndSource hook on that window. A left
        /// click or double click calls the show action, and a right click opens a WPF context menu
        /// at the cursor. Dispose removes the icon and the hook; the closing handler calls it.
        /// </summary>
        private class TrayIcon : IDisposable
        {
            private const int WM_APP = 0x8000;
            /// <summary>
            /// Callback message id taken from the WM_APP range; the shell sends it to the owner
            /// window for mouse events on the icon.
            /// </summary>
            private const int WM_TRAYICON = WM_APP + 1;

            private const int NIM_ADD = 0x0, NIM_MODIFY = 0x1, NIM_DELETE = 0x2, NIM_SETVERSION = 0x4;
            private const int NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_INFO = 0x10;
            private const int NIIF_INFO = 0x1;
            private const int WM_LBUTTONUP = 0x0202;
            private const int WM_LBUTTONDBLCLK = 0x0203;
            private const int WM_RBUTTONUP = 0x0205;
            private const int WM_GETICON = 0x7F;
            /// <summary>
            /// wParam values for WM_GETICON; the constructor asks for the big icon first, then the
            /// two small ones.
            /// </summary>
            private const int ICON_SMALL = 0, ICON_BIG = 1, ICON_SMALL2 = 2;

            [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
            private static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern bool SetForegroundWindow(IntPtr hWnd);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern bool GetCursorPos(out POINT p);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

            /// <summary>
            /// Sequential Unicode layout with fixed-size inline strings (128, 256 and 64 chars) so
            /// the marshaller copies it field for field into the shell's structure; cbSize, set in
            /// the constructor, tells the shell which fields it carries.
            /// </summary>
            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            public struct NOTIFYICONDATA
            {
                public int cbSize;
                public IntPtr hWnd;
                public int uID;
                public int uFlags;
                public int uCallbackMessage;
                public IntPtr hIcon;
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
                public string szTip;
                public int dwState;
                public int dwStateMask;
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 256)]
                public string szInfo;
                public int uVersion;
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)]
                public string szInfoTitle;
                public int dwInfoFlags;
            }

            private struct POINT
            {
                public int X;
                public int Y;
            }

            /// <summary>
            /// data is kept after NIM_ADD so later modify and delete calls reuse the same hWnd and
            /// uID pair, which is how the shell identifies this icon.
            /// </summary>
            private HwndSource source;
            private ContextMenu menu;
            private NOTIFYICONDATA data;
            private bool added;
            private IntPtr owner;
            /// <summary>
            /// Win32 error from a failed NIM_ADD; it is valid because the import sets SetLastError,
            /// and InitTray logs it.
            /// </summary>
            private int lastError;
            /// <summary>
            /// Optional logger set by InitTray; ShowMenu reports failures through it instead of
            /// throwing.
            /// </summary>
            public Action<string> Note;

            public bool Added { get { return added; } }
            public int LastError { get { return lastError; } }

            private readonly Action onShow;
            private readonly Action onExit;

            /// <summary>
            /// Hooks the owner window's message loop, finds an icon, adds the icon and builds the
            /// menu. It throws when the window has no HwndSource, and InitTray catches that. A
            /// failed add does not throw: Added stays false, LastError is kept, and the caller
            /// falls back to a normal minimise.
            /// </summary>
            public TrayIcon(IntPtr ownerHwnd, string tip, Action show, Action exit)
            {
                onShow = show;
                onExit = exit;
                owner = ownerHwnd;

                source = HwndSource.FromHwnd(ownerHwnd);
                if (source == null) throw new InvalidOperationException("拿不到主窗口的消息源，托盘不可用");
                source.AddHook(WndProc);

                // Uses the window's own icon if it has one, trying big, small2 and small in that
                // order, and otherwise a predefined system icon loaded through LoadIcon with no
                // module handle.
                IntPtr iconHandle = SendMessage(ownerHwnd, WM_GETICON, new IntPtr(ICON_BIG), IntPtr.Zero);
                if (iconHandle == IntPtr.Zero)
                    iconHandle = SendMessage(ownerHwnd, WM_GETICON, new IntPtr(ICON_SMALL2), IntPtr.Zero);
                if (iconHandle == IntPtr.Zero)
                    iconHandle = SendMessage(ownerHwnd, WM_GETICON, new IntPtr(ICON_SMALL), IntPtr.Zero);
                if (iconHandle == IntPtr.Zero)
                    iconHandle = LoadIcon(IntPtr.Zero, new IntPtr(32512));

                data = new NOTIFYICONDATA();
                data.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NOTIFYICONDATA));
                data.hWnd = ownerHwnd;
                data.uID = 1;
                data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
                data.uCallbackMessage = WM_TRAYICON;
                data.hIcon = iconHandle;
                // Tips longer than 120 characters are cut to 120, which fits the 128-char field
                // with room to spare; null becomes "".
                data.szTip = (tip != null && tip.Length > 120) ? tip.Substring(0, 120) : (tip ?? "");
                added = Shell_NotifyIcon(NIM_ADD, ref data);
                if (added)
                {
                    // Version set only after a successful add, asking the shell for the newer
                    // callback behaviour.
                    data.uVersion = 3;
                    Shell_NotifyIcon(NIM_SETVERSION, ref data);
                }
                else
                {
                    lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                }
                // The menu is built even when the add failed, so ShowMenu never sees a null menu.
                menu = BuildMenu();
            }

            /// <summary>
            /// Two-item menu: show the window, then exit, which disconnects through ExitApp. A font
            /// failure leaves the default font.
            /// </summary>
            private ContextMenu BuildMenu()
            {
                ContextMenu m = new ContextMenu();
                try
                {
                    m.FontFamily = new FontFamily("Microsoft YaHei UI");
                    m.FontSize = 12.5;
                }
                catch { }

                MenuItem show = new MenuItem();
                show.Header = "显示主面板";
                show.FontWeight = FontWeights.SemiBold;
                show.Click += delegate { if (onShow != null) onShow(); };

                MenuItem exit = new MenuItem();
                exit.Header = "退出（断开联机）";
                exit.Click += delegate { if (onExit != null) onExit(); };

                m.Items.Add(show);
                m.Items.Add(new Separator());
                m.Items.Add(exit);
                return m;
            }

            /// <summary>
            /// Handles only the tray callback message; all other window messages pass through with
            /// handled left false. It always returns zero.
            /// </summary>
            private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
            {
                if (msg == WM_TRAYICON)
                {
                    // The low 16 bits carry the mouse message. Example: an lParam of 0x00010202
                    // masks to 0x0202, a left-button up, which shows the window.
                    int ev = (int)(lParam.ToInt64() & 0xFFFF);
                    if (ev == WM_LBUTTONUP || ev == WM_LBUTTONDBLCLK)
                    {
                        handled = true;
                        if (onShow != null) onShow();
                    }
                    else if (ev == WM_RBUTTONUP)
                    {
                        handled = true;
                        ShowMenu();
                    }
                }
                return IntPtr.Zero;
            }

            /// <summary>
            /// Opens the menu at the cursor's screen position. The menu is closed first so a second
            /// right click moves it. The owner window is brought to the foreground before opening,
            /// so that a click elsewhere closes the menu.
            /// </summary>
            private void ShowMenu()
            {
                try
                {
                    POINT p;
                    GetCursorPos(out p);
                    menu.Placement = PlacementMode.AbsolutePoint;
                    menu.HorizontalOffset = p.X;
                    menu.VerticalOffset = p.Y;
                    menu.IsOpen = false;
                    SetForegroundWindow(owner);
                    menu.IsOpen = true;
                }
                catch (Exception ex)
                {
                    Action<string> n = Note;
                    if (n != null) { try { n("托盘右键菜单打不开：" + ex.Message); } catch { } }
                }
            }

            /// <summary>
            /// Shows a balloon through NIM_MODIFY; it does nothing if the icon was never added.
            /// uFlags is set to NIF_INFO for that call alone and then restored, so later modify or
            /// delete calls carry the usual flags again.
            /// </summary>
            public void ShowBalloon(string title, string text)
            {
                if (!added) return;
                try
                {
                    data.uFlags = NIF_INFO;
                    data.szInfoTitle = title;
                    data.szInfo = text;
                    data.dwInfoFlags = NIIF_INFO;
                    data.uVersion = 10000;
                    Shell_NotifyIcon(NIM_MODIFY, ref data);
                    data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
                }
                catch { }
            }

            /// <summary>
            /// Removes the icon using a copy of data, closes the menu and unhooks the window. Each
            /// step has its own try, so one failure does not skip the rest, and added is cleared so
            /// a second Dispose does nothing.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (added)
                    {
                        NOTIFYICONDATA nd = data;
                        Shell_NotifyIcon(NIM_DELETE, ref nd);
                        added = false;
                    }
                }
                catch { }
                try
                {
                    if (menu != null) { menu.IsOpen = false; menu = null; }
                }
                catch { }
                try
                {
                    if (source != null) { source.RemoveHook(WndProc); source = null; }
                }
                catch { }
            }
        }

        /// <summary>
        /// Offers to set a password once per run for accounts without one. The window is non-modal;
        /// its Closed handler applies the result. Success syncs the saved auto-login password; any
        /// other close counts as a skip until the next logout or session loss. A bad session is
        /// handled after either outcome.
        /// </summary>
        private void MaybePromptSetPassword()
        {
            if (user == null || user.HasPassword) return;
            if (passwdPromptSkipped) return;
            string tok = settings.Token;
            if (tok.Length == 0) return;
            SetPasswordWindow w = new SetPasswordWindow(tok, false);
            w.Owner = this;
            w.Closed += delegate
            {
                if (w.Succeeded)
                {
                    if (user != null) user.HasPassword = true;
                    SyncAutoPassword(w.NewPassword);
                    Msg(w.Message.Length > 0 ? w.Message : "密码已设置。下次可以直接用密码登录了。", MsgKind.Good);
                }
                else
                {
                    passwdPromptSkipped = true;
                    Log("这次先不设密码（本次运行内不再提示）");
                }
                if (w.SessionBad) SessionExpired("设置密码", w.ServerError);
            };
            w.Show();
        }

        /// <summary>
        /// Modal change-password flow. Without a user it opens the login, and without a token it
        /// treats the session as expired. user.HasPassword tells the window whether a current
        /// password exists.
        /// </summary>
        private void OpenChangePassword()
        {
            if (user == null) { OpenLogin(); return; }
            string tok = settings.Token;
            if (tok.Length == 0) { SessionExpired("修改密码", ""); return; }
            SetPasswordWindow w = new SetPasswordWindow(tok, user.HasPassword);
            w.Owner = this;
            try { w.ShowDialog(); } catch (Exception ex) { Log("修改密码窗口打不开：" + ex.Message); }
            if (w.Succeeded)
            {
                if (user != null) user.HasPassword = true;
                SyncAutoPassword(w.NewPassword);
                Msg(w.Message.Length > 0 ? w.Message : "密码已修改。", MsgKind.Good);
            }
            if (w.SessionBad) SessionExpired("修改密码", w.ServerError);
        }

        /// <summary>
        /// Clears the local session and the saved auto-login password, stops both timers and tears
        /// down the connection. The token is read before ClearSession so the server logout, queued
        /// on a pool thread without waiting for a reply, still has it.
        /// </summary>
        private void Logout(bool notifyServer)
        {
            if (notifyServer)
            {
                string tok = settings.Token;
                if (tok.Length > 0) ThreadPool.QueueUserWorkItem(delegate { PortalClient.AuthLogout(tok); });
            }
            settings.ClearSession();
            settings.ClearAutoPassword();
            SaveSettings();
            user = null;
            connectedRoom = null;
            mineRooms = new System.Collections.Generic.List<RoomInfo>();
            selectedCode = "";
            autoConn = false;
            passwdPromptSkipped = false;
            StopRoomsAuto();
            StopWatch();
            // quiet is true, so the disconnect note is shown as information; the final Msg below
            // then replaces it.
            if (connectedUi) Disconnect("已退出登录，联机已断开。", true);
            ApplyAccountUi();
            RefreshPanels();
            Msg("已退出登录。想再联机就重新登录。", MsgKind.Info);
            Log("已退出登录（本地凭据已清空，含自动登录密码）");
        }

        /// <summary>
        /// Keeps the saved auto-login password in step after a password change; it does nothing
        /// when auto-login is off. An empty new password clears the saved one, so auto-login does
        /// not try a stale password next time.
        /// </summary>
        private void SyncAutoPassword(string newPassword)
        {
            if (!settings.AutoLogin) return;
            if (newPassword == null || newPassword.Length == 0)
            {
                settings.ClearAutoPassword();
                Log("密码已变但拿不到新密码，已清除自动登录凭据（下次请手动登录一次）。");
            }
            else
            {
                settings.SetAutoPassword(newPassword);
                connect.ChkAutoLogin.IsChecked = true;
                Log("自动登录凭据已同步为最新密码。");
            }
            SaveSettings();
        }

        /// <summary>
        /// Logs in with the saved QQ and password, once per run, on a pool thread. Success goes
        /// through ApplyLogin with null, so the saved password is kept as it is. On failure the
        /// user sees why and the login dialog opens.
        /// </summary>
        private void TryAutoLogin()
        {
            if (autoLoginTried) return;
            autoLoginTried = true;
            string qq = settings.Qq;
            string pw = settings.Password;
            if (qq.Length == 0 || pw == null || pw.Length == 0) return;
            Msg("正在自动登录（本机已记住账号密码）……", MsgKind.Info);
            ThreadPool.QueueUserWorkItem(delegate
            {
                PortalReply r = PortalClient.AuthPassword(qq, pw);
                // The password is cleared right after the request.
                pw = null;
                Ui(delegate
                {
                    // A reply arriving while disconnecting or closing is dropped.
                    if (stopping || closing) return;
                    if (r.Ok)
                    {
                        string tok = PortalParse.LoginToken(r.Body);
                        PortalUser newUser = PortalParse.User(r.Body);
                        if (tok.Length > 0 && newUser != null)
                        {
                            Log("自动登录成功：QQ " + newUser.Qq + "（" + newUser.RoleText + "）");
                            ApplyLogin(tok, newUser, null);
                            return;
                        }
                    }
                    Log("自动登录失败：" + (r.Error ?? "(无错误信息)") + " —— 改用手动登录");
                    Msg("自动登录没成功：" + (r.Error ?? "未知原因") + "。请手动登录一次。", MsgKind.Warn);
                    // Only a 401 or 400 reply clears the saved password; a network failure keeps
                    // it for the next start.
                    if (r.Is401 || r.Status == 400)
                    {
                        settings.Password = "";
                        SaveSettings();
                    }
                    OpenLogin();
                });
            });
        }

        /// <summary>
        /// Drops a session the portal rejected: clears the local token, account and room state and
        /// disconnects any live tunnel. Unlike Logout it keeps the saved auto-login password and
        /// does not call the server. The room watch stops only through Disconnect.
        /// </summary>
        private void SessionExpired(string where, string serverError)
        {
            settings.ClearSession();
            SaveSettings();
            user = null;
            connectedRoom = null;
            mineRooms = new System.Collections.Generic.List<RoomInfo>();
            selectedCode = "";
            autoConn = false;
            passwdPromptSkipped = false;
            StopRoomsAuto();
            if (connectedUi) Disconnect("登录已失效，联机已断开。", true);
            ApplyAccountUi();
            RefreshPanels();
            string tail = (serverError != null && serverError.Length > 0) ? "（服务端：" + serverError + "）" : "";
            Msg("登录已失效，请重新登录" + tail, MsgKind.Bad);
            Log("登录已失效（" + where + "）：HTTP 401 " + serverError);
        }

        /// <summary>
        /// Checks the stored token against the portal on a pool thread. A 401 expires the session,
        /// other failures are only logged, and the user stays shown as logged in. A valid reply
        /// refreshes the QQ, nickname and role, saves them and logs only if something changed.
        /// </summary>
        private void CheckMe()
        {
            string tok = settings.Token;
            if (tok.Length == 0) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                PortalReply r = PortalClient.AuthMe(tok);
                Ui(delegate
                {
                    if (stopping || closing) return;
                    // A reply for a token that has since changed, through re-login or logout, is
                    // ignored.
                    if (settings.Token != tok) return;
                    if (r.Is401) { SessionExpired("核验登录状态", r.Error); return; }
                    if (r.NetworkFail || !r.Ok)
                    {
                        Log("核验登录状态失败（本地照旧显示已登录）：" + (r.NetworkFail ? r.Error : ("HTTP " + r.Status + " " + r.Error)));
                        return;
                    }
                    PortalUser u = PortalParse.User(r.Body);
                    // A reply without a QQ is ignored, so an odd body cannot blank the account.
                    if (u.Qq.Length == 0) return;
                    bool changed = user == null || user.Nickname != u.Nickname || user.Role != u.Role;
                    user = u;
                    settings.Qq = u.Qq;
                    settings.Nickname = u.Nickname;
                    settings.Role = u.Role;
                    SaveSettings();
                    ApplyAccountUi();
                    if (changed) Log("登录状态已按门户校正：QQ " + u.Qq + "（" + u.RoleText + "）");
                });
            });
        }

        /// <summary>
        /// Trimmed nickname when there is one, otherwise "QQ " plus the number; null gives "".
        /// </summary>
        private static string DisplayName(PortalUser u)
        {
            if (u == null) return "";
            if (u.Nickname != null && u.Nickname.Trim().Length > 0) return u.Nickname.Trim();
            return "QQ " + u.Qq;
        }

        /// <summary>
        /// Replaces any running room timer with a new one; dueTime equals the period, so the first
        /// tick comes after 30 s and callers refresh once themselves.
        /// </summary>
        private void StartRoomsAuto()
        {
            StopRoomsAuto();
            Timer t = new Timer(delegate { DoRooms(false); }, null, RoomsIntervalMs, RoomsIntervalMs);
            roomsTimer = t;
        }

        /// <summary>
        /// The field is cleared before Dispose, so a concurrent Start or Stop never disposes the
        /// new timer.
        /// </summary>
        private void StopRoomsAuto()
        {
            Timer t = roomsTimer;
            roomsTimer = null;
            if (t != null) { try { t.Dispose(); } catch { } }
        }

        /// <summary>
        /// Runs DoRooms off the UI thread; manual only controls whether the result or failure is
        /// announced.
        /// </summary>
        private void RefreshRooms(bool manual)
        {
            ThreadPool.QueueUserWorkItem(delegate { DoRooms(manual); });
        }

        /// <summary>
        /// Pool-thread room refresh: fetch my rooms, then the quota, then, for admins, the
        /// server-wide list, and apply everything in one UI post. A 401 on any call expires the
        /// session and stops the refresh. A failed room list keeps the old rows and marks them
        /// stale. Any exception is logged and the busy flag is always released.
        /// </summary>
        private void DoRooms(bool manual)
        {
            if (stopping || closing) return;
            // A refresh asked for while another runs returns here, so a manual refresh that hits a
            // timer tick gets no message.
            if (Interlocked.CompareExchange(ref roomsBusy, 1, 0) != 0) return;
            try
            {
                if (user == null || !PortalClient.Configured) return;
                string tok = settings.Token;
                if (tok.Length == 0) return;

                PortalReply r = PortalClient.RoomsMine(tok);
                if (r.Is401) { Ui(delegate { SessionExpired("我的房间", r.Error); }); return; }
                if (r.NetworkFail || !r.Ok)
                {
                    string why = r.Error;
                    Ui(delegate
                    {
                        rooms.SetStale("刷新失败，显示的是上次的数据：" + why);
                        if (manual) Msg("刷新我的房间失败：" + why, MsgKind.Bad);
                    });
                    return;
                }
                System.Collections.Generic.List<RoomInfo> list = PortalParse.Rooms(r.Body);

                // The quota is optional: a failure only logs, and quota stays null so the panel
                // hides its quota line.
                QuotaInfo quota = null;
                PortalReply qr = PortalClient.RoomsQuota(tok);
                if (qr.Is401) { Ui(delegate { SessionExpired("查额度", qr.Error); }); return; }
                if (qr.Ok) quota = PortalParse.Quota(qr.Body);
                else Log("额度信息拿不到（界面那行隐藏）：" + (qr.NetworkFail ? qr.Error : ("HTTP " + qr.Status + " " + qr.Error)));

                PortalStats stats = null;
                string statsErr = "";
                // Admin stats are fetched only for admins; a failure becomes statsErr text instead
                // of aborting the refresh.
                if (user.IsAdmin)
                {
                    PortalReply lr = PortalClient.RoomsList(tok);
                    if (lr.Is401) { Ui(delegate { SessionExpired("全服概览", lr.Error); }); return; }
                    if (lr.Ok) stats = PortalParse.Stats(lr.Body);
                    else statsErr = "统计拿不到：" + lr.Error;
                }

                Ui(delegate { ApplyRooms(list, stats, statsErr, manual, quota); });
            }
            catch (Exception ex)
            {
                Log("刷新我的房间出错（列表可能不更新）：" + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref roomsBusy, 0);
            }
        }

        /// <summary>
        /// Applies a room refresh on the UI thread. It replaces the list and quota, clears the
        /// stale mark, redraws both room lists and keeps the current pick if it still exists. If
        /// the pick is gone, the first active room is chosen. It then may run the one-shot
        /// auto-connect.
        /// </summary>
        private void ApplyRooms(System.Collections.Generic.List<RoomInfo> list, PortalStats stats, string statsErr, bool manual, QuotaInfo quota)
        {
            mineRooms = list;
            lastQuota = quota;
            rooms.SetStale(null);
            rooms.SetConnecting(connectedUi);
            rooms.SetQuota(quota);
            rooms.SetRooms(list, connectedUi);
            connect.SetRooms(list, selectedCode, connectedUi);
            statsUnavailable = (stats == null);
            if (user != null && user.IsAdmin) rooms.SetAdminStats(stats, statsErr);

            // Example: with a pick of "ABCD-123456" and a new list without it but with one active
            // room "EFGH-000111", the pick becomes "EFGH-000111".
            RoomInfo sel = FindRoom(selectedCode);
            if (sel == null)
            {
                for (int i = 0; i < mineRooms.Count; i++)
                {
                    if (mineRooms[i].IsActive) { sel = mineRooms[i]; break; }
                }
                if (sel != null) selectedCode = sel.Code;
            }
            rooms.SetSelected(selectedCode);
            connect.SetSelected(selectedCode);
            RefreshPanels();

            if (manual) Msg("我的房间已刷新：" + mineRooms.Count + " 间。", MsgKind.Info);

            // Auto-connect runs once per arming and is cleared before counting, so a skip is not
            // retried on the next refresh.
            if (autoConn && !connectedUi && !busyConnect)
            {
                autoConn = false;
                int activeCount = 0;
                RoomInfo only = null;
                for (int i = 0; i < mineRooms.Count; i++)
                {
                    if (mineRooms[i].IsActive) { activeCount++; only = mineRooms[i]; }
                }
                // Only an unambiguous case connects: one active room is picked and connected; zero
                // or several active rooms are only logged.
                if (activeCount == 1)
                {
                    selectedCode = only.Code;
                    SelectRoom(only.Code);
                    Log("只有一间在线房间（" + only.Code + "），按「下次自动连接」自动连上");
                    Connect();
                }
                else if (activeCount == 0)
                {
                    Log("没有在线房间，自动连接跳过");
                }
                else
                {
                    Log("在线房间不止一间，自动连接跳过（请手选一间）");
                }
            }
        }

        /// <summary>
        /// Opens the new-room dialog after checking login and portal setup. When the quota is
        /// unknown or exhausted and an active room already exists, that room is picked and the user
        /// is told to close it first. On success the new code is picked, the dialog's fresh quota
        /// is applied and the list is refreshed.
        /// </summary>
        private void OpenRoomDialog()
        {
            if (openBusy) return;
            if (user == null || !settings.HasToken()) { Msg("先登录，再开房。", MsgKind.Warn); OpenLogin(); return; }
            if (PortalClient.Base.Length == 0)
            {
                Msg("这个版本没配门户地址（http://203.0.113.10 没被替换）。请用构建脚本出包，或在设置里写 panel=。", MsgKind.Bad);
                return;
            }
            // Example: with the quota unknown and no active room, the dialog still opens and the
            // server decides.
            if (lastQuota == null || !lastQuota.CanOpenMore())
            {
                for (int i = 0; i < mineRooms.Count; i++)
                {
                    if (mineRooms[i].IsActive)
                    {
                        SelectRoom(mineRooms[i].Code);
                        Msg("你已经有一间房了（" + mineRooms[i].Code + "）。先【关掉房间】或者等它到期。", MsgKind.Warn);
                        return;
                    }
                }
            }

            // openBusy is reset in finally, so a dialog that throws cannot lock room opening for
            // the rest of the run.
            openBusy = true;
            try
            {
                OpenRoomWindow w = new OpenRoomWindow(DisplayName(user), lastQuota, settings.Token);
                w.Owner = this;
                bool? ok = null;
                try { ok = w.ShowDialog(); } catch (Exception ex) { Log("开房窗口打不开：" + ex.Message); }
                if (ok == true && w.Succeeded)
                {
                    string code = w.Room != null ? w.Room.Code : "";
                    int hours = w.Hours;
                    if (code.Length > 0)
                    {
                        selectedCode = code;
                        Log("已开房 " + code + "（" + hours + " 小时）");
                        Msg("房间 " + code + " 已开好（" + hours + " 小时）。把进房地址发给朋友吧。", MsgKind.Good);
                    }
                    else
                    {
                        Msg("房间开好了，但服务端没给房号，刷新看看。", MsgKind.Warn);
                    }
                    if (w.FreshQuota != null)
                    {
                        lastQuota = w.FreshQuota;
                        rooms.SetQuota(w.FreshQuota);
                    }
                    // The list refresh runs on a pool thread; SelectRoom right after keeps the
                    // code, and ApplyRooms then finds it in the new list.
                    RefreshRooms(false);
                    if (code.Length > 0) SelectRoom(code);
                }
                else if (w.ExistingRoom != null && w.ExistingRoom.Code.Length > 0)
                {
                    // The dialog reports a room the user already has; it is picked so the user
                    // sees it.
                    SelectRoom(w.ExistingRoom.Code);
                    RefreshRooms(false);
                }
            }
            finally
            {
                openBusy = false;
            }
        }

        /// <summary>
        /// Asks before closing one of the user's rooms. The room must still be in the list and its
        /// OwnerQq must equal the user's QQ; anything but a confirmed Yes cancels.
        /// </summary>
        private void AskCloseRoom(string code)
        {
            if (closeBusy) return;
            if (user == null) return;
            RoomInfo r = FindRoom(code);
            if (r == null) { Msg("这间房已经不在列表里了，刷新一下再看。", MsgKind.Warn); return; }
            if (r.OwnerQq != user.Qq) { Msg("只有房主本人能关掉这间房。", MsgKind.Bad); return; }
            ConfirmWindow cw = new ConfirmWindow("关掉房间", "关掉后朋友就进不来了，确定关掉？", "关掉房间", "取消");
            cw.Owner = this;
            bool? ok = null;
            try { ok = cw.ShowDialog(); } catch (Exception ex) { Log("确认窗口打不开：" + ex.Message); }
            if (ok != true) return;
            DoCloseRoom(code);
        }

        /// <summary>
        /// Sends the close request on a pool thread with the button disabled. Without a local token
        /// the session is treated as expired.
        /// </summary>
        private void DoCloseRoom(string code)
        {
            string tok = settings.Token;
            if (tok.Length == 0) { SessionExpired("关房", "本地没有登录状态"); return; }
            closeBusy = true;
            if (rooms != null) rooms.SetCloseBusy(true);
            Msg("正在关掉 " + code + "……", MsgKind.Info);
            ThreadPool.QueueUserWorkItem(delegate
            {
                PortalReply r;
                try
                {
                    // A thrown request becomes a network-failure reply, so AfterCloseRoom has one
                    // shape to handle.
                    r = PortalClient.RoomsClose(code, tok);
                }
                catch (Exception ex)
                {
                    r = new PortalReply();
                    r.NetworkFail = true;
                    r.Error = "关房请求出错：" + ex.Message;
                }
                Ui(delegate { AfterCloseRoom(code, r); });
            });
        }

        /// <summary>
        /// Finishes a close on the UI thread. A 401 expires the session and other failures only
        /// report. On success the "changed" flag from the reply tells whether the room was open or
        /// already stopped; the pick is cleared and the list refreshed.
        /// </summary>
        private void AfterCloseRoom(string code, PortalReply r)
        {
            if (stopping || closing) return;
            closeBusy = false;
            if (rooms != null) rooms.SetCloseBusy(false);
            if (r.Is401) { SessionExpired("关房", r.Error); return; }
            if (!r.Ok)
            {
                Msg("关房失败：" + r.Error, MsgKind.Bad);
                Log("关房失败（" + code + "）：HTTP " + r.Status + " " + r.Error);
                return;
            }
            bool changed = MiniJson.Bool(r.Body, "changed");
            Log("关掉房间 " + code + (changed ? "" : "（服务端说本来就是停的）"));
            Msg(changed ? ("房间 " + code + " 已关掉。") : ("房间 " + code + " 本来就已经关着了。"), MsgKind.Info);
            if (selectedCode == code) selectedCode = "";
            RefreshRooms(false);
            SelectRoom("");
        }

        /// <summary>
        /// Starts a connection to the picked room. It needs a user with a token, a configured
        /// portal, frpc.exe on disk and an active selected room. It then checks the local MC port
        /// and asks the portal for tunnel settings on a pool thread. Repeated clicks while
        /// connecting or connected do nothing.
        /// </summary>
        private void Connect()
        {
            if (busyConnect || connectedUi) return;
            if (user == null || !settings.HasToken()) { Msg("先登录，再看我的房间。", MsgKind.Warn); OpenLogin(); return; }
            if (PortalClient.Base.Length == 0)
            {
                Msg("这个版本没配门户地址（http://203.0.113.10 没被替换）。请用构建脚本出包，或在设置里写 panel=。", MsgKind.Bad);
                return;
            }
            if (!File.Exists(Settings.FrpcExePath))
            {
                Msg("这个文件夹里没有 frpc.exe，请把压缩包完整解压后再用。", MsgKind.Bad);
                return;
            }

            RoomInfo sel = CurrentSelection();
            if (sel == null)
            {
                Msg("先在「我的房间」里选一间在线房间。", MsgKind.Warn);
                SwitchPage(NavPage.Rooms);
                return;
            }
            if (!sel.IsActive)
            {
                Msg("这间房现在不是在线状态（" + sel.StatusText + "），换一间或等管理员开房。", MsgKind.Bad);
                return;
            }

            // Blank means 25565. Examples: "25566" is used as is; "abc", "0" or "70000" fail the
            // 1–65535 check and focus the port box.
            int port = 25565;
            string portText = connect.TxtPort.Text.Trim();
            if (portText.Length > 0)
            {
                if (!int.TryParse(portText, out port) || port < 1 || port > 65535)
                {
                    Msg("MC 端口填得不对（1-65535，比如 25565）；留空就按默认 25565。", MsgKind.Bad);
                    SwitchPage(NavPage.Connect);
                    connect.TxtPort.Focus();
                    return;
                }
            }

            // Any earlier watch and relay session is ended first, so counters and timers from an
            // old tunnel never run alongside the new one.
            StopWatch();
            EndTrafficSession();
            autoConn = false;
            connectedRoom = null;
            selectedCode = sel.Code;
            busyConnect = true;
            ApplyBusyUi();
            Msg("正在向门户要连接参数……", MsgKind.Info);
            Log("取连接参数：房号 " + sel.Code + "，本机 MC 端口 " + port);

            // The code and port are copied into locals so the pool thread uses the values checked
            // here, whatever the UI does meanwhile.
            string codeSnapshot = sel.Code;
            int portSnapshot = port;
            ThreadPool.QueueUserWorkItem(delegate { FetchConn(codeSnapshot, portSnapshot); });
        }

        /// <summary>
        /// Runs on a pool thread: asks the portal for the room's tunnel settings with the current
        /// token, times the call, and hands the reply to ApplyConn on the UI thread together with a
        /// one-line timing log.
        /// </summary>
        private void FetchConn(string codeSnapshot, int port)
        {
            DateTime t0 = DateTime.Now;
            PortalReply reply = PortalClient.RoomsConn(codeSnapshot, settings.Token);
            int ms = (int)(DateTime.Now - t0).TotalMilliseconds;
            string line = "取连接参数结果：耗时 " + ms + " ms，" + (reply.NetworkFail ? ("网络失败（" + reply.Error + "）") : ("HTTP " + reply.Status));
            Ui(delegate
            {
                Log(line);
                ApplyConn(reply, codeSnapshot, port);
            });
        }

        /// <summary>
        /// Runs on the UI thread once the settings arrive. It writes frpc.toml, starts the tunnel
        /// and the room watch, and arms auto-connect for next launch. Any failure up to the start
        /// of frpc leaves the app disconnected with the buttons re-enabled.
        /// </summary>
        private void ApplyConn(PortalReply reply, string codeSnapshot, int port)
        {
            // busyConnect is cleared first so every early return leaves Connect usable again.
            busyConnect = false;
            if (reply.Is401) { SessionExpired("取连接参数", reply.Error); return; }
            if (reply.NetworkFail)
            {
                ApplyBusyUi();
                Msg("网络问题：连不上门户（" + reply.Error + "）。检查网络后再点「连接房间」。", MsgKind.Bad);
                Log("取连接参数失败：网络问题");
                return;
            }
            if (!reply.Ok)
            {
                ApplyBusyUi();
                Msg("没拿到连接参数：" + reply.Error, MsgKind.Bad);
                Log("取连接参数被拒：HTTP " + reply.Status + " " + reply.Code + " " + reply.Error);
                // A refused request refreshes the list, since the room's state on the server may
                // have changed.
                RefreshRooms(false);
                return;
            }

            ConnInfo info = PortalParse.Conn(reply.Body);
            if (info.ServerAddr.Length == 0 || info.ServerPort <= 0 || info.RemotePort <= 0)
            {
                ApplyBusyUi();
                Msg("门户返回的连接参数不完整（缺 serverAddr/serverPort/remotePort），先别连。", MsgKind.Bad);
                Log("连接参数不完整：serverAddr=" + info.ServerAddr + " serverPort=" + info.ServerPort + " remotePort=" + info.RemotePort);
                return;
            }

            // With the relay running, frpc points at the relay port, which forwards to the MC port
            // and counts bytes; if the relay could not start, frpc points straight at the MC port.
            int mcLocalPort = StartTrafficSession(port);
            if (mcLocalPort <= 0) mcLocalPort = port;

            string toml = FrpcToml.Render(info, mcLocalPort);
            // localPort is written again after rendering, and read back only for the log line, so
            // the log shows the value actually in the file.
            toml = TomlUtil.SetInt(toml, "localPort", mcLocalPort.ToString());
            string localNow = TomlUtil.GetInt(toml, "localPort");
            try
            {
                File.WriteAllText(Settings.TomlPath, toml, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // The relay started above is stopped again, so no session stays open.
                EndTrafficSession();
                ApplyBusyUi();
                Msg("写 frpc.toml 失败：" + ex.Message, MsgKind.Bad);
                Log("写 frpc.toml 失败：" + ex.Message);
                return;
            }
            Log("frpc.toml 已生成（localPort=" + (localNow.Length > 0 ? localNow : "?") + "，remotePort=" + info.RemotePort + "，隧道令牌" + (info.Token.Length > 0 ? "已写入（不打印）" : "为空") + "）");

            // The top-level join address wins; otherwise the room block's address is used.
            joinAddr = info.JoinAddr.Length > 0 ? info.JoinAddr : info.Room.JoinAddr;
            // The connected room comes from the reply, then from the cached list; as a last resort
            // a minimal active room is built from the code and the reply's room name.
            connectedRoom = (info.Room != null && info.Room.Code.Length > 0) ? info.Room : FindRoom(codeSnapshot);
            if (connectedRoom == null)
            {
                connectedRoom = new RoomInfo();
                connectedRoom.Code = codeSnapshot;
                connectedRoom.Name = info.RoomName;
                connectedRoom.Status = "active";
            }
            if (connectedRoom.JoinAddr == null || connectedRoom.JoinAddr.Length == 0) connectedRoom.JoinAddr = joinAddr;
            if (info.RoomName.Length > 0) connectedRoom.Name = info.RoomName;

            // The auto-connect box is ticked and saved here, so the next start reconnects;
            // SaveSettings only keeps it when "remember login" is also on.
            autoConn = true;
            connect.ChkAuto.IsChecked = true;
            SaveSettings();

            if (!StartTunnel())
            {
                // frpc did not start: the relay and auto-connect are undone and the UI stays
                // disconnected, keeping StartTunnel's error message.
                autoConn = false;
                connect.ChkAuto.IsChecked = false;
                SaveSettings();
                connectedRoom = null;
                joinAddr = "";
                EndTrafficSession();
                ApplyBusyUi();
                return;
            }
            // The watch starts only after frpc is running; its first check runs at once on a pool
            // thread.
            StartWatch();
            SetConnectedUi(true);
            RefreshPanels();
            Msg("已连接。窗口保持开着就行，关掉软件 = 断开联机。", MsgKind.Good);
            if (joinAddr.Length > 0) Log("进房地址 " + joinAddr + " —— 点【复制地址】发给朋友");
        }

        /// <summary>
        /// Starts the counting relay in front of the MC port and returns its local port, or 0 if it
        /// could not start. The baselines are reloaded from settings so the new session adds to the
        /// saved totals. The session is marked open only when the relay port is positive.
        /// </summary>
        private int StartTrafficSession(int mcPort)
        {
            trafficBaseIn = settings.TrafficInBytes;
            trafficBaseOut = settings.TrafficOutBytes;
            int relayPort = 0;
            try
            {
                relayPort = TrafficRelay.Start(mcPort);
            }
            catch (Exception ex)
            {
                Log("流量中转启动失败（不影响联机，只是不统计流量）：" + ex.Message);
            }
            if (relayPort > 0)
            {
                trafficSessionOpen = true;
                Log("流量统计已开启：中转 127.0.0.1:" + relayPort + " → 本机 MC 127.0.0.1:" + mcPort);
            }
            return relayPort;
        }

        /// <summary>
        /// Stops the relay every time, and settles the counters only if a session was open.
        /// Example: a base of 1000 bytes in and 200 counted this session gives a saved total of
        /// 1200, and the base becomes 1200, so the next session starts from there.
        /// </summary>
        private void EndTrafficSession()
        {
            try { TrafficRelay.Stop(); } catch { }
            if (!trafficSessionOpen) return;
            trafficSessionOpen = false;
            long sin = TrafficRelay.SessionIn;
            long sout = TrafficRelay.SessionOut;
            lastSessionIn = sin;
            lastSessionOut = sout;
            settings.TrafficInBytes = trafficBaseIn + sin;
            settings.TrafficOutBytes = trafficBaseOut + sout;
            trafficBaseIn = settings.TrafficInBytes;
            trafficBaseOut = settings.TrafficOutBytes;
            try { settings.Save(); } catch { }
            Log("流量记账：本场 ↑" + TrafficRelay.Format(sout) + " ↓" + TrafficRelay.Format(sin)
                + "；累计 ↑" + TrafficRelay.Format(settings.TrafficOutBytes)
                + " ↓" + TrafficRelay.Format(settings.TrafficInBytes));
        }

        /// <summary>
        /// Writes the running total without moving the base, so repeated saves do not count twice.
        /// Example: a base of 1000 and 50 then 80 bytes so far saves 1050, then 1080.
        /// </summary>
        private void PersistTraffic()
        {
            if (!trafficSessionOpen) return;
            settings.TrafficInBytes = trafficBaseIn + TrafficRelay.SessionIn;
            settings.TrafficOutBytes = trafficBaseOut + TrafficRelay.SessionOut;
            try { settings.Save(); } catch { }
        }

        /// <summary>
        /// Live snapshot for the connect panel; totals include the session counters only while a
        /// session is open, otherwise just the saved base.
        /// </summary>
        private TrafficView BuildTrafficView()
        {
            TrafficView v = TrafficRelay.Snapshot();
            v.TotalIn = trafficBaseIn + (trafficSessionOpen ? v.SessionIn : 0L);
            v.TotalOut = trafficBaseOut + (trafficSessionOpen ? v.SessionOut : 0L);
            return v;
        }

        /// <summary>
        /// Starts frpc with the written config, using the config's folder as working directory, and
        /// arms the fallback online check. A start failure is shown and logged, and false makes
        /// ApplyConn undo the session.
        /// </summary>
        private bool StartTunnel()
        {
            try
            {
                runner.Start(Settings.FrpcExePath, Settings.TomlPath, Path.GetDirectoryName(Settings.TomlPath));
                Log("隧道启动中（frpc 已拉起）");
                ArmOnlineFallback();
                return true;
            }
            catch (Exception ex)
            {
                Msg("frpc 启动失败：" + ex.Message, MsgKind.Bad);
                Log("frpc 启动失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// If frpc is still Starting after 7 s and a join address exists, probes that address over
        /// TCP with a 3000 ms timeout. If it answers, the capsule shows the tunnel online even
        /// without frpc's success line. The state is checked before the probe and again on the UI
        /// thread, since frpc may have moved on meanwhile.
        /// </summary>
        private void ArmOnlineFallback()
        {
            string addr = joinAddr;
            if (addr.Length == 0) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Thread.Sleep(7000);
                if (stopping || closing) return;
                if (runner.State != FrpcState.Starting) return;
                bool reachable = PortalClient.TcpReachable(addr, 3000);
                Ui(delegate
                {
                    if (stopping || closing) return;
                    if (runner.State != FrpcState.Starting) return;
                    if (reachable)
                    {
                        SetCapsule("隧道在线", UiKit.BrSuccessLight, UiKit.BrSuccess, UiKit.BrSuccessDeep, MsgKind.Good);
                        Msg("隧道在线（frpc 没打印日志，已按进房地址连通性确认），朋友可以进了。", MsgKind.Good);
                        Log("frpc 7 秒内没有 start proxy success，但 " + addr + " 已可连通 → 判定在线");
                    }
                    else
                    {
                        Log("frpc 启动 7 秒还没有日志，" + addr + " 也暂时连不通；继续等日志。");
                    }
                });
            });
        }

        /// <summary>
        /// The runner raises this from its own thread; the work is posted to the UI.
        /// </summary>
        private void OnFrpcState(FrpcState s)
        {
            Ui(delegate { ApplyFrpcState(s); });
        }

        /// <summary>
        /// Maps runner states to the header capsule and status text. Failed and Offline open the
        /// log on the connect page. Any other state shows "not connected".
        /// </summary>
        private void ApplyFrpcState(FrpcState s)
        {
            if (s == FrpcState.Starting)
            {
                SetCapsule("连接中…", UiKit.BrWarningLight, UiKit.BrWarning, UiKit.BrWarningDeep, MsgKind.Warn);
            }
            else if (s == FrpcState.Online)
            {
                SetCapsule("隧道在线", UiKit.BrSuccessLight, UiKit.BrSuccess, UiKit.BrSuccessDeep, MsgKind.Good);
                Msg("隧道在线，朋友可以进了。", MsgKind.Good);
                // The pending "launch and open room" fires only on the first Online after it was
                // armed; the version is taken and cleared before launching.
                if (launchAfterTunnel)
                {
                    launchAfterTunnel = false;
                    string v = launchGameVersion;
                    launchGameVersion = "";
                    if (v.Length > 0) BeginLaunchGame(v, "");
                }
            }
            else if (s == FrpcState.Failed)
            {
                launchAfterTunnel = false;
                SetCapsule("启动失败", UiKit.BrErrorLight, UiKit.BrError, UiKit.BrErrorDeep, MsgKind.Bad);
                Msg("隧道启动失败 —— 展开下面的「运行日志」看原因。", MsgKind.Bad);
                ShowLogForTrouble();
            }
            else if (s == FrpcState.Offline)
            {
                launchAfterTunnel = false;
                SetCapsule("隧道离线", UiKit.BrErrorLight, UiKit.BrError, UiKit.BrErrorDeep, MsgKind.Bad);
                ShowLogForTrouble();
            }
            else
            {
                SetCapsule("未连接", UiKit.BrNeutralLight, UiKit.BrTextMuted, UiKit.BrTextSecondary, MsgKind.Info);
            }
        }

        /// <summary>
        /// Makes the log visible for trouble: it expands the log if collapsed and switches to the
        /// connect page, where the log lives.
        /// </summary>
        private void ShowLogForTrouble()
        {
            if (!LogOpen) ToggleLog();
            if (page != NavPage.Connect) SwitchPage(NavPage.Connect);
        }

        /// <summary>
        /// frpc output is time-stamped and written to the log file on the calling thread, then
        /// shown in the UI through Ui.
        /// </summary>
        private void OnFrpcLine(string line)
        {
            string stamped = Stamp(line);
            WriteLogFile(stamped);
            Ui(delegate { AppendLog(stamped); });
        }

        /// <summary>
        /// Replaces any running watch; the timer's first tick comes after 10 s, so one check is
        /// also queued right away and the remaining time appears quickly.
        /// </summary>
        private void StartWatch()
        {
            StopWatch();
            SetRemain("…");
            Timer t = new Timer(delegate { DoWatch(); }, null, WatchIntervalMs, WatchIntervalMs);
            watch = t;
            ThreadPool.QueueUserWorkItem(delegate { DoWatch(); });
        }

        private void StopWatch()
        {
            Timer t = watch;
            watch = null;
            if (t != null) { try { t.Dispose(); } catch { } }
        }

        /// <summary>
        /// Pool-thread check of the connected room. It reads "my rooms" and finds the room by code.
        /// A missing room, an inactive room, or a limited room with no time left disconnects with a
        /// matching reason. Otherwise it posts the newer room data and the remaining-time text.
        /// </summary>
        private void DoWatch()
        {
            if (stopping || closing) return;
            if (Interlocked.CompareExchange(ref watching, 1, 0) != 0) return;
            try
            {
                string code = connectedRoom == null ? "" : connectedRoom.Code;
                if (code.Length == 0 || !PortalClient.Configured) return;
                string tok = settings.Token;
                if (tok.Length == 0) return;

                PortalReply reply = PortalClient.RoomsMine(tok);
                // Network failures and non-401 errors are ignored, so a brief portal outage does
                // not end a working tunnel.
                if (reply.NetworkFail) return;
                if (reply.Is401) { Ui(delegate { SessionExpired("观测房间", reply.Error); }); return; }
                if (!reply.Ok) return;

                System.Collections.Generic.List<RoomInfo> list = PortalParse.Rooms(reply.Body);
                RoomInfo r = null;
                // The loop has no break, so with duplicate codes the last match wins.
                for (int i = 0; i < list.Count; i++) if (list[i].Code == code) r = list[i];
                if (r == null)
                {
                    Ui(delegate { Disconnect("房间已经关了，已自动断开。想接着玩：让管理员再开一间。", true); });
                    return;
                }
                if (!r.IsActive)
                {
                    Ui(delegate { Disconnect("房间已停止或已到期（" + r.StatusText + "），已自动断开。", true); });
                    return;
                }
                // Unlimited rooms skip the time check; others are disconnected once RemainingSec
                // reaches 0 or goes below.
                if (!r.Unlimited && r.RemainingSec <= 0)
                {
                    Ui(delegate { Disconnect("房间时间到了，已自动断开。想继续玩：让管理员续时后再点「连接房间」。", true); });
                    return;
                }

                string human = HumanText.RoomRemaining(r);
                // connectedRoom is replaced on the UI thread with the fresh data, keeping the copy
                // used for invites current.
                Ui(delegate { connectedRoom = r; SetRemain(human); });
            }
            catch (Exception ex)
            {
                Log("观测房间状态出错（剩余时长可能不再更新、到点也不会自动断）：" + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref watching, 0);
            }
        }

        /// <summary>
        /// Stops the watch and frpc, settles traffic and resets the connection fields, the
        /// auto-connect box and the port box. It then shows the reason: as information when quiet,
        /// as success otherwise. stopping is raised for the duration so pool callbacks arriving
        /// meanwhile return early.
        /// </summary>
        private void Disconnect(string reason, bool quiet)
        {
            StopWatch();
            stopping = true;
            autoConn = false;
            busyConnect = false;
            connect.ChkAuto.IsChecked = false;
            try { runner.Stop(); }
            catch (Exception ex) { Log("断开时没能停掉 frpc（隧道可能还开着）：" + ex.Message); }
            EndTrafficSession();
            // The port box is cleared, so the next Connect uses the default 25565 unless the user
            // types another.
            connect.TxtPort.Text = "";
            SetConnectedUi(false);
            SetRemain("—");
            connectedRoom = null;
            joinAddr = "";
            SetCapsule("未连接", UiKit.BrNeutralLight, UiKit.BrTextMuted, UiKit.BrTextSecondary, MsgKind.Info);
            Msg(reason, quiet ? MsgKind.Info : MsgKind.Good);
            RefreshPanels();
            stopping = false;
        }

        /// <summary>
        /// Records the connection flag and redraws the rooms panel, the buttons and the copy
        /// buttons in one step.
        /// </summary>
        private void SetConnectedUi(bool connected)
        {
            connectedUi = connected;
            if (rooms != null) rooms.SetConnecting(connected);
            ApplyBusyUi();
            UpdateCopyButtons();
        }

        /// <summary>
        /// Connect is enabled only when idle, disconnected and with an active room picked in the
        /// connect panel; Disconnect only while connected.
        /// </summary>
        private void ApplyBusyUi()
        {
            if (connect == null) return;
            RoomInfo sel = connect.SelectedRoom();
            connect.BtnConnect.IsEnabled = !connectedUi && !busyConnect && sel != null && sel.IsActive;
            connect.BtnDisconnect.IsEnabled = connectedUi;
            if (home != null) home.SetBusy(busyConnect);
        }

        /// <summary>
        /// The copy buttons on both panels follow whether a join address exists.
        /// </summary>
        private void UpdateCopyButtons()
        {
            bool has = joinAddr != null && joinAddr.Length > 0;
            connect.BtnCopyAddr.IsEnabled = has;
            connect.BtnCopyInvite.IsEnabled = has;
            if (home != null)
            {
                home.SetCopyEnabled(has);
            }
        }

        /// <summary>
        /// Copies the tunnel's join address; the clipboard result decides between success and
        /// "clipboard busy".
        /// </summary>
        private void CopyAddress()
        {
            if (joinAddr.Length == 0) { Msg("还没有进房地址，先连接房间。", MsgKind.Warn); return; }
            if (TrySetClipboard(joinAddr)) Msg("地址已复制，发给朋友就能进。", MsgKind.Good);
            else Msg("复制失败：剪贴板被占用，再试一次。", MsgKind.Bad);
        }

        private void CopyInvite()
        {
            if (joinAddr.Length == 0) { Msg("还没有进房地址，先连接房间。", MsgKind.Warn); return; }
            // The code goes with the address: the connected room's, whatever row is picked now.
            RoomInfo r = connectedRoom ?? CurrentSelection();
            string rc = (r != null && r.Code != null) ? r.Code.Trim() : (selectedCode == null ? "" : selectedCode.Trim());
            StringBuilder sb = new StringBuilder();
            sb.Append("我在【zalmeza】开了一间 MC 房间：");
            if (rc.Length > 0) sb.Append("\r\n房间号：").Append(rc).Append("（装了 MC 联机启动器的朋友：打开【启动】页，把房号填进「启动并进服」，点一下就能进）");
            sb.Append("\r\n进房地址：").Append(joinAddr).Append("（没装启动器也行：游戏里【多人游戏 → 直接连接】粘这个地址）");
            string text = sb.ToString();
            if (TrySetClipboard(text)) Msg("邀请文字已复制，直接粘到群里就行。", MsgKind.Good);
            else Msg("复制失败：剪贴板被占用，再试一次。", MsgKind.Bad);
        }

        /// <summary>
        /// Retries the clipboard up to 8 times, sleeping 150 ms after each failure, about 1.2 s at
        /// most, since another process may briefly hold it. Passing true keeps the text after the
        /// launcher exits.
        /// </summary>
        private static bool TrySetClipboard(string text)
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    Clipboard.SetDataObject(text, true);
                    return true;
                }
                catch { Thread.Sleep(150); }
            }
            return false;
        }

        /// <summary>
        /// Opens the portal's root page in the default browser through the shell; it refuses when
        /// no portal is configured.
        /// </summary>
        private void OpenWebPanel()
        {
            string baseUrl = PortalClient.Base;
            if (baseUrl.Length == 0)
            {
                Msg("这个版本没配门户地址（http://203.0.113.10 没被替换），打不开网页版面板。", MsgKind.Bad);
                return;
            }
            string url = baseUrl + "/";
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                Log("已用系统浏览器打开 " + url);
            }
            catch (Exception ex)
            {
                Msg("打不开浏览器：" + ex.Message + "（地址：" + url + "）", MsgKind.Bad);
            }
        }

        /// <summary>
        /// The log counts as open when its text box is visible.
        /// </summary>
        private bool LogOpen { get { return connect.TxtLog.Visibility == Visibility.Visible; } }

        /// <summary>
        /// Flips the log's visibility and its arrow glyph; opening scrolls to the newest line.
        /// </summary>
        private void ToggleLog()
        {
            bool open = !LogOpen;
            connect.TxtLog.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            connect.LogChevron.Text = open ? "▾" : "▸";
            if (open) connect.TxtLog.ScrollToEnd();
        }

        /// <summary>
        /// Recolours the header capsule when it exists and records the state text and kind for the
        /// home panel, so the state is kept even before the header is built.
        /// </summary>
        private void SetCapsule(string text, Brush bg, Brush dot, Brush fg, MsgKind kind)
        {
            if (capsule != null && capsuleDot != null && capsuleText != null)
            {
                capsule.Background = bg;
                capsuleDot.Fill = dot;
                capsuleText.Text = text;
                capsuleText.Foreground = fg;
            }
            stateText = text;
            lastKind = kind;
            UpdateHomeStatus();
        }

        private void UpdateHomeStatus()
        {
            if (home != null) home.SetState(stateText, lastMsg, lastKind);
        }

        /// <summary>
        /// Status text colour: error, success and warning brushes for Bad, Good and Warn; anything
        /// else uses the secondary text brush.
        /// </summary>
        private static Brush KindBrush(MsgKind kind)
        {
            if (kind == MsgKind.Bad) return UiKit.BrError;
            if (kind == MsgKind.Good) return UiKit.BrSuccessDeep;
            if (kind == MsgKind.Warn) return UiKit.BrWarningDeep;
            return UiKit.BrTextSecondary;
        }

        /// <summary>
        /// One status message: it sets the connect panel's status line and the home status, and
        /// also logs the text, so every Msg appears in the log.
        /// </summary>
        private void Msg(string text, MsgKind kind)
        {
            lastMsg = text;
            lastKind = kind;
            if (connect != null && connect.StatusText != null)
            {
                connect.StatusText.Text = text;
                connect.StatusText.Foreground = KindBrush(kind);
            }
            UpdateHomeStatus();
            Log(text);
        }

        private void SetRemain(string remain)
        {
            if (connect != null) connect.RemainValue.Text = remain;
        }

        /// <summary>
        /// Time-stamps a line, shows it in the UI log and appends it to the log file.
        /// </summary>
        private void Log(string s)
        {
            string line = Stamp(s);
            AppendLog(line);
            WriteLogFile(line);
        }

        /// <summary>
        /// Prefixes local time as [HH:mm:ss]; there is no date, so the log file's order is the only
        /// ordering across days.
        /// </summary>
        private static string Stamp(string s)
        {
            return "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + s;
        }

        /// <summary>
        /// Appends one line to the log file under logFileLock. When the file has grown past 256 KiB
        /// (262144 bytes) it is emptied first, so the file stays small but older history is lost.
        /// The first write failure is shown once in the UI log; later ones are silent.
        /// </summary>
        private void WriteLogFile(string line)
        {
            try
            {
                // frpc and game output arrive on worker threads; one writer at a time.
                lock (logFileLock)
                {
                    FileInfo fi = new FileInfo(Settings.LogPath);
                    if (fi.Exists && fi.Length > 256 * 1024) File.WriteAllText(Settings.LogPath, "", new UTF8Encoding(false));
                    File.AppendAllText(Settings.LogPath, line + "\r\n", new UTF8Encoding(false));
                }
            }
            catch (Exception ex)
            {
                if (!logFileWarned)
                {
                    logFileWarned = true;
                    string hint = "（日志文件写不进去：" + ex.Message + "；下面的日志只在窗口里显示）";
                    Ui(delegate { AppendLog(hint); });
                }
            }
        }

        /// <summary>
        /// Adds a line to the UI log and the home tail. Calls from other threads are re-posted at
        /// Background priority.
        /// </summary>
        private void AppendLog(string line)
        {
            if (!Dispatcher.CheckAccess())
            {
                try { Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate { AppendLog(line); }); }
                catch { }
                return;
            }
            // recent keeps only the newest three lines for the home tail.
            recent.Add(line);
            while (recent.Count > 3) recent.RemoveAt(0);
            if (connect != null && connect.TxtLog != null)
            {
                try
                {
                    // The text box is emptied once it passes 60000 characters, so a long session
                    // does not slow it down.
                    if (connect.TxtLog.Text.Length > 60000) connect.TxtLog.Text = "";
                    connect.TxtLog.AppendText(line + "\r\n");
                    if (LogOpen) connect.TxtLog.ScrollToEnd();
                }
                catch { }
            }
            if (home != null) home.SetLogTail(string.Join("\r\n", recent.ToArray()));
        }

        /// <summary>
        /// The window handle exists from SourceInitialized on, so the tray can be registered here.
        /// </summary>
        private void OnWindowSourceInitialized(object s, EventArgs e)
        {
            InitTray();
        }

        private void OnWindowLoaded(object s, RoutedEventArgs e)
        {
            OnLoaded();
        }

        /// <summary>
        /// Minimising by any route, including the taskbar, goes to the tray when possible.
        /// </summary>
        private void OnWindowStateChanged(object s, EventArgs e)
        {
            if (WindowState == WindowState.Minimized) HideToTray();
        }

        /// <summary>
        /// Dispatcher timer tick; failures are swallowed so the timer keeps running.
        /// </summary>
        private void OnTrafficSaveTick(object s, EventArgs e)
        {
            try { PersistTraffic(); } catch { }
        }

        /// <summary>
        /// Registers the tray icon once the handle exists and logs the outcome. When the handle is
        /// missing or the TrayIcon constructor throws, tray stays null and HideToTray falls back to
        /// a normal minimise.
        /// </summary>
        private void InitTray()
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero)
            {
                Log("托盘不可用：拿不到窗口句柄（最小化会退回任务栏）。");
                return;
            }
            try
            {
                tray = new TrayIcon(hwnd, "MC 联机启动器 · zalmeza —— 双击我显示窗口", delegate { ShowFromTray(); }, delegate { ExitApp(); });
                tray.Note = delegate(string what) { Log(what); };
                bool added = tray.Added;
                Log("托盘图标已注册 ok=" + added + "（NIM_ADD hWnd=" + hwnd + " uID=1" + (added ? "" : "，Win32 错误码 " + tray.LastError) + "）" + (added
                    ? "；双击图标或右键菜单可唤回窗口（Win11 找不到图标就点任务栏的 ^）。"
                    : "；最小化退回任务栏，不藏窗口。"));
            }
            catch (Exception ex)
            {
                tray = null;
                Log("托盘不可用：" + ex.Message + "（最小化退回任务栏，不藏窗口）");
            }
        }

        /// <summary>
        /// Hides the window only when a tray icon was really added; otherwise it minimises, so the
        /// window cannot end up hidden with no way back. The first hide shows a balloon pointing to
        /// the icon.
        /// </summary>
        private void HideToTray()
        {
            if (tray == null || !tray.Added)
            {
                try { WindowState = WindowState.Minimized; } catch { }
                return;
            }
            try { Hide(); } catch { }
            if (!trayTipShown)
            {
                trayTipShown = true;
                tray.ShowBalloon("MC 联机启动器 · zalmeza", "已经缩到托盘，联机不受影响。找不到图标就点任务栏的 ^（溢出区里）。");
            }
        }

        /// <summary>
        /// Restores the window from the tray; tray messages may arrive off the UI thread, so those
        /// calls are re-posted.
        /// </summary>
        public void ShowFromTray()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)delegate { ShowFromTray(); });
                return;
            }
            try
            {
                Show();
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                // Toggling Topmost brings the window above others without leaving it pinned on
                // top.
                Topmost = true;
                Topmost = false;
            }
            catch (Exception ex)
            {
                Log("把窗口叫到前面失败（点了托盘图标可能像没反应）：" + ex.Message);
            }
        }

        /// <summary>
        /// Tray exit marshals to the UI thread and closes, which runs the closing handler.
        /// </summary>
        private void ExitApp()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)delegate { ExitApp(); });
                return;
            }
            Close();
        }

        /// <summary>
        /// Shuts down once: it saves settings, stops both timers and frpc, settles traffic and
        /// removes the tray icon. Each step has its own try, so one failure does not stop the rest.
        /// The close itself is never cancelled.
        /// </summary>
        private void OnClosingHandler(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (closing) return;
            closing = true;
            stopping = true;
            try { SaveSettings(); } catch (Exception ex) { Log("退出时保存设置失败：" + ex.Message); }
            StopWatch();
            StopRoomsAuto();
            try
            {
                runner.Stop();
            }
            catch (Exception ex)
            {
                Log("退出时没能停掉 frpc（隧道可能还在跑，请到任务管理器结束 frpc.exe）：" + ex.Message);
            }
            try { EndTrafficSession(); }
            catch (Exception ex) { Log("退出时结算流量失败：" + ex.Message); }
            try { if (tray != null) tray.Dispose(); } catch { }
        }

        /// <summary>
        /// Copies the check boxes into settings and writes them. Auto-connect is kept only together
        /// with "remember login". Unticking auto-login deletes the saved password.
        /// </summary>
        private void SaveSettings()
        {
            settings.RememberLogin = (connect.ChkRemember.IsChecked == true);
            settings.AutoConnect = (connect.ChkAuto.IsChecked == true) && settings.RememberLogin;
            if (connect.ChkAutoLogin.IsChecked != true && settings.AutoLogin)
            {
                settings.ClearAutoPassword();
                Log("已关闭自动登录，本机保存的密码已删除。");
            }
            // Without "remember login" the file is written with no session, then the token and its
            // expiry are put back in memory.
            if (!settings.RememberLogin && settings.HasToken())
            {
                string tok = settings.Token;
                string exp = settings.TokenExp;
                settings.ClearSession();
                settings.Save();
                settings.Token = tok;       // 本次运行内能退出登录，退出即清
                settings.TokenExp = exp;
            }
            else
            {
                settings.Save();
            }
        }

        /// <summary>
        /// Runs a delegate on the UI thread: inline when already there, otherwise queued with
        /// BeginInvoke, so callers never wait. Any exception from the inline call, or from queueing
        /// during shutdown, is swallowed.
        /// </summary>
        private void Ui(Action a)
        {
            try
            {
                if (Dispatcher.CheckAccess()) a();
                else Dispatcher.BeginInvoke(a);
            }
            catch { }
        }
    }

    public partial class MainWindow
    {
        /// <summary>
        /// Launches the picked version without joining a server. It falls back to the last launched
        /// version, and sends the user to the versions page when none exists or
        /// McInstaller.IsComplete says files are missing.
        /// </summary>
        private void OnLaunchRequested()
        {
            string version = launch == null ? "" : launch.SelectedVersion;
            if (version == null || version.Length == 0) version = settings.McLastVersion;
            if (version == null || version.Length == 0)
            {
                Msg("还没装任何版本：先去「版本 / 下载」装一个原版。", MsgKind.Warn);
                SwitchPage(NavPage.Versions);
                return;
            }
            McPaths paths = McPaths.Create();
            if (!McInstaller.IsComplete(paths, version))
            {
                Msg("版本 " + version + " 文件不完整：去「版本 / 下载」点【重装】。", MsgKind.Warn);
                SwitchPage(NavPage.Versions);
                return;
            }
            BeginLaunchGame(version, "");
        }

        /// <summary>
        /// Starts the game and joins a server given either as host:port or as a room code. Address
        /// syntax is tested first; a room code is looked up on the portal for its address. The same
        /// version checks as a plain launch apply.
        /// </summary>
        private void OnJoinRequested(string input)
        {
            string raw = input == null ? "" : input.Trim();
            if (raw.Length == 0) { Msg("进房地址 / 房间号是空的。", MsgKind.Warn); return; }
            bool looksAddr = LooksLikeServerAddr(raw);
            bool looksCode = !looksAddr && LooksLikeRoomCode(raw);
            if (!looksAddr && !looksCode)
            {
                string msg = "填进房地址（主机:端口，例如 node-1.example:27750）或者房间号（形如 ABCD-123456）。";
                Msg(msg, MsgKind.Warn);
                if (launch != null) launch.SetStatus(msg, MsgKind.Warn);
                return;
            }
            string version = launch == null ? "" : launch.SelectedVersion;
            if (version == null || version.Length == 0) version = settings.McLastVersion;
            if (version == null || version.Length == 0)
            {
                Msg("还没装任何版本：先去「版本 / 下载」装一个，再启动并进服。", MsgKind.Warn);
                SwitchPage(NavPage.Versions);
                return;
            }
            McPaths paths = McPaths.Create();
            if (!McInstaller.IsComplete(paths, version))
            {
                Msg("版本 " + version + " 文件不完整：去「版本 / 下载」重装后再进服。", MsgKind.Warn);
                SwitchPage(NavPage.Versions);
                return;
            }
            if (looksAddr) BeginLaunchGame(version, raw);
            else ResolveRoomCodeAndLaunch(raw, version);
        }

        /// <summary>
        /// Accepts exactly 11 characters: four ASCII letters, a '-', then six letters or digits.
        /// Example: "ABCD-123456" passes; "AB1D-123456" fails at index 2 and "ABCD123456" fails on
        /// length.
        /// </summary>
        private static bool LooksLikeRoomCode(string s)
        {
            if (s == null) return false;
            string t = s.Trim();
            if (t.Length != 11) return false;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (i == 4) { if (c != '-') return false; continue; }
                bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (i > 4 && c >= '0' && c <= '9');
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up the room code on the portal on a pool thread. It reads room.joinAddr from the
        /// reply, checks it has address syntax and launches with it. Every failure becomes one
        /// message shown in both status areas.
        /// </summary>
        private void ResolveRoomCodeAndLaunch(string code, string version)
        {
            if (launch != null) launch.SetStatus("正在查房间 " + code + " 的进服地址…", MsgKind.Info);
            Msg("正在查房间 " + code + " …", MsgKind.Info);
            string c = code;
            string v = version;
            ThreadPool.QueueUserWorkItem(delegate
            {
                PortalReply r = null;
                string fail = "";
                string addr = "";
                try
                {
                    r = PortalClient.RoomsJoin(c);
                }
                catch (Exception ex)
                {
                    fail = "查房间失败：" + ex.Message;
                }
                if (fail.Length == 0)
                {
                    if (r == null) fail = "查房间失败：门户没有返回内容";
                    else if (r.NetworkFail) fail = "连不上门户：" + r.Error;
                    else if (!r.Ok) fail = (r.Error.Length > 0 ? r.Error : ("查房间失败（HTTP " + r.Status + "）"));
                    else
                    {
                        // The address must pass LooksLikeServerAddr, so a malformed portal reply
                        // never reaches the game's quick-join argument.
                        JsonValue root = McJson.Parse(r.Body);
                        JsonValue room = root == null ? null : root.Get("room");
                        addr = room == null ? "" : room.OptString("joinAddr").Trim();
                        if (addr.Length == 0) fail = "门户返回的房间信息里没有进服地址。";
                        else if (!LooksLikeServerAddr(addr)) fail = "门户返回的进服地址不合法：" + addr;
                    }
                }
                if (fail.Length > 0)
                {
                    Ui(delegate
                    {
                        Msg(fail, MsgKind.Bad);
                        if (launch != null) launch.SetStatus(fail, MsgKind.Bad);
                    });
                    return;
                }
                Ui(delegate
                {
                    Msg("房间 " + c + " 在，进服地址 " + addr + "，正在启动…", MsgKind.Good);
                    if (launch != null) launch.SetStatus("房间 " + c + " → " + addr + "，正在启动并进服…", MsgKind.Good);
                });
                // Called on the pool thread; BeginLaunchGame posts its own UI changes through Ui.
                BeginLaunchGame(v, addr);
            });
        }

        /// <summary>
        /// Checks host:port syntax: at most 128 characters, split at the last ':', port 1–65535,
        /// host limited to letters, digits and . - _ [ ] :. Example: "node-1.example:27750" passes,
        /// "[::1]:25565" passes with host "[::1]", and ":25565" or "host:" fail the colon position
        /// check.
        /// </summary>
        private static bool LooksLikeServerAddr(string s)
        {
            if (s == null) return false;
            string t = s.Trim();
            if (t.Length == 0 || t.Length > 128) return false;
            int colon = t.LastIndexOf(':');
            if (colon <= 0 || colon >= t.Length - 1) return false;
            string host = t.Substring(0, colon);
            string portText = t.Substring(colon + 1);
            int port;
            if (!int.TryParse(portText, out port) || port < 1 || port > 65535) return false;
            for (int i = 0; i < host.Length; i++)
            {
                char ch = host[i];
                bool ok = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')
                          || ch == '.' || ch == '-' || ch == '_' || ch == '[' || ch == ']' || ch == ':';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// True when the version JSON accepts --quickPlayMultiplayer. Without it, joining falls
        /// back to a servers.dat entry. A loader version declares its game arguments in its
        /// parent, so the merged version is read; if the merge fails, the version's own JSON.
        /// </summary>
        private static bool HasQuickPlayMultiplayerArg(McPaths paths, McVersionDetail d)
        {
            string err;
            McResolvedVersion merged = McInherit.Resolve(paths, d, out err);
            if (merged != null) d = merged.Detail;
            if (d == null || d.GameArgs == null) return false;
            for (int i = 0; i < d.GameArgs.Count; i++)
            {
                McArgItem item = d.GameArgs[i];
                if (item == null || item.Values == null) continue;
                for (int k = 0; k < item.Values.Count; k++)
                {
                    if (string.Equals(item.Values[k], "--quickPlayMultiplayer", StringComparison.Ordinal))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// "Launch and open room": needs a login and a room code, from the current selection or the
        /// stored pick, plus a complete installed version. When already connected the game starts
        /// now; otherwise the launch is parked until the tunnel reports Online, and Connect is
        /// started.
        /// </summary>
        private void OnLaunchRoomRequested()
        {
            if (user == null)
            {
                Msg("先登录再开房：启动并开房需要 QQ 登录才能开隧道。", MsgKind.Warn);
                if (launch != null) launch.SetStatus("先登录，再点【启动并开房】。", MsgKind.Warn);
                SwitchPage(NavPage.Connect);
                return;
            }
            RoomInfo sel = CurrentSelection();
            string code = (sel != null && sel.Code != null && sel.Code.Length > 0) ? sel.Code : selectedCode;
            if (code == null || code.Length == 0)
            {
                Msg("还没有可用的房间：先去「我的房间」开一间（或选一间已开的房），再回来点【启动并开房】。", MsgKind.Warn);
                if (launch != null) launch.SetStatus("还没有可用房间：去「我的房间」开房。", MsgKind.Warn);
                SwitchPage(NavPage.Rooms);
                return;
            }
            string version = launch == null ? "" : launch.SelectedVersion;
            if (version == null || version.Length == 0) version = settings.McLastVersion;
            if (version == null || version.Length == 0)
            {
                Msg("还没装任何版本：先去「版本 / 下载」装一个原版。", MsgKind.Warn);
                SwitchPage(NavPage.Versions);
                return;
            }
            McPaths paths = McPaths.Create();
            if (!McInstaller.IsComplete(paths, version))
            {
                Msg("版本 " + version + " 文件不完整：去「版本 / 下载」重装。", MsgKind.Warn);
                SwitchPage(NavPage.Versions);
                return;
            }
            SelectRoom(code);
            if (connectedUi)
            {
                BeginLaunchGame(version, "");
            }
            else
            {
                // The version is parked with the flag; ApplyFrpcState reads and clears both.
                launchAfterTunnel = true;
                launchGameVersion = version;
                if (launch != null) launch.SetStatus("正在起隧道…在线后自动启动 " + version + "。", MsgKind.Info);
                Msg("正在起隧道，隧道在线后自动启动 " + version + "。", MsgKind.Info);
                Connect();
            }
        }

        /// <summary>
        /// Launches an installed version in offline mode, optionally joining quickJoin. Settings
        /// are read on the calling thread and the work runs on a pool thread. When the version's
        /// JSON has no quick-play argument, the target is written into servers.dat instead. The UI
        /// learns about start, failure and exit through Ui.
        /// </summary>
        private void BeginLaunchGame(string id, string quickJoin)
        {
            McPaths paths = McPaths.Create();
            paths.EnsureBaseDirs();
            string player = settings.McPlayerName;
            // A blank player name becomes "Player"; a memory setting of 0 or less uses McSystem's
            // suggestion.
            if (player == null || player.Trim().Length == 0) player = "Player";
            int mem = settings.McMemoryMb;
            if (mem <= 0) mem = McSystem.SuggestMemoryMb();

            Ui(delegate
            {
                if (launch != null) launch.SetBusy(true);
                if (launch != null) launch.SetStatus("正在准备启动 " + id + "…", MsgKind.Info);
            });

            string installId = id;
            string joinServer = quickJoin;
            int memory = mem;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = "";
                McVersionDetail detail = McInstaller.LoadInstalledDetail(paths, installId, out err);
                if (detail == null)
                {
                    Ui(delegate
                    {
                        if (launch != null) launch.SetBusy(false);
                        string msg = "读不到版本 " + installId + " 的 JSON：" + (err.Length > 0 ? err : "文件缺失");
                        Msg(msg, MsgKind.Bad);
                        if (launch != null) launch.SetStatus(msg, MsgKind.Bad);
                    });
                    return;
                }
                string baseId = detail.Id;
                if (detail.InheritsFrom != null && detail.InheritsFrom.Trim().Length > 0)
                {
                    if (launch != null)
                    {
                        Ui(delegate { launch.SetStatus("加载器版本 " + baseId + "：正在合并父版本 " + detail.InheritsFrom + " …", MsgKind.Info); });
                    }
                }

                // Offline identity: a UUID derived from the player name, access token "0" and user
                // type "legacy".
                McLaunchOptions opt = new McLaunchOptions();
                opt.PlayerName = player;
                opt.Uuid = McLauncher.GenerateOfflineUuid(player);
                opt.AccessToken = "0";
                opt.UserType = "legacy";
                opt.MemoryMb = memory;
                opt.JvmArgs = (settings.McJvmArgs == null ? "" : settings.McJvmArgs);
                opt.JavaPath = (settings.McJavaPath == null ? "" : settings.McJavaPath);
                opt.GameDir = paths.GameDirOf(installId, settings.McIsolate);
                string joinTarget = (joinServer == null) ? "" : joinServer.Trim();
                bool legacyServersDat = false;
                // Versions that cannot quick-join get a servers.dat entry named "MC联机房间" instead.
                // A write failure is only logged, and the target then falls through to
                // QuickJoinServer.
                if (joinTarget.Length > 0 && !HasQuickPlayMultiplayerArg(paths, detail))
                {
                    try
                    {
                        McUtil.EnsureDir(opt.GameDir);
                        McServersDat.AddOrUpdate(Path.Combine(opt.GameDir, "servers.dat"), "MC联机房间", joinTarget);
                        legacyServersDat = true;
                    }
                    catch (Exception ex)
                    {
                        WriteLogFile(Stamp("[mc] 写 servers.dat 失败（不影响启动）：" + ex.Message));
                    }
                }
                // A target written to servers.dat is not also passed as quick-join.
                opt.QuickJoinServer = legacyServersDat ? "" : joinTarget;
                opt.VersionType = (detail.Type != null && detail.Type.Length != 0) ? detail.Type : "release";
                opt.LauncherVersion = "3.8.4";

                Process p = null;
                try
                {
                    p = McLauncher.Start(paths, detail, opt,
                        delegate(string line) { WriteLogFile(Stamp("[mc] " + line)); },
                        delegate(int code)
                        {
                            int stillAlive = 0;
                            try { stillAlive = GameJob.CountByBrand(); }
                            catch { }
                            Ui(delegate
                            {
                                if (launch != null) launch.SetBusy(false);
                                if (code == 0)
                                {
                                    if (launch != null) launch.SetRunning(false);
                                    Msg("游戏已退出。", MsgKind.Info);
                                }
                                else if (stillAlive > 0)
                                {
                                    if (launch != null) launch.SetRunning(true);
                                    if (launch != null) launch.SetStatus("游戏仍在运行（后台进程 " + stillAlive + " 个）—— 点【停止游戏】可真正关掉。", MsgKind.Warn);
                                    Msg("日志里的进程退出了，但游戏窗口还在（后台进程 " + stillAlive + " 个）。点【停止游戏】可以真正关掉。", MsgKind.Warn);
                                }
                                else
                                {
                                    if (launch != null) launch.SetRunning(false);
                                    Msg("游戏异常退出（exit=" + code + "）：去 设置 → 打开日志目录 看最新日志；如果日志里是缺文件/资源（NoSuchFile、Failed to locate library），去版本页点【重装】补齐。", MsgKind.Bad);
                                }
                            });
                            // Cleared on the callback's thread when the process exits.
                            gameProcess = null;
                        }, out err);
                }
                catch (Exception ex)
                {
                    p = null;
                    err = ex.Message;
                }

                // A null process, or an exception while starting, ends the busy state and shows
                // err or "unknown reason".
                if (p == null)
                {
                    Ui(delegate
                    {
                        if (launch != null) launch.SetBusy(false);
                        if (launch != null) launch.SetRunning(false);
                        string msg = "启动失败：" + (err.Length > 0 ? err : "未知原因");
                        Msg(msg, MsgKind.Bad);
                        if (launch != null) launch.SetStatus(msg, MsgKind.Bad);
                    });
                    return;
                }

                // Set on the pool thread; StopGame copies these two before killing.
                gameProcess = p;
                gameStartedAt = DateTime.Now;
                Ui(delegate
                {
                    if (launch != null) launch.SetBusy(false);
                    if (launch != null) launch.SetRunning(true);
                    string runMsg;
                    if (legacyServersDat)
                        runMsg = "游戏已启动（离线 · " + player + "）。已把服务器写进「多人游戏」：进去点「MC联机房间」就能进服（" + joinTarget + "）。";
                    else if (joinTarget.Length > 0)
                        runMsg = "游戏已启动（离线 · " + player + "），正在进入 " + joinTarget + " …";
                    else
                        runMsg = "游戏已启动（离线模式 · " + player + "）。进存档后按 Esc → 对局域网开放 → 端口 25565，朋友就能进了。";
                    if (launch != null) launch.SetStatus(runMsg, MsgKind.Good);
                    Msg("游戏已启动：" + installId + "（PID " + p.Id + "）。", MsgKind.Good);
                    // The version is remembered only after a successful start, and becomes the
                    // default for later launches.
                    settings.McLastVersion = installId;
                    settings.Save();
                    RefreshLaunchPage();
                });
            });
        }

        /// <summary>
        /// Ends the game on a pool thread in three steps: GameJob.Terminate; killing the launched
        /// process if its StartTime is within 3 s of the recorded start; then GameJob.KillByBrand
        /// for any rest. It then waits for the process count to reach zero. The UI shows "ended",
        /// "nothing running" or the leftover count.
        /// </summary>
        private void StopGame()
        {
            Process p = gameProcess;
            DateTime startedAt = gameStartedAt;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = "";
                bool nothing = false;
                int killed = 0;
                try
                {
                    if (GameJob.Terminate()) killed++;
                    if (p != null)
                    {
                        try
                        {
                            if (!p.HasExited)
                            {
                                DateTime st;
                                try { st = p.StartTime; } catch (Exception) { st = DateTime.MinValue; }
                                // Example: recorded 12:00:00 and the process reports 12:00:01.5, a
                                // 1.5 s difference, so it is killed; a reused PID started minutes
                                // later is left alone.
                                bool same = (st != DateTime.MinValue) && Math.Abs((st - startedAt).TotalSeconds) < 3;
                                if (same)
                                {
                                    p.Kill();
                                    killed++;
                                }
                            }
                        }
                        catch { }
                    }
                    int left = GameJob.KillByBrand();
                    if (left > 0) killed += left;

                    try
                    {
                        // Polls every 200 ms for up to 6 s before the final count.
                        DateTime deadline = DateTime.Now.AddSeconds(6);
                        while (DateTime.Now < deadline && GameJob.CountByBrand() > 0)
                            Thread.Sleep(200);
                    }
                    catch { }
                    int alive = GameJob.CountByBrand();
                    // Processes still alive count as an error; zero kills with nothing alive means
                    // nothing was running.
                    if (alive > 0)
                        err = "还有 " + alive + " 个游戏进程没关掉（可能被系统占用，稍后再点一次，或去任务管理器结束 javaw.exe）";
                    else if (killed == 0)
                        nothing = true;
                }
                catch (Exception ex) { err = ex.Message; }
                Ui(delegate
                {
                    if (launch != null) launch.SetRunning(false);
                    if (err.Length == 0 && !nothing)
                    {
                        gameProcess = null;
                        if (launch != null) launch.SetStatus("游戏已结束。", MsgKind.Info);
                        Msg("游戏已结束。", MsgKind.Info);
                    }
                    else if (nothing)
                    {
                        gameProcess = null;
                        if (launch != null) launch.SetStatus("没有正在运行的游戏（可能已经退出）。", MsgKind.Info);
                        Msg("没有正在运行的游戏（可能已经退出）。", MsgKind.Info);
                    }
                    else
                    {
                        gameProcess = null;
                        if (launch != null) launch.SetStatus("没能结束游戏：" + err, MsgKind.Warn);
                        Msg("没能结束游戏：" + err, MsgKind.Warn);
                    }
                });
            });
        }

        /// <summary>
        /// Fetches the official manifest and scans installed versions on a pool thread; a second
        /// call while loading returns at once. A failed or empty manifest keeps the previous data
        /// and shows the error; success stores both and refreshes the launch page.
        /// </summary>
        private void RefreshVersions(bool manual)
        {
            if (versionsLoading) return;
            versionsLoading = true;
            if (versions != null) versions.SetBusy(true);
            if (manual && versions != null) versions.SetMessage("正在从官方清单拉取版本列表…", MsgKind.Info);
            ThreadPool.QueueUserWorkItem(delegate
            {
                McManifest m = null;
                System.Collections.Generic.List<McInstalledVersion> installed = new System.Collections.Generic.List<McInstalledVersion>();
                string err = "";
                try
                {
                    McPaths paths = McPaths.Create();
                    paths.EnsureBaseDirs();
                    m = McInstaller.FetchManifest(null, out err);
                    installed = McInstaller.ScanInstalled(paths);
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                }
                Ui(delegate
                {
                    versionsLoading = false;
                    if (versions != null) versions.SetBusy(false);
                    if (m == null || m.Versions.Count == 0)
                    {
                        if (versions != null) versions.SetMessage("拉取版本清单失败：" + (err.Length > 0 ? err : "清单为空"), MsgKind.Bad);
                        return;
                    }
                    mcManifest = m;
                    mcInstalled = installed;
                    if (versions != null)
                        versions.SetManifest(m, installed,
                            "官方清单共 " + m.Versions.Count + " 个版本，本机已安装 " + installed.Count + " 个。", MsgKind.Info);
                    RefreshLaunchPage();
                });
            });
        }

        /// <summary>
        /// Installs a vanilla version from the manifest, one install at a time. It looks the id up
        /// in the manifest, fetches its details and installs with the configured concurrency and a
        /// cancel token. Progress is mirrored to the versions and launch pages. Success remembers
        /// the id as last version and rescans.
        /// </summary>
        private void StartInstall(string id)
        {
            if (installBusy) { Msg("已有版本正在安装，等它装完再装下一个。", MsgKind.Warn); return; }
            if (mcManifest == null) { Msg("版本清单还没拉到，先点【刷新列表】。", MsgKind.Warn); return; }
            McVersionSummary summary = null;
            for (int i = 0; i < mcManifest.Versions.Count; i++)
            {
                if (mcManifest.Versions[i].Id == id) { summary = mcManifest.Versions[i]; break; }
            }
            if (summary == null) { Msg("清单里没有版本 " + id + "。", MsgKind.Warn); return; }
            installBusy = true;
            installingId = id;
            if (versions != null) versions.SetBusy(true);
            if (versions != null) versions.SetMessage("正在准备安装 " + id + " …", MsgKind.Info);
            installCancel = new McCanceller();
            McCanceller cancel = installCancel;
            // Progress events come from installer threads; each one is posted to both panels.
            McProgressHandler onProgress = delegate(McProgress p)
            {
                Ui(delegate
                {
                    if (versions != null) versions.SetProgress(p);
                    if (launch != null) launch.SetProgress(p);
                });
            };
            ThreadPool.QueueUserWorkItem(delegate
            {
                McPaths paths = null;
                McVersionDetail detail = null;
                string err = "";
                bool ok = false;
                try
                {
                    paths = McPaths.Create();
                    paths.EnsureBaseDirs();
                    detail = McInstaller.FetchDetail(summary, paths, onProgress, out err);
                    if (detail != null)
                        ok = McInstaller.Install(paths, detail, settings.McConcurrency, onProgress, cancel, out err);
                }
                catch (Exception ex)
                {
                    ok = false;
                    err = ex.Message;
                }
                Ui(delegate
                {
                    // The busy state and cancel token are reset on the UI thread whatever the
                    // outcome.
                    installBusy = false;
                    installCancel = null;
                    installingId = "";
                    if (versions != null) versions.SetBusy(false);
                    if (ok)
                    {
                        settings.McLastVersion = id;
                        settings.Save();
                        if (versions != null) versions.SetMessage("安装完成：" + id + "。可以去「启动」页开始游戏了。", MsgKind.Good);
                        Msg("版本 " + id + " 已装好。", MsgKind.Good);
                        RefreshVersions(false);
                    }
                    else
                    {
                        string msg = "安装失败：" + (err.Length > 0 ? err : "未知原因");
                        if (versions != null) versions.SetMessage(msg, MsgKind.Bad);
                        Msg(msg, MsgKind.Bad);
                    }
                });
            });
        }

        /// <summary>
        /// Installs Forge for a game version: find the Forge version, download its installer, then
        /// run it with a detected Java and send its output to the log file. It shares installBusy
        /// with other installs but has no cancel token. On success it picks the installed folder as
        /// last version when found.
        /// </summary>
        private void InstallForge(string mcVersion)
        {
            if (versions == null) return;
            if (installBusy) { versions.SetFabricMessage("正在装别的版本/加载器，先等它结束。", MsgKind.Warn); return; }
            string mc = mcVersion == null ? "" : mcVersion.Trim();
            if (mc.Length == 0) return;
            installBusy = true;
            installingId = "";
            versions.SetBusy(true);
            versions.SetFabricMessage("正在查 Forge 版本（" + mc + "）…", MsgKind.Info);
            ThreadPool.QueueUserWorkItem(delegate
            {
                McPaths paths = null;
                string err = "";
                bool ok = false;
                string forgeVer = "";
                try
                {
                    paths = McPaths.Create();
                    paths.EnsureBaseDirs();
                    forgeVer = McLoader.FetchForgeVersion(mc, out err);
                    if (forgeVer.Length > 0)
                    {
                        Ui(delegate
                        {
                            if (versions != null) versions.SetFabricMessage("正在下载 Forge " + forgeVer + " 安装器（带 sha1 校验）…", MsgKind.Info);
                        });
                        string installerPath = McLoader.DownloadForgeInstaller(forgeVer, paths, out err);
                        if (installerPath.Length > 0)
                        {
                            // Forge's installer is a Java program; with no usable java.exe the
                            // install stops with a hint instead of running.
                            string java = FindInstallerJava(paths);
                            if (java.Length == 0)
                            {
                                err = "找不到可用的 Java 来跑 Forge 安装器：去设置里指定，或装一个 Java 17/21。";
                            }
                            else
                            {
                                Ui(delegate
                                {
                                    if (versions != null) versions.SetFabricMessage("正在运行 Forge 安装器（要几十秒到几分钟，详情见 启动器日志）…", MsgKind.Info);
                                });
                                ok = McLoader.RunForgeInstaller(java, paths.GameDir, installerPath,
                                    delegate(string line) { WriteLogFile(Stamp("[forge-installer] " + line)); }, out err);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ok = false;
                    err = ex.Message;
                }
                Ui(delegate
                {
                    installBusy = false;
                    installCancel = null;
                    if (versions != null) versions.SetBusy(false);
                    if (ok)
                    {
                        // The installed id is read from the versions folder, since the installer
                        // picks the folder name.
                        string id = FindForgeVersionId(mc);
                        string hint = id.Length > 0 ? ("Forge 装好了：" + id + "。回「启动」页选它启动。") : ("Forge " + forgeVer + " 安装器跑完了，刷新版本列表看看。");
                        if (versions != null) versions.SetFabricMessage(hint, MsgKind.Good);
                        Msg(hint, MsgKind.Good);
                        if (id.Length > 0)
                        {
                            settings.McLastVersion = id;
                            settings.Save();
                        }
                        RefreshVersions(false);
                    }
                    else
                    {
                        string msg = "安装 Forge 失败：" + (err.Length > 0 ? err : "未知原因");
                        if (versions != null) versions.SetFabricMessage(msg, MsgKind.Bad);
                        Msg(msg, MsgKind.Bad);
                    }
                });
            });
        }

        /// <summary>
        /// Same flow as Forge, for NeoForge; the resulting id is the folder "neoforge-" + the
        /// installed version.
        /// </summary>
        private void InstallNeoForge(string mcVersion)
        {
            if (versions == null) return;
            if (installBusy) { versions.SetFabricMessage("正在装别的版本/加载器，先等它结束。", MsgKind.Warn); return; }
            string mc = mcVersion == null ? "" : mcVersion.Trim();
            if (mc.Length == 0) return;
            installBusy = true;
            installingId = "";
            versions.SetBusy(true);
            versions.SetFabricMessage("正在查 NeoForge 版本（" + mc + "）…", MsgKind.Info);
            ThreadPool.QueueUserWorkItem(delegate
            {
                McPaths paths = null;
                string err = "";
                bool ok = false;
                string nfVer = "";
                try
                {
                    paths = McPaths.Create();
                    paths.EnsureBaseDirs();
                    McLoader.NeoForgeBuild build = McLoader.FetchNeoForgeBuild(mc, out err);
                    if (build != null)
                    {
                        nfVer = build.Version;
                        Ui(delegate
                        {
                            if (versions != null) versions.SetFabricMessage("正在下载 NeoForge " + nfVer + " 安装器…", MsgKind.Info);
                        });
                        string installerPath = McLoader.DownloadNeoForgeInstaller(build, paths, out err);
                        if (installerPath.Length > 0)
                        {
                            string java = FindInstallerJava(paths);
                            if (java.Length == 0)
                            {
                                err = "找不到可用的 Java 来跑 NeoForge 安装器：去设置里指定，或装一个 Java 21。";
                            }
                            else
                            {
                                Ui(delegate
                                {
                                    if (versions != null) versions.SetFabricMessage("正在运行 NeoForge 安装器（要几十秒到几分钟，详情见 启动器日志）…", MsgKind.Info);
                                });
                                ok = McLoader.RunNeoForgeInstaller(java, paths.GameDir, installerPath,
                                    delegate(string line) { WriteLogFile(Stamp("[neoforge-installer] " + line)); }, out err);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ok = false;
                    err = ex.Message;
                }
                Ui(delegate
                {
                    installBusy = false;
                    installCancel = null;
                    if (versions != null) versions.SetBusy(false);
                    if (ok)
                    {
                        // The id counts only if its version JSON exists; otherwise the user is
                        // asked to refresh.
                        string id = File.Exists(paths.VersionJson("neoforge-" + nfVer)) ? "neoforge-" + nfVer : "";
                        string hint = id.Length > 0 ? ("NeoForge 装好了：" + id + "。回「启动」页选它启动。") : ("NeoForge " + nfVer + " 安装器跑完了，刷新版本列表看看。");
                        if (versions != null) versions.SetFabricMessage(hint, MsgKind.Good);
                        Msg(hint, MsgKind.Good);
                        if (id.Length > 0)
                        {
                            settings.McLastVersion = id;
                            settings.Save();
                        }
                        RefreshVersions(false);
                    }
                    else
                    {
                        string msg = "安装 NeoForge 失败：" + (err.Length > 0 ? err : "未知原因");
                        if (versions != null) versions.SetFabricMessage(msg, MsgKind.Bad);
                        Msg(msg, MsgKind.Bad);
                    }
                });
            });
        }

        /// <summary>
        /// Downloads the OptiFine installer and opens it for the user, since it needs a click to
        /// install. Success here means the installer window opened, not that the install finished;
        /// the hint tells which game folder to choose.
        /// </summary>
        private void InstallOptiFine(string mcVersion)
        {
            if (versions == null) return;
            if (installBusy) { versions.SetFabricMessage("正在装别的版本/加载器，先等它结束。", MsgKind.Warn); return; }
            string mc = mcVersion == null ? "" : mcVersion.Trim();
            if (mc.Length == 0) return;
            installBusy = true;
            installingId = "";
            versions.SetBusy(true);
            versions.SetFabricMessage("正在查高清修复版本（" + mc + "）…", MsgKind.Info);
            ThreadPool.QueueUserWorkItem(delegate
            {
                McPaths paths = null;
                string err = "";
                bool ok = false;
                string buildName = "";
                string gameDir = "";
                try
                {
                    paths = McPaths.Create();
                    paths.EnsureBaseDirs();
                    gameDir = paths.GameDir;
                    McLoader.OptiFineBuild build = McLoader.FetchOptiFineBuild(mc, out err);
                    if (build != null)
                    {
                        buildName = build.Display;
                        Ui(delegate
                        {
                            if (versions != null) versions.SetFabricMessage("正在下载 " + buildName + " 安装器…", MsgKind.Info);
                        });
                        string jarPath = McLoader.DownloadOptiFineInstaller(build, paths, out err);
                        if (jarPath.Length > 0)
                        {
                            // The GUI installer gets javaw.exe when one sits next to the chosen
                            // java.exe, so no console window opens.
                            string java = AsJavawExe(FindInstallerJava(paths));
                            ok = McLoader.LaunchOptiFineInstaller(java, paths.GameDir, jarPath, out err);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ok = false;
                    err = ex.Message;
                }
                Ui(delegate
                {
                    installBusy = false;
                    installCancel = null;
                    if (versions != null) versions.SetBusy(false);
                    if (ok)
                    {
                        string hint = "已打开 " + buildName + " 安装器：在它窗口里点【Install】，装完回来点【刷新】。安装器的游戏目录应该是 " + gameDir + "（如果它显示的不是这里，先改成这个目录再点 Install）。官方安装器没有静默安装参数，所以这一步必须你点一下。";
                        if (versions != null) versions.SetFabricMessage(hint, MsgKind.Good);
                        Msg("高清修复安装器已打开，点 Install 完成安装。", MsgKind.Good);
                        Log("高清修复：安装器已打开（" + buildName + "），等用户在窗口里点 Install");
                    }
                    else
                    {
                        string msg = "安装高清修复失败：" + (err.Length > 0 ? err : "未知原因");
                        if (versions != null) versions.SetFabricMessage(msg, MsgKind.Bad);
                        Msg(msg, MsgKind.Bad);
                    }
                });
            });
        }

        /// <summary>
        /// Chooses a java.exe for loader installers. A manual path from settings (trimmed, quotes
        /// removed) comes first if the file exists. Otherwise the detected list is tried for Java
        /// 21, then 17, then its first entry. "" means none found.
        /// </summary>
        private string FindInstallerJava(McPaths paths)
        {
            string manual = settings.McJavaPath == null ? "" : settings.McJavaPath.Trim().Trim('"');
            if (manual.Length > 0)
            {
                string exe = AsJavaExe(manual);
                if (exe.Length > 0) return exe;
            }
            System.Collections.Generic.List<McJavaInfo> list;
            try { list = DetectedJava(false); }
            catch { list = new System.Collections.Generic.List<McJavaInfo>(); }
            string pick = McJava.Pick(list, 21);
            if (pick.Length == 0) pick = McJava.Pick(list, 17);
            if (pick.Length == 0 && list.Count > 0 && list[0] != null) pick = list[0].Path;
            return AsJavaExe(pick);
        }

        /// <summary>
        /// Maps a path to an existing java.exe: a javaw.exe is swapped for its java.exe sibling
        /// when present. Example: "C:\jdk\bin\javaw.exe" becomes "C:\jdk\bin\java.exe" if that
        /// exists. A missing file gives "".
        /// </summary>
        private static string AsJavaExe(string path)
        {
            if (path == null) return "";
            string t = path.Trim();
            if (t.Length == 0) return "";
            string name = System.IO.Path.GetFileName(t);
            if (string.Equals(name, "javaw.exe", StringComparison.OrdinalIgnoreCase))
            {
                string sib = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(t), "java.exe");
                if (System.IO.File.Exists(sib)) return sib;
            }
            return System.IO.File.Exists(t) ? t : "";
        }

        /// <summary>
        /// Reverse of AsJavaExe: prefers the javaw.exe sibling of a java.exe, and returns "" for a
        /// missing file.
        /// </summary>
        private static string AsJavawExe(string path)
        {
            if (path == null) return "";
            string t = path.Trim();
            if (t.Length == 0) return "";
            string name = System.IO.Path.GetFileName(t);
            if (string.Equals(name, "java.exe", StringComparison.OrdinalIgnoreCase))
            {
                string sib = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(t), "javaw.exe");
                if (System.IO.File.Exists(sib)) return sib;
            }
            return System.IO.File.Exists(t) ? t : "";
        }

        /// <summary>
        /// Finds a folder named "&lt;mc&gt;-forge-…" (case-insensitive) that has its own JSON. With
        /// several matches the last in directory order wins, which need not be the newest. Errors
        /// give "".
        /// </summary>
        private string FindForgeVersionId(string mc)
        {
            try
            {
                McPaths paths = McPaths.Create();
                if (!Directory.Exists(paths.VersionsDir)) return "";
                string[] dirs = Directory.GetDirectories(paths.VersionsDir);
                string pick = "";
                for (int i = 0; i < dirs.Length; i++)
                {
                    string name = System.IO.Path.GetFileName(dirs[i]);
                    if (name.StartsWith(mc + "-forge-", StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.Exists(System.IO.Path.Combine(dirs[i], name + ".json"))) pick = name;
                    }
                }
                return pick;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Installs the Fabric loader for a game version. It takes the first stable loader from the
        /// list, or the first entry when none is stable, fetches its profile, and installs it as a
        /// separate version using the profile's raw JSON. It reports progress and can be cancelled,
        /// and on success the new id becomes the last version.
        /// </summary>
        private void InstallFabric(string mcVersion)
        {
            if (versions == null) return;
            if (installBusy) { versions.SetFabricMessage("正在安装别的版本，先等它结束再装加载器。", MsgKind.Warn); return; }
            string mc = mcVersion == null ? "" : mcVersion.Trim();
            if (mc.Length == 0) { Log("Fabric：收到空的版本参数，忽略"); return; }
            Log("Fabric：开始给 " + mc + " 加装加载器");
            installBusy = true;
            installingId = "";
            versions.SetBusy(true);
            versions.SetFabricMessage("正在获取 Fabric 加载器列表（" + mc + "）…", MsgKind.Info);
            installCancel = new McCanceller();
            McCanceller cancel = installCancel;
            McProgressHandler onProgress = delegate(McProgress p)
            {
                Ui(delegate
                {
                    if (versions != null) versions.SetProgress(p);
                    if (launch != null) launch.SetProgress(p);
                });
            };
            ThreadPool.QueueUserWorkItem(delegate
            {
                McPaths paths = null;
                string err = "";
                bool ok = false;
                string newId = "";
                try
                {
                    paths = McPaths.Create();
                    paths.EnsureBaseDirs();
                    System.Collections.Generic.List<McFabricLoaderVersion> loaders = McLoader.FetchFabricLoaders(mc, out err);
                    if (loaders != null && loaders.Count > 0)
                    {
                        // Example: with loaders [beta, stable A, stable B] in that order, stable A
                        // is picked.
                        McFabricLoaderVersion pick = loaders[0];
                        for (int i = 0; i < loaders.Count; i++)
                        {
                            if (loaders[i].Stable) { pick = loaders[i]; break; }
                        }
                        Ui(delegate
                        {
                            if (versions != null) versions.SetFabricMessage("正在安装 Fabric " + pick.Version + "（" + mc + "）…", MsgKind.Info);
                        });
                        McFabricProfile fabricProfile = McLoader.FetchFabricProfile(mc, pick.Version, out err);
                        if (fabricProfile != null)
                        {
                            newId = fabricProfile.Detail.Id;
                            ok = McInstaller.InstallLoader(paths, fabricProfile.Detail, fabricProfile.RawJson,
                                settings.McConcurrency, onProgress, cancel, out err);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ok = false;
                    err = ex.Message;
                }
                Ui(delegate
                {
                    installBusy = false;
                    installCancel = null;
                    if (versions != null) versions.SetBusy(false);
                    if (ok)
                    {
                        if (versions != null) versions.SetFabricMessage("Fabric 装好了：" + newId + "。回「启动」页选这个版本启动。", MsgKind.Good);
                        Msg("Fabric 加载器已安装：" + newId, MsgKind.Good);
                        settings.McLastVersion = newId;
                        settings.Save();
                        RefreshVersions(false);
                    }
                    else
                    {
                        string msg = "安装 Fabric 失败：" + (err.Length > 0 ? err : "未知原因");
                        if (versions != null) versions.SetFabricMessage(msg, MsgKind.Bad);
                        Msg(msg, MsgKind.Bad);
                    }
                });
            });
        }

        /// <summary>
        /// Asks the running install to stop by setting its cancel flag; the installer checks it and
        /// the result arrives through the usual completion path. Installs without a token, such as
        /// Forge, get only a notice.
        /// </summary>
        private void CancelInstall()
        {
            McCanceller c = installCancel;
            if (c == null)
            {
                if (versions != null) versions.SetMessage("现在没有可取消的下载（Forge 官方安装器不支持中途取消）。", MsgKind.Info);
                return;
            }
            c.Cancelled = true;
            if (versions != null) versions.SetMessage("正在取消…已经下好的文件会保留。", MsgKind.Warn);
            if (launch != null) launch.SetStatus("正在取消下载…", MsgKind.Warn);
            Msg("正在取消下载…", MsgKind.Warn);
        }

        /// <summary>
        /// Deletes an installed version's folder after confirmation; it is refused while an install
        /// runs. A failed delete, for example because files are in use, only shows the error.
        /// </summary>
        private void AskDeleteVersion(string id)
        {
            if (id == null || id.Length == 0) return;
            if (installBusy) { Msg("正在安装，先等它结束再删。", MsgKind.Warn); return; }
            McPaths paths = McPaths.Create();
            string dir = paths.VersionDir(id);
            if (!Directory.Exists(dir)) { Msg("本机没有已安装的版本 " + id + "。", MsgKind.Warn); return; }
            ConfirmWindow cw = new ConfirmWindow("删除版本",
                "确定删除本机的版本「" + id + "」吗？\n只删这个版本的目录（存档在独立游戏目录里的话不受影响）。", "删除", "取消");
            try { cw.Owner = this; } catch { }
            bool? ok = cw.ShowDialog();
            if (ok != true) return;
            try
            {
                Directory.Delete(dir, true);
                Msg("已删除版本 " + id + "。", MsgKind.Good);
                RefreshVersions(false);
            }
            catch (Exception ex)
            {
                Msg("删除失败（可能游戏还开着）：" + ex.Message, MsgKind.Bad);
            }
        }

        /// <summary>
        /// Opens the game folder in Explorer, creating the base folders first.
        /// </summary>
        private void OpenMcFolder()
        {
            try
            {
                McPaths paths = McPaths.Create();
                paths.EnsureBaseDirs();
                Process.Start("explorer.exe", paths.GameDir);
            }
            catch (Exception ex)
            {
                Msg("打不开游戏目录：" + ex.Message, MsgKind.Bad);
            }
        }

        /// <summary>
        /// Opens the launcher's log folder under the data directory, creating it if needed.
        /// </summary>
        private void OpenLogFolder()
        {
            try
            {
                string dir = System.IO.Path.Combine(Settings.DataDir, "launcher", "logs");
                Directory.CreateDirectory(dir);
                Process.Start("explorer.exe", dir);
            }
            catch (Exception ex)
            {
                Msg("打不开日志目录：" + ex.Message, MsgKind.Bad);
            }
        }

        /// <summary>
        /// Applies the settings page to settings and saves. Java and memory changes take effect at
        /// the next launch, since BeginLaunchGame reads them then.
        /// </summary>
        private void SaveMcSettings()
        {
            if (settingsPage == null) return;
            settingsPage.ApplyTo(settings);
            try
            {
                SaveSettings();
                settingsPage.SetMessage("设置已保存。改了 Java / 内存后，下次启动游戏生效。", MsgKind.Good);
                RefreshPanels();
            }
            catch (Exception ex)
            {
                settingsPage.SetMessage("设置保存失败：" + ex.Message, MsgKind.Bad);
            }
        }

        /// <summary>
        /// Redraws the launch page. The default version is the last launched one, else the first
        /// installed. The list comes from the cached scan or a fresh one. Running state comes from
        /// the tracked process or, failing that, any game process found by GameJob. The room line
        /// shows the pick and its address.
        /// </summary>
        private void RefreshLaunchPage()
        {
            if (launch == null) return;
            System.Collections.Generic.List<McInstalledVersion> installed = mcInstalled;
            string last = settings.McLastVersion;
            if (last == null || last.Length == 0)
            {
                if (installed != null && installed.Count > 0) last = installed[0].Id;
            }
            try
            {
                McPaths paths = McPaths.Create();
                if (installed == null || installed.Count == 0) installed = McInstaller.ScanInstalled(paths);
            }
            catch { }
            launch.SetVersions(installed, last);
            launch.SetJavaHint("");
            RefreshJavaHint(last);
            bool running = false;
            try { running = gameProcess != null && !gameProcess.HasExited; } catch { running = false; }
            if (!running)
            {
                try { running = GameJob.CountByBrand() > 0; }
                catch { }
            }
            launch.SetRunning(running);
            launch.SetRoom(selectedCode, ShowAddr(CurrentSelection()), connectedUi, connectedUi);
            if (installed == null || installed.Count == 0)
            {
                launch.SetStatus("还没装任何版本。去「版本 / 下载」装一个原版就能启动。", MsgKind.Info);
            }
        }

        /// <summary>
        /// Computes a Java hint on a pool thread. The version's required Java major is read, from
        /// the merged parent for loader versions, and checked against detected installs. It warns
        /// when none fits, or when the pick has a different major. Any error leaves the hint empty.
        /// </summary>
        private void RefreshJavaHint(string versionId)
        {
            if (launch == null) return;
            string id = versionId == null ? "" : versionId.Trim();
            if (id.Length == 0) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string hint = "";
                try
                {
                    McPaths paths = McPaths.Create();
                    string err = "";
                    McVersionDetail d = McInstaller.LoadInstalledDetail(paths, id, out err);
                    if (d != null && d.InheritsFrom != null && d.InheritsFrom.Trim().Length > 0)
                    {
                        McResolvedVersion res = McInherit.Resolve(paths, d, out err);
                        if (res != null) d = res.Detail;
                    }
                    int need = (d != null && d.Java != null) ? d.Java.Major : 0;
                    if (need > 0)
                    {
                        System.Collections.Generic.List<McJavaInfo> list = DetectedJava(true);
                        string pick = McJava.Pick(list, need);
                        if (pick == null || pick.Length == 0)
                        {
                            hint = "没找到 Java " + need + "：去「设置」→ Java 里手动选，或先装一个 Java " + need + " 再启动。";
                        }
                        else
                        {
                            int pickMajor = 0;
                            for (int i = 0; i < list.Count; i++)
                            {
                                if (list[i] != null && string.Equals(list[i].Path, pick, StringComparison.OrdinalIgnoreCase))
                                { pickMajor = list[i].Major; break; }
                            }
                            // Example: the version needs 17 and only 21 is found, so the hint
                            // names 21 and suggests setting 17.
                            if (pickMajor > 0 && pickMajor != need)
                            {
                                hint = "将使用 Java " + pickMajor + "（这个版本要求 Java " + need + "）。版本差太多可能不稳定（Fabric/LWJGL 尤其），建议在设置里指定 Java " + need + "。";
                            }
                        }
                    }
                }
                catch { }
                Ui(delegate { if (launch != null) launch.SetJavaHint(hint); });
            });
        }

        /// <summary>
        /// Returns detected Java installs, cached for five minutes when allowCache is true.
        /// lock(this) keeps parallel pool threads from detecting at once. A failed detection keeps
        /// the old list, or an empty one if there was none.
        /// </summary>
        private System.Collections.Generic.List<McJavaInfo> DetectedJava(bool allowCache)
        {
            lock (this)
            {
                if (allowCache && mcJavaCache != null && (DateTime.Now - mcJavaCacheAt).TotalMinutes < 5) return mcJavaCache;
                try
                {
                    McPaths paths = McPaths.Create();
                    mcJavaCache = McJava.Detect(paths);
                    mcJavaCacheAt = DateTime.Now;
                }
                catch
                {
                    if (mcJavaCache == null) mcJavaCache = new System.Collections.Generic.List<McJavaInfo>();
                }
                return mcJavaCache;
            }
        }

        /// <summary>
        /// Loads the settings page from settings, then detects Java on a pool thread without the
        /// cache and fills the Java list. A detection failure is shown on the page.
        /// </summary>
        private void RefreshSettingsPage()
        {
            if (settingsPage == null) return;
            settingsPage.LoadFrom(settings);
            ThreadPool.QueueUserWorkItem(delegate
            {
                System.Collections.Generic.List<McJavaInfo> list = new System.Collections.Generic.List<McJavaInfo>();
                string err = "";
                try
                {
                    McPaths paths = McPaths.Create();
                    list = McJava.Detect(paths);
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                }
                Ui(delegate
                {
                    if (settingsPage != null) settingsPage.SetJavaList(list, settings.McJavaPath);
                    if (err.Length > 0) settingsPage.SetMessage("Java 探测失败：" + err, MsgKind.Warn);
                });
            });
        }
    }
}
