using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Evmevik.Application.UploadBadgeOffline.External
{
    /// <summary>
    /// Registers an object in the COM Running Object Table under a class moniker of its class GUID,
    /// which is how the Windows shell finds it; Dispose revokes the registration. Windows only.
    /// </summary>
    public class RunningObjectTableEntry : IDisposable
    {
        private const int ROTFLAGS_REGISTRATIONKEEPSALIVE = 1;
        private readonly IRunningObjectTable _table;
        private int _cookie;

        public RunningObjectTableEntry(object obj)
        {
            Marshal.ThrowExceptionForHR(GetRunningObjectTable(0, out _table));
            var clsid = obj.GetType().GUID;
            Marshal.ThrowExceptionForHR(CreateClassMoniker(ref clsid, out var moniker));
            _cookie = _table.Register(ROTFLAGS_REGISTRATIONKEEPSALIVE, obj, moniker);
        }

        public void Dispose()
        {
            if (_cookie == 0) return;
            _table.Revoke(_cookie);
            _cookie = 0;
        }

        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable prot);

        [DllImport("ole32.dll")]
        private static extern int CreateClassMoniker([In] ref Guid rclsid, out IMoniker ppmk);
    }
}
