using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace dradaria.agent.framework.wmi.common
{
    /// <summary>
    /// A connection to a Windows network share (\\host or \\host\share) through mpr.dll
    /// (WNetAddConnection2). Null credentials connect with the caller's identity. Where mpr.dll is
    /// missing, Connect throws DllNotFoundException.
    /// </summary>
    public class WNetConnection
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        private readonly string _user;
        private readonly string _password;
        private readonly string _remotePath;

        public WNetConnection(string user, string password, string remotePath)
        {
            _user = user;
            _password = password;
            _remotePath = remotePath;
        }

        public bool Connected { get; private set; }

        /// <summary>Throws Win32Exception with the error of WNetAddConnection2.</summary>
        public void Connect()
        {
            int result = WNetAddConnection2(new NetResource { Type = 0, RemoteName = _remotePath }, _password, _user, 0);
            if (result != 0)
                throw new Win32Exception(result);
            Connected = true;
        }

        public void Disconnect()
        {
            if (Connected)
                WNetCancelConnection2(_remotePath, 0, true);
            Connected = false;
        }
    }
}
