/*
 * Keeps Windows AutoPlay from starting for removable drives. The constructor creates a
 * RunningObjectTableEntry for this object and ignores any failure. DisableAutoPlay returns 1,
 * which cancels AutoPlay for that drive, when the path is the root of a removable drive, and 0
 * otherwise. Dispose releases the entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Evmevik.Application.UploadBadgeOffline.Utils;

namespace Evmevik.Application.UploadBadgeOffline.External
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true), Guid("331F1768-05A9-4ddd-B86E-DAE34DDC998A")]
    public class MyQueryCancelAutoPlay : IQueryCancelAutoPlay, IDisposable
    {
        private RunningObjectTableEntry rotEntry;

        public MyQueryCancelAutoPlay()
        {
            try
            {
                //监听插入事件
                rotEntry = new RunningObjectTableEntry(this);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// The drive list is rebuilt on every call, and the match is exact and ordinal, so "E:\"
        /// matches a removable drive E but "E:" or "e:\" does not.
        /// </summary>
        public int DisableAutoPlay(string pszPath, AutorunContent dwContentType, string pszLabel, int dwSerialNumber)
        {
            //禁用所有U盘 （目前USB插入的ID 都是111）虽然文档说不应该这样使用，但暂未发现其他方式
            var drives = DriveInfo.GetDrives().Where(t => t.DriveType == DriveType.Removable).Select(t => t.Name)
                .ToArray();

            //当 U 盘为 True 才禁用  
            return drives.Contains(pszPath) ? 1 : 0;
        }

        public void Dispose()
        {
            rotEntry?.Dispose();
        }
    }
}
