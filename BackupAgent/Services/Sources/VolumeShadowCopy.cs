using System.Management;
using System.Runtime.Versioning;
using BackupAgent.Core.Interfaces;

namespace BackupAgent.Services.Sources;

/// <summary>
/// A Volume Shadow Copy of the volume that holds a path, made through WMI's Win32_ShadowCopy. Files
/// are then read from the snapshot's device path, so files that are open and changing are read as
/// they were at one moment. Deleting the snapshot on Dispose frees the space it holds on the volume.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class VolumeShadowCopy : IDisposable
{
    private readonly ManagementObject _shadow;
    private readonly string _volumeRoot;
    private readonly string _deviceObject;
    private readonly ILoggerService _logger;
    private bool _disposed;

    private VolumeShadowCopy(ManagementObject shadow, string volumeRoot, ILoggerService logger)
    {
        _shadow = shadow;
        _volumeRoot = volumeRoot;
        _deviceObject = ((string)shadow["DeviceObject"]).TrimEnd('\\');
        _logger = logger;
    }

    public static VolumeShadowCopy Create(string path, ILoggerService logger)
    {
        var volumeRoot = Path.GetPathRoot(Path.GetFullPath(path))
            ?? throw new InvalidOperationException($"No volume was found for '{path}'.");
        // Win32_ShadowCopy.Create needs the volume with its trailing backslash, as in "C:\".
        if (!volumeRoot.EndsWith('\\'))
        {
            volumeRoot += "\\";
        }

        using var shadowClass = new ManagementClass(@"\\.\root\cimv2", "Win32_ShadowCopy", null);
        using var input = shadowClass.GetMethodParameters("Create");
        input["Volume"] = volumeRoot;
        input["Context"] = "ClientAccessible";
        using var output = shadowClass.InvokeMethod("Create", input, null);
        var result = Convert.ToUInt32(output["ReturnValue"]);
        if (result != 0)
        {
            throw new InvalidOperationException($"Win32_ShadowCopy.Create returned {result} for volume {volumeRoot}.");
        }

        var shadow = new ManagementObject($@"\\.\root\cimv2:Win32_ShadowCopy.ID=""{output["ShadowID"]}""");
        shadow.Get();
        var snapshot = new VolumeShadowCopy(shadow, volumeRoot, logger);
        logger.Info($"Shadow copy of {volumeRoot} created at {snapshot._deviceObject}.");
        return snapshot;
    }

    /// <summary>
    /// The same file or folder inside the snapshot, for a path on the snapshot's volume. The device
    /// path is not normalised by Windows, so the volume root itself maps without a trailing ".".
    /// </summary>
    public string MapPath(string logicalPath)
    {
        var relative = Path.GetRelativePath(_volumeRoot, Path.GetFullPath(logicalPath));
        return _deviceObject + "\\" + (relative == "." ? string.Empty : relative);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            _shadow.Delete();
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            // The backup itself is done; a snapshot left behind is only logged.
            _logger.Warning($"Shadow copy {_deviceObject} could not be deleted: {ex.Message}");
        }
        finally
        {
            _shadow.Dispose();
        }
    }
}
