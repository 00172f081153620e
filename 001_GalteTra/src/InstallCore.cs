/*
 * Installs, rolls back and removes a per-user program: fixed files under the user's local Programs
 * folder, an uninstall entry under HKCU and a Start-menu shortcut. Install saves every file,
 * registry value and shortcut it may touch before writing anything. On any exception it undoes the
 * completed steps in reverse order and reports either a full rollback or an AggregateException
 * that lists what could not be restored. Stop should run first, because it waits until no running
 * instance holds the per-user instance mutex. CheckTarget guards both Install and Remove.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
namespace GalteTra {
 public static class InstallCore {
  /// <summary>
  /// Root is the only accepted install folder outside test runs; Data is a separate folder that
  /// Remove never touches, and Setup writes setup.log there.
  /// </summary>
  public static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","ZENVITIA Desktop");
  public static readonly string Data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZENVITIA","Desktop");
  const string UninstallKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZenvitiaDesktop";
  /// <summary>
  /// Install pairs Files[i] with payload[i] by index, so the order here must match the order of the
  /// Payload calls.
  /// </summary>
  static readonly string[] Files={"ZENVITIA.Desktop.exe","Uninstall.exe","Liesmich.txt"};
  /// <summary>
  /// Backup and restore cover exactly these names, so a value that Install writes but that is
  /// missing here would survive a rollback.
  /// </summary>
  static readonly string[] Values={"DisplayName","DisplayVersion","Publisher","InstallLocation","UninstallString","DisplayIcon","NoModify","NoRepair","EstimatedSize"};
  static string Link{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),"Programs","ZENVITIA Desktop.lnk");}}
  /// <summary>
  /// The kind is kept so that a restore writes the same registry type back, for example DWord for
  /// NoModify.
  /// </summary>
  sealed class ValueBackup{public object Value; public RegistryValueKind Kind;}
  static Dictionary<string,ValueBackup> RegistryBackup(){
   var r=new Dictionary<string,ValueBackup>();
   using(var key=Registry.CurrentUser.OpenSubKey(UninstallKey)){if(key==null)return r;
    // Values are read unexpanded so an expandable string is restored with its variables intact; a
    // missing key gives an empty backup, which makes a restore delete every listed value.
    foreach(var n in Values){var v=key.GetValue(n,null,RegistryValueOptions.DoNotExpandEnvironmentNames); if(v!=null)r[n]=new ValueBackup{Value=v,Kind=key.GetValueKind(n)};}
   }
   return r;
  }
  static void RegistryRestore(Dictionary<string,ValueBackup> previous){
   using(var key=Registry.CurrentUser.CreateSubKey(UninstallKey)){
    foreach(var n in Values){
     // Names absent from the backup are deleted, and the false flag ignores values that are
     // already gone.
     if(previous.ContainsKey(n))key.SetValue(n,previous[n].Value,previous[n].Kind);
     else key.DeleteValue(n,false);
    }
   }
   // The key is removed only when it is completely empty, so a key that also holds other values or
   // subkeys is kept.
   using(var empty=Registry.CurrentUser.OpenSubKey(UninstallKey)){if(empty!=null&&empty.ValueCount==0&&empty.SubKeyCount==0)Registry.CurrentUser.DeleteSubKey(UninstallKey,false);}
  }
  static void WriteAtomic(string file,byte[] content){
   // The new content goes to a uniquely named sibling in the same folder and then replaces or
   // moves over the target, so the target holds either the old bytes or the new bytes, never a
   // partial write.
   var next=file+"."+Guid.NewGuid().ToString("N")+".new";
   try{File.WriteAllBytes(next,content); if(File.Exists(file))File.Replace(next,file,null); else File.Move(next,file);}
   finally{if(File.Exists(next))File.Delete(next);}
  }
  /// <summary>
  /// Reads an embedded resource into memory; a missing or empty resource throws before Install has
  /// changed anything.
  /// </summary>
  static byte[] Payload(string resource){
   using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)){if(s==null)throw new IOException("Installationsdatei fehlt: "+resource);using(var m=new MemoryStream()){s.CopyTo(m);if(m.Length==0)throw new IOException("Leere Installationsdatei: "+resource);return m.ToArray();}}
  }
  /// <summary>
  /// Polls every 100 ms for up to 10 seconds. An app that takes 3 s to exit needs about 30 polls,
  /// and a timeout throws.
  /// </summary>
  public static void Stop(bool restore){
   var user=WindowsIdentity.GetCurrent().User.Value;
   bool requested=false;
   var deadline=DateTime.UtcNow.AddSeconds(10);
   while(DateTime.UtcNow<deadline){
    bool free;
    // If this call creates the mutex, no instance holds it, and the using block releases it again
    // at once.
    using(var mutex=new Mutex(false,"Local\\ZENVITIA.Desktop."+user+".instance",out free)){if(free)return;}
    if(!requested){
     // The restore or quit event is signalled once; if the app has not created it yet, the next
     // poll tries again.
     try{using(var command=EventWaitHandle.OpenExisting("Local\\ZENVITIA.Desktop."+user+"."+(restore?"restore":"quit"))){command.Set();requested=true;}}catch(WaitHandleCannotBeOpenedException){}
    }
    Thread.Sleep(100);
   }
   throw new IOException("ZENVITIA Desktop beendet sich noch nicht. Bitte das Programm schließen und erneut versuchen.");
  }
  public static void CheckTarget(string root,bool test){
   var full=Path.GetFullPath(root);
   var ownRoot=Path.GetFullPath(Root);
   // Both paths are normalised and compared without regard to case; test mode also accepts folders
   // whose path starts with the temp folder followed by GalteTra-Test-.
   if(!full.Equals(ownRoot,StringComparison.OrdinalIgnoreCase) && !(test && full.StartsWith(Path.Combine(Path.GetTempPath(),"GalteTra-Test-"),StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Ungültiger Installationsordner.");
   // Every existing ancestor up to the drive root is checked, so a junction or symbolic link
   // anywhere above the target is rejected.
   for(var current=new DirectoryInfo(full);current!=null;current=current.Parent)if(current.Exists&&(current.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Installationsordner darf kein Verzeichnislink sein.");
  }
  /// <summary>
  /// An exception thrown by checkpoint at "staged", "file:&lt;name&gt;" or "registered" takes the
  /// same rollback path as a real failure.
  /// </summary>
  public static void Install(string root,bool register,bool test,Action<string> checkpoint=null){
   CheckTarget(root,test);
   var payload=new[]{Payload("App.exe"),Payload("Uninstall.exe"),Payload("Readme.txt")};
   var previous=new Dictionary<string,byte[]>();
   // A null entry means the file did not exist, so the rollback deletes it instead of rewriting
   // it.
   foreach(var name in Files){var file=Path.Combine(root,name); if(File.Exists(file) && (File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new IOException("Programmdateien dürfen keine Dateilinks sein.");previous[name]=File.Exists(file)?File.ReadAllBytes(file):null;}
   var registryPrevious=register?RegistryBackup():null;
   var linkPrevious=register&&File.Exists(Link)?File.ReadAllBytes(Link):null;
   // Each flag is set just before its step starts, so a step that fails partway is still undone.
   bool rootExisted=Directory.Exists(root),registerChanged=false,linkChanged=false;
   var changed=new List<string>();
   try{
    Directory.CreateDirectory(root);
    if(checkpoint!=null)checkpoint("staged");
    for(int i=0;i<Files.Length;i++){var name=Files[i];WriteAtomic(Path.Combine(root,name),payload[i]);changed.Add(name);if(checkpoint!=null)checkpoint("file:"+name);}
    if(register){registerChanged=true;
     using(var key=Registry.CurrentUser.CreateSubKey(UninstallKey)){
     key.SetValue("DisplayName","ZENVITIA Desktop");
     key.SetValue("DisplayVersion","0.4.6 Beta");
     key.SetValue("Publisher","ZENVITIA");
     key.SetValue("InstallLocation",root);
     key.SetValue("UninstallString","\""+Path.Combine(root,"Uninstall.exe")+"\" --uninstall");
     key.SetValue("DisplayIcon",Path.Combine(root,"ZENVITIA.Desktop.exe"));
     key.SetValue("NoModify",1,RegistryValueKind.DWord);
     key.SetValue("NoRepair",1,RegistryValueKind.DWord);
     // The size is in kilobytes plus 100: a 2,097,152-byte exe gives 2048 + 100 = 2148.
     key.SetValue("EstimatedSize",(int)(new FileInfo(Path.Combine(root,"ZENVITIA.Desktop.exe")).Length/1024+100),RegistryValueKind.DWord);
     }
     linkChanged=true; Shortcut(Link,Path.Combine(root,"ZENVITIA.Desktop.exe"),"--settings");
    }
    if(checkpoint!=null)checkpoint("registered");
   }catch(Exception ex){
    var failures=new List<Exception>();
    // Each undo step has its own try, so one failure is collected and the remaining steps still
    // run.
    for(int i=changed.Count-1;i>=0;i--){var name=changed[i];try{var file=Path.Combine(root,name);if(previous[name]==null){if(File.Exists(file))File.Delete(file);}else WriteAtomic(file,previous[name]);}catch(Exception writeFailure){failures.Add(writeFailure);}}
    if(register){if(registerChanged)try{RegistryRestore(registryPrevious);}catch(Exception registryFailure){failures.Add(registryFailure);}if(linkChanged)try{if(linkPrevious==null){if(File.Exists(Link))File.Delete(Link);}else WriteAtomic(Link,linkPrevious);}catch(Exception linkFailure){failures.Add(linkFailure);}}
    // The folder is deleted only if this run created it and it is empty again.
    if(!rootExisted)try{if(Directory.Exists(root)&&Directory.GetFileSystemEntries(root).Length==0)Directory.Delete(root);}catch(Exception folderFailure){failures.Add(folderFailure);}
    // The original exception goes first; Setup checks for AggregateException to tell an incomplete
    // rollback apart from a full one.
    if(failures.Count>0){failures.Insert(0,ex);throw new AggregateException("Installation fehlgeschlagen; die bisherige Version konnte nicht vollständig wiederhergestellt werden. Bitte setup.log prüfen.",failures);}
    throw new IOException("Installation fehlgeschlagen. Der vorherige Zustand wurde wiederhergestellt. "+ex.Message,ex);
   }
  }
  /// <summary>
  /// Creates the .lnk through the WScript.Shell COM object by late binding; the working directory
  /// is the target's folder, and both COM objects are released even if saving fails.
  /// </summary>
  static void Shortcut(string file,string target,string args){
   var type=Type.GetTypeFromProgID("WScript.Shell");
   var shell=Activator.CreateInstance(type);
   object shortcut=null;
   try{
    shortcut=type.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{file});
    var link=shortcut.GetType();
    link.InvokeMember("TargetPath",BindingFlags.SetProperty,null,shortcut,new object[]{target});
    link.InvokeMember("Arguments",BindingFlags.SetProperty,null,shortcut,new object[]{args});
    link.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,shortcut,new object[]{Path.GetDirectoryName(target)});
    link.InvokeMember("Save",BindingFlags.InvokeMethod,null,shortcut,null);
   }finally{if(shortcut!=null)System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);}
  }
  /// <summary>
  /// Deletes only the listed files, the folder only when it is empty, then the uninstall key tree,
  /// the per-user Run value and the shortcut.
  /// </summary>
  public static void Remove(string root,bool register,bool test){
  CheckTarget(root,test);
  foreach(var name in Files){var file=Path.Combine(root,name);if(File.Exists(file))File.Delete(file);}
  if(Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length==0)Directory.Delete(root);
  if(register){
   Registry.CurrentUser.DeleteSubKeyTree(UninstallKey,false);
   using(var run=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true))if(run!=null)run.DeleteValue("ZENVITIA Desktop",false);
   if(File.Exists(Link))File.Delete(Link);
  }
 }
 }
}
