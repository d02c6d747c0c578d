using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

// 文件版本取自 AppInfo.Version，更新报告里「版本 旧 → 新」读的就是它
[assembly: System.Reflection.AssemblyFileVersion(McRoomLauncher.AppInfo.Version)]

namespace McRoomLauncher
{
    /// <summary>
    /// 程序入口：
    ///   带更新标志启动 = 自举副本，只交给 UpdateApplier 替换文件并重启；
    ///   否则 TLS → 单实例（第二份启动只叫醒已在跑的窗口）→ 主窗口，关主窗口即退出（藏到托盘不算）。
    /// </summary>
    public static class App
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // 先于单实例锁：自举副本若占着锁，它拉起的新版会以为已在运行而直接退出
            if (args != null && args.Length > 0 && args[0] == UpdateService.ApplyFlag) return UpdateApplier.Run(args);
            return RunWindow();
        }

        // WPF 类型只出现在这里，更新模式下不会被加载
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RunWindow()
        {
            AppInfo.EnableModernTls();
            bool createdNew;
            Mutex mutex = new Mutex(true, AppInfo.MutexName, out createdNew);
            if (!createdNew)
            {
                // 已经有一份在跑：让它把窗口露出来，自己退出
                EventWaitHandle running;
                if (EventWaitHandle.TryOpenExisting(AppInfo.ShowEventName, out running))
                {
                    try { running.Set(); } catch { }
                    running.Dispose();
                }
                mutex.Dispose();
                return 0;
            }
            EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, AppInfo.ShowEventName);
            try
            {
                Application app = new Application();
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                MainWindow w = new MainWindow();
                // 第二份启动发来的信号：把窗口从托盘/最小化里叫回来（ShowFromTray 自己回 UI 线程）
                Thread listener = new Thread(delegate()
                {
                    try { while (show.WaitOne()) w.ShowFromTray(); } catch { }
                });
                listener.IsBackground = true;
                listener.Start();
                return app.Run(w);
            }
            finally
            {
                try { mutex.ReleaseMutex(); } catch { }
                mutex.Dispose();
                show.Dispose();
            }
        }
    }
}
