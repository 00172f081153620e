/*
 * Decides whether this machine may run the installer. Probe reads the .NET Framework release and
 * product type from the registry, the native processor architecture and the OS version, and passes
 * them to Evaluate, which returns the first blocking message or null. Check turns that message
 * into an exception.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
namespace GalteTra {
 public static class Requirements {
  /// <summary>
  /// The checks run in this order: OS version and product type, then architecture, then framework;
  /// only the first failure is reported.
  /// </summary>
  public static string Evaluate(int major,int build,string product,int architecture,int release) {
   if(major!=10 || build<22000 || !(string.Equals(product,"WinNT",StringComparison.OrdinalIgnoreCase)))
    return "Diese Version ist für Windows 11 vorgesehen. Windows 10 wird erst später geprüft.";
   if(architecture!=9) return "Diese Beta ist derzeit für Windows 11 auf x64-PCs vorgesehen. ARM64 ist noch nicht geprüft.";
   if(release<528040) return "Benötigt wird .NET Framework 4.8 oder neuer. Bitte Windows aktualisieren und die Installation erneut starten.";
   return null;
  }
  [DllImport("kernel32.dll")] static extern void GetNativeSystemInfo(out SystemInfo info);
  /// <summary>
  /// Sequential layout mirrors SYSTEM_INFO; only Architecture is read.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct SystemInfo {
   public uint Architecture,PageSize; public IntPtr Minimum,Maximum; public UIntPtr Mask;
   public uint Count,Type,Granularity; public ushort Level,Revision;
  }
  public static string Probe() {
   int release=0; string product="";
   // A missing key leaves release at 0, which fails the framework check.
   using(var view=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry32))
   using(var key=view.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
    if(key!=null) release=Convert.ToInt32(key.GetValue("Release",0));
   using(var key=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions"))
    if(key!=null) product=Convert.ToString(key.GetValue("ProductType",""));
   SystemInfo info; GetNativeSystemInfo(out info);
   var v=Environment.OSVersion.Version;
   // Only the low 16 bits hold the processor architecture word, so the upper half is masked off.
   return Evaluate(v.Major,v.Build,product,(int)info.Architecture&0xffff,release);
  }
  public static void Check(){var blocked=Probe(); if(blocked!=null)throw new InvalidOperationException(blocked);}
 }
}
