/*
 * Installs, updates and removes a per-user desktop app under LocalApplicationData, through a small
 * setup window or command-line modes. Setup.Main picks the mode from the arguments. The window and
 * --install-no-launch go through Setup.Install, which checks Requirements, asks a running instance
 * to quit through InstallCore.Stop, then calls InstallCore.Install. InstallCore.Install snapshots
 * the earlier files, registry values and shortcut before writing, so a failure part-way rolls them
 * back. The --cleanup mode stops the app in restore mode, runs its --restore step and then calls
 * InstallCore.Remove, which does not touch the Data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GalteTra {
 public static class InstallCore {
  public static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","ZENVITIA Desktop");
  public static readonly string Data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZENVITIA","Desktop");
  /// <summary>
  /// Target file names, paired by index with the payload array built in Install (App.exe,
  /// Uninstall.exe, Readme.txt), so the two orders must stay in step.
  /// </summary>
  static readonly string[] Files={"ZENVITIA.Desktop.exe","Uninstall.exe","Liesmich.txt"};
  const string UninstallKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZenvitiaDesktop";
  /// <summary>
  /// The only values RegistryBackup saves and RegistryRestore rewrites or deletes; they are the
  /// same names Install writes.
  /// </summary>
  static readonly string[] Values={"DisplayName","DisplayVersion","Publisher","InstallLocation","UninstallString","DisplayIcon","NoModify","NoRepair","EstimatedSize"};
  /// <summary>
  /// Keeps the value kind with the raw value, so a restore writes a DWord back as a DWord and an
  /// expandable string as expandable.
  /// </summary>
  sealed class ValueBackup { public object Value; public RegistryValueKind Kind; }
  static string Link{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),"Programs","ZENVITIA Desktop.lnk");}}
  /// <summary>
  /// Returns only the listed values that exist now; an absent key or value is left out of the
  /// dictionary, which RegistryRestore then treats as "delete". DoNotExpandEnvironmentNames keeps
  /// %VAR% text unexpanded for the rewrite.
  /// </summary>
  static Dictionary<string,ValueBackup> RegistryBackup(){
   var previous=new Dictionary<string,ValueBackup>();
   using(var key=Registry.CurrentUser.OpenSubKey(UninstallKey))if(key!=null)foreach(var name in Values){var value=key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);if(value!=null)previous[name]=new ValueBackup{Value=value,Kind=key.GetValueKind(name)};}
   return previous;
  }
  /// <summary>
  /// Puts the uninstall key back to the snapshot, then deletes the key if it ended up with no
  /// values and no subkeys, so a first install that failed leaves no empty entry behind.
  /// </summary>
  static void RegistryRestore(Dictionary<string,ValueBackup> previous){
   using(var key=Registry.CurrentUser.CreateSubKey(UninstallKey))foreach(var name in Values){if(previous.ContainsKey(name))key.SetValue(name,previous[name].Value,previous[name].Kind);else key.DeleteValue(name,false);}
   using(var key=Registry.CurrentUser.OpenSubKey(UninstallKey))if(key!=null&&key.ValueCount==0&&key.SubKeyCount==0)Registry.CurrentUser.DeleteSubKey(UninstallKey,false);
  }
  /// <summary>
  /// Writes to a uniquely named sibling file first, then replaces or moves it over the target, so
  /// the target never holds a half-written file. The finally clause removes the temp file only when
  /// the swap did not happen.
  /// </summary>
  static void WriteAtomic(string file,byte[] content){string temp=file+"."+Guid.NewGuid().ToString("N")+".new";try{File.WriteAllBytes(temp,content);if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);}finally{if(File.Exists(temp))File.Delete(temp);}}
  /// <summary>
  /// Reads an embedded resource fully into memory; a missing or zero-length resource throws instead
  /// of installing an empty file.
  /// </summary>
  static byte[] Payload(string resource){
   using(Stream input=Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
    {
     if(input==null)throw new IOException("Installationsdatei fehlt: "+resource);
     using(var output=new MemoryStream()){input.CopyTo(output);if(output.Length==0)throw new IOException("Leere Installationsdatei: "+resource);return output.ToArray();}
    }
  }
  /// <summary>
  /// Polls for up to 10 seconds, every 100 ms, until the per-user instance mutex is free, and
  /// throws if it never is. The restore flag picks which named event is signalled: ".restore" or
  /// ".quit".
  /// </summary>
  public static void Stop(bool restore){
   string sid=WindowsIdentity.GetCurrent().User.Value; bool requested=false;
   var deadline=DateTime.UtcNow.AddSeconds(10);
   while(DateTime.UtcNow<deadline){
    // created is true only when no other process holds the name; disposing at once keeps this
    // check from holding the mutex itself.
    bool created; using(var mutex=new Mutex(false,@"Local\ZENVITIA.Desktop."+sid+".instance",out created)){if(created)return;}
    // The event is set at most once; if the app has not created it yet, the open fails and the
    // next pass tries again.
    if(!requested)try{using(var quit=EventWaitHandle.OpenExisting(@"Local\ZENVITIA.Desktop."+sid+(restore?".restore":".quit")))quit.Set();requested=true;}catch(WaitHandleCannotBeOpenedException){}
    Thread.Sleep(100);
   }
   throw new IOException("ZENVITIA Desktop beendet sich noch nicht. Bitte das Programm schließen und erneut versuchen.");
  }
  /// <summary>
  /// Only the fixed Root is accepted, or in test mode a folder under the temp path starting with
  /// GalteTra-Test-. Every existing ancestor is checked, not just the target.
  /// </summary>
  public static void CheckTarget(string root,bool test){string full=Path.GetFullPath(root),expected=Path.GetFullPath(Root);if(!full.Equals(expected,StringComparison.OrdinalIgnoreCase)&&(!test||!full.StartsWith(Path.Combine(Path.GetTempPath(),"GalteTra-Test-"),StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Ungültiger Installationsordner.");for(var current=new DirectoryInfo(full);current!=null;current=current.Parent)if(current.Exists&&(current.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Installationsordner darf kein Verzeichnislink sein.");}
  /// <summary>
  /// checkpoint is called after staging, after each file and after registration; an exception it
  /// throws is handled like any other failure and triggers the full rollback.
  /// </summary>
  public static void Install(string root,bool register,bool test,Action<string> checkpoint=null){
   // All payloads are loaded before anything on disk changes, so a missing resource fails with
   // nothing to undo.
   CheckTarget(root,test);byte[][] content={Payload("App.exe"),Payload("Uninstall.exe"),Payload("Readme.txt")};var previous=new Dictionary<string,byte[]>();
   // Existing files are kept whole in memory; a null entry marks a file that did not exist, which
   // rollback deletes instead of restoring.
   foreach(string item in Files){string old=Path.Combine(root,item);if(File.Exists(old)&&(File.GetAttributes(old)&FileAttributes.ReparsePoint)!=0)throw new IOException("Programmdateien dürfen keine Dateilinks sein.");previous[item]=File.Exists(old)?File.ReadAllBytes(old):null;}
   var registryBefore=register?RegistryBackup():null;
   // The flags record what was really changed, so the catch block only undoes steps that began.
   byte[] linkBefore=register&&File.Exists(Link)?File.ReadAllBytes(Link):null;bool rootExisted=Directory.Exists(root),registryWritten=false,linkWritten=false;var touched=new List<string>();
   try{
    Directory.CreateDirectory(root);
    if(checkpoint!=null)checkpoint("staged");
    // A file is added to touched only after its swap succeeds, so rollback never rewrites a file
    // that was not replaced.
    for(int index=0;index<Files.Length;index++){string item=Files[index];WriteAtomic(Path.Combine(root,item),content[index]);touched.Add(item);if(checkpoint!=null)checkpoint("file:"+item);}
    // registryWritten is set before the key is opened so a half-written key is still restored.
    // EstimatedSize is in kilobytes: a 2,048,000-byte exe gives 2000 + 100 = 2100.
    if(register){registryWritten=true;using(var uninstall=Registry.CurrentUser.CreateSubKey(UninstallKey)){uninstall.SetValue("DisplayName","ZENVITIA Desktop");uninstall.SetValue("DisplayVersion","0.4.6 Beta");uninstall.SetValue("Publisher","ZENVITIA");uninstall.SetValue("InstallLocation",root);uninstall.SetValue("UninstallString","\""+Path.Combine(root,"Uninstall.exe")+"\" --uninstall");uninstall.SetValue("DisplayIcon",Path.Combine(root,"ZENVITIA.Desktop.exe"));uninstall.SetValue("NoModify",1,RegistryValueKind.DWord);uninstall.SetValue("NoRepair",1,RegistryValueKind.DWord);uninstall.SetValue("EstimatedSize",(int)(new FileInfo(Path.Combine(root,"ZENVITIA.Desktop.exe")).Length/1024+100),RegistryValueKind.DWord);}
     // linkWritten is set before Shortcut runs for the same reason: a partly saved link is still
     // rolled back.
     linkWritten=true;Shortcut(Link,Path.Combine(root,"ZENVITIA.Desktop.exe"),"--settings");}
    if(checkpoint!=null)checkpoint("registered");
   }catch(Exception error){
    var cleanupErrors=new List<Exception>();
    // Files are undone in reverse order, each in its own try, so one failed restore does not stop
    // the others.
    for(int index=touched.Count-1;index>=0;index--){string item=touched[index];try{string path=Path.Combine(root,item);if(previous[item]==null){if(File.Exists(path))File.Delete(path);}else WriteAtomic(path,previous[item]);}catch(Exception cleanupError){cleanupErrors.Add(cleanupError);}}
    if(register){if(registryWritten)try{RegistryRestore(registryBefore);}catch(Exception cleanupError){cleanupErrors.Add(cleanupError);}}
    if(register){if(linkWritten)try{if(linkBefore==null){if(File.Exists(Link))File.Delete(Link);}else WriteAtomic(Link,linkBefore);}catch(Exception cleanupError){cleanupErrors.Add(cleanupError);}}
    // The folder is removed only if this run created it and it is empty again.
    if(!rootExisted)try{if(Directory.Exists(root)&&Directory.GetFileSystemEntries(root).Length==0)Directory.Delete(root);}catch(Exception cleanupError){cleanupErrors.Add(cleanupError);}
    // The original error goes first in the AggregateException; Setup.Install uses this type to
    // tell that the rollback was incomplete.
    if(cleanupErrors.Count>0){cleanupErrors.Insert(0,error);throw new AggregateException("Installation fehlgeschlagen; die bisherige Version konnte nicht vollständig wiederhergestellt werden. Bitte setup.log prüfen.",cleanupErrors);}
    throw new IOException("Installation fehlgeschlagen. Der vorherige Zustand wurde wiederhergestellt. "+error.Message,error);
   }
  }
  /// <summary>
  /// Creates the .lnk through late-bound WScript.Shell COM calls and releases both COM objects in
  /// finally, even when a property set or Save fails.
  /// </summary>
  static void Shortcut(string file,string target,string args){Type type=Type.GetTypeFromProgID("WScript.Shell");object shell=Activator.CreateInstance(type);object link=null;try{link=type.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{file});Type t=link.GetType();t.InvokeMember("TargetPath",BindingFlags.SetProperty,null,link,new object[]{target});t.InvokeMember("Arguments",BindingFlags.SetProperty,null,link,new object[]{args});t.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,link,new object[]{Path.GetDirectoryName(target)});t.InvokeMember("Save",BindingFlags.InvokeMethod,null,link,null);}finally{if(link!=null)Marshal.FinalReleaseComObject(link);Marshal.FinalReleaseComObject(shell);}}
  /// <summary>
  /// Deletes only the three known files and the folder only when empty. With register it also
  /// removes the uninstall key tree, the Run autostart value and the Start menu shortcut.
  /// </summary>
  public static void Remove(string root,bool register,bool test){CheckTarget(root,test);foreach(string item in Files){string path=Path.Combine(root,item);if(File.Exists(path))File.Delete(path);}if(Directory.Exists(root)&&Directory.GetFileSystemEntries(root).Length==0)Directory.Delete(root);if(register){Registry.CurrentUser.DeleteSubKeyTree(UninstallKey,false);using(RegistryKey run=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true))if(run!=null)run.DeleteValue("ZENVITIA Desktop",false);if(File.Exists(Link))File.Delete(Link);}}
 }
 static class Setup {
  /// <summary>
  /// Logging is best effort: any failure to create the folder or append is swallowed so logging
  /// cannot break setup.
  /// </summary>
  static void Log(string text){try{Directory.CreateDirectory(InstallCore.Data);File.AppendAllText(Path.Combine(InstallCore.Data,"setup.log"),DateTime.Now.ToString("s")+" "+text+Environment.NewLine);}catch{}}
  /// <summary>
  /// Only checks whether the instance mutex exists, without taking it.
  /// </summary>
  static bool Running(){string sid=WindowsIdentity.GetCurrent().User.Value;try{using(Mutex.OpenExisting(@"Local\ZENVITIA.Desktop."+sid+".instance"))return true;}catch(WaitHandleCannotBeOpenedException){return false;}}
  /// <summary>
  /// Returns whether the app was running before, so the caller can start it again. On failure, the
  /// old app is relaunched in the background only when it had been running, rollback was complete
  /// and its exe is still there; the error is then rethrown.
  /// </summary>
  static bool Install(){Requirements.Check();bool restart=Running();try{Log("Installation 0.4.6 gestartet");InstallCore.Stop(false);InstallCore.Install(InstallCore.Root,true,false);Log("Installation erfolgreich");return restart;}catch(Exception error){Log(error.ToString());if(restart&&!(error is AggregateException)&&File.Exists(Path.Combine(InstallCore.Root,"ZENVITIA.Desktop.exe")))try{Process.Start(new ProcessStartInfo(Path.Combine(InstallCore.Root,"ZENVITIA.Desktop.exe"),"--background"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden});}catch(Exception restartError){Log("Neustart der vorherigen App fehlgeschlagen: "+restartError);}throw;}}
  [STAThread] static void Main(string[] args){
   Application.EnableVisualStyles();
   try{
    // --cleanup takes the uninstall process id and waits up to 10 seconds for it to exit; an
    // ArgumentException means it has already gone. The app's --restore run must exit with code 0
    // within 10 seconds before files are removed.
    if(args.Length>0&&args[0]=="--cleanup"){int parent=int.Parse(args[1]);try{if(!Process.GetProcessById(parent).WaitForExit(10000))throw new IOException("Das Deinstallationsfenster ist noch geöffnet. Bitte schließen und erneut versuchen.");}catch(ArgumentException){}InstallCore.Stop(true);string app=Path.Combine(InstallCore.Root,"ZENVITIA.Desktop.exe");if(File.Exists(app)){Process restore=Process.Start(new ProcessStartInfo(app,"--restore"){UseShellExecute=false,CreateNoWindow=true});restore.WaitForExit(10000);if(!restore.HasExited||restore.ExitCode!=0)throw new IOException("Der ursprüngliche Hintergrund konnte nicht wiederhergestellt werden.");}InstallCore.Remove(InstallCore.Root,true,false);Log("Deinstallation erfolgreich; Profile erhalten");if(!(args.Length>=3&&args[2]=="--silent"))MessageBox.Show("ZENVITIA Desktop wurde deinstalliert. Deine Profile und Bilder bleiben für eine spätere Installation erhalten.","ZENVITIA Desktop");return;}
    // A failed check throws, so the outer catch sets exit code 1.
    if(args.Length>0&&args[0]=="--check"){Requirements.Check();return;}
    if(args.Length>0&&args[0]=="--install-no-launch"){Install();return;}
    var form=new Form{Text="ZENVITIA Desktop installieren",ClientSize=new Size(640,400),StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,Font=new Font("Segoe UI",10),BackColor=Color.FromArgb(24,25,29),ForeColor=Color.White};
    var title=new Label{Text="ZENVITIA DESKTOP",Font=new Font("Segoe UI",22,FontStyle.Bold),ForeColor=Color.FromArgb(242,138,32),Location=new Point(24,24),AutoSize=true};form.Controls.Add(title);
    form.Controls.Add(new Label{Text="Version 0.4.6 Beta · Windows 11 x64\nInstallation für dein Benutzerkonto, ohne Administrator.\n\nProfile und Bilder bleiben bei einem Update erhalten.\nBei einem Fehler wird die vorherige Installation wiederhergestellt.",Location=new Point(26,82),Size=new Size(588,124)});
    // Probe runs once when the window opens; a problem both shows in red and keeps the install
    // button disabled.
    var problem=Requirements.Probe();var status=new Label{Text=problem??"Voraussetzungen erfüllt: Windows 11 x64 und .NET Framework 4.8+",Location=new Point(26,212),Size=new Size(588,58),ForeColor=problem==null?Color.LightGreen:Color.LightSalmon};form.Controls.Add(status);
    var launch=new CheckBox{Text="Nach der Installation Einstellungen öffnen",Checked=true,Location=new Point(26,282),AutoSize=true};form.Controls.Add(launch);
    var install=new Button{Text=File.Exists(Path.Combine(InstallCore.Root,"ZENVITIA.Desktop.exe"))?"Aktualisieren":"Installieren",Location=new Point(458,340),Size=new Size(150,38),BackColor=Color.FromArgb(242,138,32),ForeColor=Color.Black,Enabled=problem==null};form.Controls.Add(install);
    // ControlBox is hidden while installing so the window cannot be closed mid-run. installed
    // separates a failed install from a failed launch. The app starts with --settings when the box
    // is ticked, otherwise with --background only if it had been running.
    install.Click+=delegate{install.Enabled=false;form.ControlBox=false;status.Text="Installation läuft …";status.Refresh();bool installed=false;try{bool restart=Install();installed=true;status.Text="Installation erfolgreich.";status.Refresh();if(launch.Checked||restart)Process.Start(Path.Combine(InstallCore.Root,"ZENVITIA.Desktop.exe"),launch.Checked?"--settings":"--background");form.Close();}catch(Exception error){MessageBox.Show((installed?"Die Installation ist abgeschlossen, aber die App konnte nicht gestartet werden. Bitte den Startmenüeintrag verwenden.\n":"")+error.Message,installed?"Start nicht möglich":"Installation fehlgeschlagen");install.Enabled=true;form.ControlBox=true;status.Text=installed?"Installiert · bitte über das Startmenü öffnen":"Installation fehlgeschlagen · vorheriger Zustand wiederhergestellt oder Fehlerprotokoll prüfen";}};
    Application.Run(form);
   }catch(Exception error){Environment.ExitCode=1;Log(error.ToString());if(Array.IndexOf(args,"--silent")<0)MessageBox.Show(error.Message,"ZENVITIA Desktop · Fehler",MessageBoxButtons.OK,MessageBoxIcon.Hand);}
  }
 }
 /// <summary>
 /// Layout follows the native SYSTEM_INFO structure; only the low 16 bits of the first field hold
 /// the processor architecture, hence the mask in Probe.
 /// </summary>
 public static class Requirements{[StructLayout(LayoutKind.Sequential)]struct SystemInfo{public uint Architecture,PageSize;public nint Minimum,Maximum;public nuint Mask;public uint Count,Type,Granularity;public ushort Level,Revision;}[DllImport("kernel32.dll")]static extern void GetNativeSystemInfo(out SystemInfo info);
 /// <summary>
 /// Pure check, tested in order: Windows version and product type, then architecture, then .NET
 /// release. The first failure's message is returned; null means every requirement is met.
 /// </summary>
 public static string Evaluate(int major,int build,string product,int architecture,int release){if(major!=10||build<22000||!string.Equals(product,"WinNT",StringComparison.OrdinalIgnoreCase))return "Diese Version ist für Windows 11 vorgesehen. Windows 10 wird erst später geprüft.";if(architecture!=9)return "Diese Beta ist derzeit für Windows 11 auf x64-PCs vorgesehen. ARM64 ist noch nicht geprüft.";if(release<528040)return "Benötigt wird .NET Framework 4.8 oder neuer. Bitte Windows aktualisieren und die Installation erneut starten.";return null;}
 /// <summary>
 /// Missing registry keys fall back to release 0 and an empty product type, which Evaluate rejects.
 /// GetNativeSystemInfo reports the machine's own architecture even when this process runs as
 /// 32-bit.
 /// </summary>
 public static string Probe(){int release=0;string product="";using(RegistryKey hive=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry32))using(RegistryKey net=hive.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))if(net!=null)release=Convert.ToInt32(net.GetValue("Release",0));using(RegistryKey os=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions"))if(os!=null)product=Convert.ToString(os.GetValue("ProductType",""));SystemInfo info;GetNativeSystemInfo(out info);var version=Environment.OSVersion.Version;return Evaluate(version.Major,version.Build,product,(int)info.Architecture&0xffff,release);}
 /// <summary>
 /// Turns a Probe message into an InvalidOperationException for callers that must stop.
 /// </summary>
 public static void Check(){string problem=Probe();if(problem!=null)throw new InvalidOperationException(problem);}
}}
