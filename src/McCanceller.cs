/*
 * Holds a cancel flag that another thread can set; ThrowIfCancelled turns a set flag into
 * OperationCanceledException.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace McRoomLauncher
{
    public class McCanceller
    {
        public volatile bool Cancelled;
        public void ThrowIfCancelled()
        {
            if (Cancelled) throw new OperationCanceledException("用户取消了操作");
        }
    }
}
