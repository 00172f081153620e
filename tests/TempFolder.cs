using System;
using System.IO;

/// <summary>
/// A fresh folder under the temp path for each test, named as the installer's test mode wants.
/// </summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string folder = Path.Combine(Path.GetTempPath(), "GalteTra-Test-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
    }
}
