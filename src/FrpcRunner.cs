using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace McRoomLauncher
{
    // 拉起 frpc.exe -c frpc.toml，读它的输出判断隧道状态（frpc ≥ 0.52 的日志文本）。
    // 事件在工作线程上触发，调用方自己切回 UI 线程。
    public class FrpcRunner
    {
        // 诊断信息（已拉起 PID / 进程退出码），只用于写日志
        public static Action<string> Note;

        public event Action<FrpcState> StateChanged;
        public event Action<string> Line;      // frpc 原样输出的一行，不带时间戳

        private readonly object gate = new object();
        private volatile FrpcState state = FrpcState.Idle;
        private Process proc;
        private int gen;          // 每次 Start/Stop 加一：旧进程迟到的输出和退出都不再算数
        private bool wasOnline;

        public FrpcState State { get { return state; } }

        // 失败时状态置 Failed 并抛出，调用方显示 ex.Message。
        public void Start(string exePath, string configPath, string workDir)
        {
            Stop();
            int my;
            lock (gate) { my = ++gen; wasOnline = false; }
            SetState(my, FrpcState.Starting);
            Process p = new Process();
            try
            {
                if (!File.Exists(exePath)) throw new FileNotFoundException("找不到 frpc：" + exePath);
                ProcessStartInfo si = new ProcessStartInfo(exePath, "-c \"" + configPath + "\"");
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                si.RedirectStandardOutput = true;
                si.RedirectStandardError = true;
                si.StandardOutputEncoding = Encoding.UTF8;
                si.StandardErrorEncoding = Encoding.UTF8;
                si.WorkingDirectory = workDir;
                p.StartInfo = si;
                p.EnableRaisingEvents = true;
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { OnLine(my, e.Data); };
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { OnLine(my, e.Data); };
                p.Exited += delegate { OnExit(my, p); };
                p.Start();
                lock (gate) proc = p;
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                Tell("已拉起 PID " + p.Id);
            }
            catch
            {
                SetState(my, FrpcState.Failed);
                try { p.Dispose(); } catch { }
                throw;
            }
        }

        // 停掉进程并回到 Idle（不是 Offline/Failed：正常断开不该弹日志）。没在跑也可以调。
        public void Stop()
        {
            Process p;
            int my;
            lock (gate) { p = proc; proc = null; my = ++gen; }
            if (p != null)
            {
                try { if (!p.HasExited) p.Kill(); } catch { }
                try { p.WaitForExit(2000); } catch { }
                try { p.Dispose(); } catch { }
            }
            SetState(my, FrpcState.Idle);
        }

        private void OnLine(int my, string line)
        {
            if (line == null) return;
            lock (gate) { if (my != gen) return; }
            Action<string> h = Line;
            if (h != null) h(line);

            if (line.Contains("start proxy success"))
            {
                lock (gate) wasOnline = true;
                SetState(my, FrpcState.Online);
            }
            else if (line.Contains("start error"))
            {
                SetState(my, FrpcState.Failed);
            }
            else if (line.Contains("login to the server failed") || line.Contains("login to server failed"))
            {
                SetState(my, wasOnline ? FrpcState.Offline : FrpcState.Failed);
            }
            else if (wasOnline && (line.Contains("try to connect to server") || line.Contains("session shutdown")))
            {
                SetState(my, FrpcState.Offline);
            }
        }

        private void OnExit(int my, Process p)
        {
            int code = -1;
            // 无参 WaitForExit 会等输出读完，免得退出先于最后几行日志被处理
            try { p.WaitForExit(); code = p.ExitCode; } catch { }
            bool online;
            lock (gate)
            {
                if (my != gen) return;     // Stop 过了，或者已经换了新进程
                online = wasOnline;        // proc 留着：下一次 Stop（断开或重连）把它 Dispose 掉
            }
            Tell("进程退出 code " + code);
            SetState(my, online ? FrpcState.Offline : FrpcState.Failed);
        }

        // 只在状态真的变了时触发 StateChanged
        private void SetState(int my, FrpcState s)
        {
            lock (gate)
            {
                if (my != gen || state == s) return;
                state = s;
            }
            Action<FrpcState> h = StateChanged;
            if (h != null) h(s);
        }

        private static void Tell(string what)
        {
            Action<string> n = Note;
            if (n == null) return;
            try { n(what); } catch { }
        }
    }
}
