/*
 * Declares the launcher's shared enums: navigation pages, the style category of help blocks, the
 * FRP component's state that drives the start button, and the phases of self-update.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace McRoomLauncher
{
    public enum NavPage { Launch, Home, Connect, Rooms, Res, Pack, Versions, Settings }

    // 帮助块的语义类别（决定外观样式）
    public enum MsgKind { Info, Good, Warn, Bad }

    // FRP 组件的语义状态（决定启动按钮说什么话、能不能点）
    public enum FrpcState { Idle, Starting, Online, Failed, Offline }

    // 自更新状态
    public enum UpdatePhase
    {
        /// <summary>
        /// Idle comes first, so an UpdatePhase field that is never assigned reads as Idle.
        /// </summary>
        Idle,
        Checking,      // 正在查有没有更新
        UpToDate,      // 已是最新
        Available,     // 有更新待你决定
        Downloading,   // 正在下载
        Ready,         // 新 exe 已备好
        SetupReady,    // 安装包已备好
        Failed,        // 失败/不完整
        Cancelled,     // 已取消
    }
}
