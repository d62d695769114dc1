/*
 * Gathers information about external disks through WMI and can watch for USB devices being
 * attached or removed. GetExternalDisks is the entry point. It first lists logical disks on drives
 * whose media is not fixed, using the chain Win32_DiskDrive, then partitions, then logical disks.
 * It then reads USB Win32_PnPEntity devices to get serial numbers and merges them into those disks
 * by matching PNPDeviceID. Free space that is still missing is taken from DriveInfo. A UsbUtils
 * instance holds the two event watchers. Logging uses a logger resolved from AppStartup.App.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Evmevik.Application.UploadBadgeOffline.Utils
{
    /// <summary>
    /// Filled both from a logical disk, where Name is a drive such as "E:", and from a PnP device,
    /// where Name is the device name.
    /// </summary>
    public class ExternalDiskInfo
    {
        /// <summary>
        /// 磁盘显示名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 磁盘序列号
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// 剩余可用空间  
        /// </summary>
        public long TotalFreeSpace { get; set; }

        /// <summary>
        /// USB完整的即插即用标识符
        /// </summary>
        public string PnpDeviceId { get; set; }

        /// <summary>
        /// USB的短的即插即用标识符,比PnpDeviceId少两集目录
        /// </summary>
        public string ShortPnpDeviceId { get; set; }
    }

    public class UsbUtils
    {
        /// <summary>
        /// AddUsbEventWatcher sets these and RemoveUsbEventWatcher stops them and sets them to
        /// null.
        /// </summary>
        private ManagementEventWatcher _insertWatcher;
        private ManagementEventWatcher _removeWatcher;

        /// <summary>
        /// 打开指定目录
        /// </summary>
        /// <param name="path"></param>
        public static void OpenExplorer(string path)
        {
            // A failure to start Explorer is only logged, never thrown.
            try
            {
                var processStartInfo = new ProcessStartInfo { FileName = "explorer.exe", Arguments = path };
                Process.Start(processStartInfo);
            }
            catch (Exception ex)
            {
                var logger = AppStartup.App.GetRequiredService<ILogger<UsbUtils>>();
                logger.LogError("打开目录失败:{ex},path:{path}", ex, path);
            }
        }

        /// <summary>
        /// 监听U盘插入事件
        /// </summary>
        /// <param name="usbInsertHandler">插入时的回调方法</param>
        /// <param name="usbRemoveHandler">U盘拔出时的回调方法</param>
        /// <param name="withinInterval">扫描U盘的时间间隔</param>
        public bool AddUsbEventWatcher(EventArrivedEventHandler usbInsertHandler,
            EventArrivedEventHandler usbRemoveHandler, TimeSpan withinInterval)
        {
            // A null handler skips its watcher. Returns true once every requested watcher has
            // started. On any exception, the watchers already started are stopped and false is
            // returned.
            try
            {
                var scope = new ManagementScope("root\\CIMV2")
                {
                    Options = { EnablePrivileges = true }
                };

                if (usbInsertHandler != null)
                {
                    // WMI checks for new instances every withinInterval, so an event can arrive up
                    // to that long after the device changes.
                    WqlEventQuery insertQuery =
                        new WqlEventQuery("__InstanceCreationEvent", withinInterval,
                            "TargetInstance isa 'Win32_USBControllerDevice'");

                    _insertWatcher = new ManagementEventWatcher(scope, insertQuery);
                    _insertWatcher.EventArrived += usbInsertHandler;
                    _insertWatcher.Start();
                }

                if (usbRemoveHandler != null)
                {
                    WqlEventQuery removeQuery =
                        new WqlEventQuery("__InstanceDeletionEvent", withinInterval,
                            "TargetInstance isa 'Win32_USBControllerDevice'");

                    _removeWatcher = new ManagementEventWatcher(scope, removeQuery);
                    _removeWatcher.EventArrived += usbRemoveHandler;
                    _removeWatcher.Start();
                }

                return true;
            }
            catch (Exception)
            {
                RemoveUsbEventWatcher();
                return false;
            }
        }

        /// <summary>
        /// Stops the watchers without disposing them.
        /// </summary>
        private void RemoveUsbEventWatcher()
        {
            if (_insertWatcher != null)
            {
                _insertWatcher.Stop();
                _insertWatcher = null;
            }

            if (_removeWatcher != null)
            {
                _removeWatcher.Stop();
                _removeWatcher = null;
            }
        }

        private static ExternalDiskInfo[] GetDisks()
        {
            using var disks = new ManagementClass("Win32_DiskDrive");
            using var instances = disks.GetInstances();

            var list = new List<ExternalDiskInfo>();
            var logger = AppStartup.App.GetRequiredService<ILogger<UsbUtils>>();
            foreach (ManagementObject mo in instances.OfType<ManagementObject>())
            {
                var properties = mo.Properties.OfType<PropertyData>().ToArray();

                var pnpDeviceId = properties.FirstOrDefault(t => t.Name == "PNPDeviceID")?.Value?.ToString();
                var mediaType = properties.FirstOrDefault(t => t.Name == "MediaType")?.Value?.ToString();
                // A drive with no MediaType is logged and skipped.
                if (string.IsNullOrWhiteSpace(mediaType))
                {
                    logger.LogInformation("设备类型为空:{pnpDeviceId}", pnpDeviceId);
                    continue;
                }

                try
                {
                    // Anything other than "fixed hard disk media", compared case-insensitively,
                    // counts as external, e.g. "Removable Media".
                    if (mediaType.ToLower() != "fixed hard disk media")
                    {
                        using var partitions = mo.GetRelated("Win32_DiskPartition");
                        foreach (var entry in partitions.OfType<ManagementObject>())
                        {
                            using var logicalDisks = entry.GetRelated("Win32_LogicalDisk");
                            // Each logical disk gives its own entry, so a drive with two lettered
                            // partitions yields two entries with the same PnpDeviceId.
                            foreach (var disk in logicalDisks)
                            {
                                var diskProperties = disk.Properties.OfType<PropertyData>().ToArray();
                                // A SerialNumber property with a null value throws here, and the
                                // catch below logs the error and moves on to the next drive.
                                var serialNumber = diskProperties
                                    .FirstOrDefault(t => t.Name == "SerialNumber")?.Value.ToString();

                                var info = new ExternalDiskInfo
                                {
                                    Name = disk.Properties["Name"].Value.ToString(),
                                    PnpDeviceId = pnpDeviceId,
                                    SerialNumber = HandleSerialNumber(serialNumber),
                                    ShortPnpDeviceId = GetShortName(pnpDeviceId),
                                    TotalFreeSpace = long.TryParse(
                                        diskProperties
                                            .FirstOrDefault(t => t.Name == "FreeSpace")?.Value?.ToString(),
                                        out var s)
                                        ? s
                                        : 0
                                };
                                list.Add(info);
                            }
                        }
                    }
                    else
                    {
                        logger.LogInformation("忽略设备 {name},设备类型:{mediaType}", mo.Properties["Name"].Value.ToString(),
                            mediaType);
                    }
                }
                catch (Exception ex)
                {
                    // Entries already added for this drive's earlier partitions stay in the list.
                    logger.LogError(mo.Properties["Name"].Value?.ToString() + "获取失败," + ex.Message);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// win11 取最后一个，win10 取第一个
        /// </summary>
        /// <param name="pnpDeviceId"></param>
        /// <returns></returns>
        private static string GetShortName(string pnpDeviceId)
        {
            // Returns the text after the last backslash, e.g. "USB\VID_1234&PID_5678\ABC123" gives
            // "ABC123". If Path.GetFileName throws on the input, an empty string is returned.
            try
            {
                return Path.GetFileName(pnpDeviceId);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The log flag only controls logging; the merge runs either way.
        /// </summary>
        public static ExternalDiskInfo[] GetExternalDisks(bool log = true)
        {
            var logger = AppStartup.App.GetRequiredService<ILogger<UsbUtils>>();
            var disks = GetDisks();
            if (log)
            {
                logger.LogInformation("可移动磁盘数:{count}", disks.Length);
                logger.LogInformation("可移动磁盘列表：{list}",
                    string.Join(Environment.NewLine,
                        disks.Select(l => "name:" + l.Name + " --- (" + l.SerialNumber + ")--" + l.ShortPnpDeviceId)
                            .ToArray()));
            }

            var infos = new List<ExternalDiskInfo>();
            using var searcher = new ManagementObjectSearcher(null, @"SELECT * FROM Win32_PnPEntity");
            using var pnpEntity = searcher.Get();
            var entities = pnpEntity.OfType<ManagementObject>().ToArray();
            logger.LogInformation("解析到磁盘数:{count}", disks.Length);

            var builder = new StringBuilder();
            foreach (var entity in entities)
            {
                var deviceId = entity.Properties["DeviceID"].Value.ToString();

                var deviceIdToUpperInvariant = deviceId.ToUpperInvariant();
                // Only devices whose DeviceID contains "USB", in any case, are kept.
                if (!deviceIdToUpperInvariant.Contains("USB"))
                {
                    logger.LogDebug("deviceId：{deviceId} 不是usb设备", deviceId);
                    continue;
                }

                var pnpDeviceId = entity.Properties["PNPDeviceID"].Value.ToString();
                var name = (entity.Properties["Name"].Value?.ToString() ?? string.Empty).TrimEnd('\\');
                string serialNumber = null;
                var nameToUpperInvariant = name.ToUpperInvariant();
                // A serial is only taken from devices whose Name contains "USB" and whose
                // PNPDeviceID ends in "&0". Every "&0" is removed and the last path segment is
                // kept, e.g. "USB\VID_1234&PID_5678\ABC123&0" gives "ABC123".
                if (nameToUpperInvariant.Contains("USB"))
                {
                    if (pnpDeviceId.EndsWith("&0"))
                    {
                        var text = pnpDeviceId.Replace("&0", string.Empty);
                        serialNumber = GetShortName(text);
                        if (!string.IsNullOrWhiteSpace(serialNumber))
                        {
                            // Fills the serial into devices seen earlier in this loop whose
                            // PNPDeviceID contains it and whose own serial is empty. Devices later
                            // in the list are not checked.
                            var matchingInfos = infos.Where(t => t.PnpDeviceId.Contains(serialNumber)).ToList();
                            foreach (var matchingInfo in matchingInfos.Where(info =>
                                         string.IsNullOrWhiteSpace(info.SerialNumber) &&
                                         !string.IsNullOrWhiteSpace(serialNumber)))
                            {
                                matchingInfo.SerialNumber = serialNumber;
                            }
                        }
                    }
                }

                // Every USB device is added, whether or not a serial was found.
                var info = new ExternalDiskInfo
                {
                    Name = name,
                    PnpDeviceId = pnpDeviceId,
                    ShortPnpDeviceId = GetShortName(pnpDeviceId),
                    SerialNumber = HandleSerialNumber(serialNumber)
                };

                infos.Add(info);
            }

            // Each entity is disposed only after all of them have been read.
            foreach (var entity in entities)
            {
                entity.Dispose();
            }

            // The builder's text is only logged in the mismatch block below.
            foreach (var info in infos)
            {
                var text = "名称:" + info.Name + " 编号: (" + info.SerialNumber + ") 短Id: " + info.ShortPnpDeviceId;
                builder.AppendLine(text);
            }

            // result holds the same objects as disks, so the changes made in the loop below show
            // up in it.
            var result = new List<ExternalDiskInfo>(disks);
            var allDrives = DriveInfo.GetDrives().Where(t => t.DriveType == DriveType.Removable).ToArray();
            foreach (var disk in disks)
            {
                var diskFromPnpEntity = infos.FirstOrDefault(t => t.PnpDeviceId == disk.PnpDeviceId);
                if (diskFromPnpEntity != null)
                {
                    // The serial from the PnP device is preferred, then the logical disk's own
                    // serial. If both are empty, the device's short id is used.
                    var serialNumber = string.IsNullOrWhiteSpace(diskFromPnpEntity.SerialNumber)
                        ? disk.SerialNumber
                        : diskFromPnpEntity.SerialNumber;
                    disk.SerialNumber = serialNumber;

                    if (string.IsNullOrWhiteSpace(disk.SerialNumber))
                    {
                        disk.SerialNumber = HandleSerialNumber(diskFromPnpEntity.ShortPnpDeviceId);
                    }
                }

                // A WMI name such as "E:" is compared with the removable drive name "E:\" with its
                // backslash trimmed. If no drive matches, the value stays 0.
                if (disk.TotalFreeSpace == 0)
                    disk.TotalFreeSpace = allDrives
                            .FirstOrDefault(t => t.Name.TrimEnd('\\') == disk.Name)
                            ?.AvailableFreeSpace
                        ?? disk.TotalFreeSpace;
            }

            // The detailed lists are only logged when the number of removable drives differs from
            // the number of entries.
            if (log && allDrives.Length != result.Count)
            {
                logger.LogInformation("外接设备列表：{list}", builder.ToString());

                var completedDrives = new List<string>();
                foreach (var info in result)
                {
                    var text = "名称:" + info.Name + " 编号: (" + info.SerialNumber + ") 短Id: " + info.ShortPnpDeviceId;
                    completedDrives.Add(text);
                }

                logger.LogInformation("补全信息后：{list}", string.Join(Environment.NewLine, completedDrives.ToArray()));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Removes every "&amp;0", then keeps the text after the last underscore, if there is one.
        /// For example, "ABC_DEF_123&amp;0" gives "123", and null stays null.
        /// </summary>
        private static string HandleSerialNumber(string serialNumber)
        {
            var value = serialNumber?.Replace("&0", string.Empty);
            if (!string.IsNullOrWhiteSpace(value) && value.Contains('_'))
            {
                return value.Split('_').Last();
            }

            return value;
        }
    }
}
