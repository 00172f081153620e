/*
 * Tests the GalteTra installer's requirement check, file writing, rollback and target guard, and
 * then the uninstaller's removal. The extern alias reaches the uninstaller's own InstallCore,
 * which has the same namespace and name as the installer's.
 */
extern alias uninstall;
using System;
using System.IO;
using GalteTra;
using Xunit;

public class InstallerTests : TempFolder
{
    [Fact]
    public void RequirementsReportTheFirstFailingCheck()
    {
        // Passing values give null; each call below breaks one check and expects that check's
        // message, which shows the order of the checks.
        Assert.Null(Requirements.Evaluate(10, 22000, "WinNT", 9, 528040));
        // Build 21999 reports Windows 11 first, although the last two values would fail later
        // checks too.
        var os = Requirements.Evaluate(10, 21999, "WinNT", 12, 0);
        Assert.Contains("Windows 11", os);
        Assert.Equal(os, Requirements.Evaluate(6, 22000, "WinNT", 9, 528040));
        Assert.Equal(os, Requirements.Evaluate(10, 22000, "ServerNT", 9, 528040));
        // Lowercase winnt passes the OS check, so the same last two values now surface the ARM64
        // message.
        Assert.Contains("ARM64", Requirements.Evaluate(10, 22000, "winnt", 12, 0));
        // 528039, one below the passing 528040, gives the .NET Framework 4.8 message.
        Assert.Contains(".NET Framework 4.8", Requirements.Evaluate(10, 22000, "WinNT", 9, 528039));
    }

    [Fact]
    public void InstallWritesTheEmbeddedPrograms()
    {
        InstallCore.Install(folder, false, true);
        Assert.Equal("MZ", File.ReadAllText(Path.Combine(folder, "ZENVITIA.Desktop.exe")).Substring(0, 2));
        Assert.Equal("MZ", File.ReadAllText(Path.Combine(folder, "Uninstall.exe")).Substring(0, 2));
        Assert.Contains("ZENVITIA Desktop", File.ReadAllText(Path.Combine(folder, "Liesmich.txt")));
    }

    [Fact]
    public void FailedInstallPutsTheFolderBack()
    {
        // The hook throws while Uninstall.exe is written; Install reports this as IOException and
        // must undo the partial work.
        Action<string> fail = stage => { if (stage == "file:Uninstall.exe") throw new InvalidOperationException("Abbruch"); };
        Assert.Throws<IOException>(() => InstallCore.Install(folder, false, true, fail));
        Assert.False(Directory.Exists(folder));

        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "ZENVITIA.Desktop.exe"), "alt");
        // In a folder that already exists, the old program comes back unchanged and no new file is
        // left behind.
        Assert.Throws<IOException>(() => InstallCore.Install(folder, false, true, fail));
        Assert.Equal("alt", File.ReadAllText(Path.Combine(folder, "ZENVITIA.Desktop.exe")));
        Assert.False(File.Exists(Path.Combine(folder, "Uninstall.exe")));
    }

    [Fact]
    public void OnlyTheOwnFolderIsAccepted()
    {
        Assert.Throws<InvalidOperationException>(() => InstallCore.CheckTarget(Path.Combine(Path.GetTempPath(), "Anderer-Ordner"), true));
        Assert.Throws<InvalidOperationException>(() => InstallCore.CheckTarget(folder, false));
        InstallCore.CheckTarget(folder, true);
        InstallCore.CheckTarget(InstallCore.Root, false);
    }

    [Fact]
    public void UninstallKeepsForeignFiles()
    {
        InstallCore.Install(folder, false, true);
        File.WriteAllText(Path.Combine(folder, "Notiz.txt"), "bleibt");
        uninstall::GalteTra.InstallCore.Remove(folder, false, true);
        // A file the installer did not write keeps the folder in place; once it is gone, Remove
        // deletes the folder too.
        Assert.Equal(new[] { Path.Combine(folder, "Notiz.txt") }, Directory.GetFileSystemEntries(folder));

        File.Delete(Path.Combine(folder, "Notiz.txt"));
        InstallCore.Install(folder, false, true);
        uninstall::GalteTra.InstallCore.Remove(folder, false, true);
        Assert.False(Directory.Exists(folder));
    }
}
