/*
 * Lists the host's volumes through DriveInfo and turns each reportable drive into a VolumeInfo. A
 * drive is dropped if it is not ready, if on Windows it is neither fixed nor network, or if
 * VolumeFilter rejects its mount point, file system or size. Each drive is read inside its own
 * try, so one failing drive is logged and the rest are still returned. Normalize and
 * IdentifierComparer give callers one way to compare identifiers per OS.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CyteZo.Core.Utils;

namespace CyteZo.Core.Platform
{
    /// <summary>
    /// Shared volume enumerator based on <see cref="DriveInfo"/>. Never throws: not-ready
    /// drives are skipped and unreadable volumes are logged and skipped.
    /// </summary>
    public sealed class DefaultVolumeProvider : IVolumeProvider
    {
        public IReadOnlyList<VolumeInfo> GetVolumes()
        {
            bool isWindows = OperatingSystem.IsWindows();
            var volumes = new List<VolumeInfo>();

            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady)
                    {
                        continue; // empty optical / tape / unformatted volume
                    }

                    if (isWindows
                        && drive.DriveType != DriveType.Fixed
                        && drive.DriveType != DriveType.Network)
                    {
                        continue; // removable / optical / RAM are not reportable on Windows
                    }

                    // An unknown or unreadable format becomes null instead of throwing, and
                    // VolumeFilter treats null as a name that matches no pseudo file system.
                    var fileSystem = SafeFileSystem(drive);
                    var totalBytes = drive.TotalSize;
                    if (!VolumeFilter.IsReportable(isWindows, drive.Name, fileSystem, totalBytes))
                    {
                        continue; // empty or pseudo / virtual Unix filesystem
                    }

                    volumes.Add(new VolumeInfo
                    {
                        Identifier = drive.Name,
                        FileSystem = fileSystem,
                        TotalBytes = totalBytes,
                        FreeBytes = drive.AvailableFreeSpace,
                        IsNetwork = drive.DriveType == DriveType.Network
                    });
                }
                catch (Exception ex)
                {
                    // SafeName is used so that logging a failed drive cannot throw out of the
                    // catch block.
                    DebugLogger.LogError($"Failed to read volume {SafeName(drive)}", ex);
                }
            }

            return volumes;
        }

        /// <summary>
        /// Trims whitespace and then trailing slashes, unless that would leave nothing. Examples: "
        /// /mnt/data/ " gives "/mnt/data", "C:\" gives "C:", and "/" stays "/". Null or empty input
        /// is returned unchanged.
        /// </summary>
        public string Normalize(string identifier)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                return identifier;
            }

            var normalized = identifier.Trim();
            if (normalized.Length > 1)
            {
                var trimmed = normalized.TrimEnd('/', '\\');
                if (trimmed.Length > 0)
                {
                    normalized = trimmed;
                }
            }
            return normalized;
        }

        public StringComparer IdentifierComparer =>
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

        private static string? SafeFileSystem(DriveInfo drive)
        {
            try
            {
                return drive.DriveFormat; // throws if not ready / unknown format
            }
            catch
            {
                return null;
            }
        }

        private static string SafeName(DriveInfo drive)
        {
            try { return drive.Name; } catch { return "<unknown>"; }
        }
    }
}
