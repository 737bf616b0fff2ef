using BackupAgent.Core.Interfaces;

namespace BackupAgent.Services.Sources;

public sealed class VolumeShadowCopy : IDisposable
{
    public static VolumeShadowCopy Create(string path, ILoggerService logger) => throw new NotSupportedException("Volume Shadow Copy is written in issue #7.");

    public string MapPath(string logicalPath) => throw new NotSupportedException("Volume Shadow Copy is written in issue #7.");

    public void Dispose()
    {
    }
}
