/*
 * Entry point of the uninstaller. Run without arguments, it asks for confirmation, copies itself
 * to the temp folder, starts the copy with --cleanup and its own process id, and exits. The copy
 * waits for that process to end, asks the running app to restore and quit, runs the app with
 * --restore, and then removes the installation. Install checks requirements, stops the app and
 * installs, restarting a previously running app if the rollback was complete.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
namespace GalteTra {
 static class Setup {
  /// <summary>
  /// Every error is swallowed, so logging can never replace the exception being reported.
  /// </summary>
  static void Log(string text){try{Directory.CreateDirectory(InstallCore.Data);File.AppendAllText(Path.Combine(InstallCore.Data,"setup.log"),DateTime.Now.ToString("s")+" "+text+Environment.NewLine);}catch{}}
  static bool Running(){
   var user=WindowsIdentity.GetCurrent().User.Value;
   // OpenExisting succeeds only while some process still has the instance mutex open.
   try{using(Mutex.OpenExisting("Local\\ZENVITIA.Desktop."+user+".instance")){return true;}}catch(WaitHandleCannotBeOpenedException){return false;}
  }
  static bool Install(){
   Requirements.Check();
   // This is captured before Stop, which ends the app.
   var wasRunning=Running();
   try{
    Log("Installation 0.4.6 gestartet");
    InstallCore.Stop(false);
    InstallCore.Install(InstallCore.Root,true,false);
    Log("Installation erfolgreich");
    return wasRunning;
   }catch(Exception ex){
    Log(ex.ToString());
    // No restart after an AggregateException, because the rollback left the files in an uncertain
    // state.
    if(wasRunning&&!(ex is AggregateException)&&File.Exists(Path.Combine(InstallCore.Root,"ZENVITIA.Desktop.exe")))
     try{var p=new ProcessStartInfo(Path.Combine(InstallCore.Root,"ZENVITIA.Desktop.exe"),"--background");p.UseShellExecute=false;p.CreateNoWindow=true;p.WindowStyle=ProcessWindowStyle.Hidden;Process.Start(p);}
     catch(Exception restart){Log("Neustart der vorherigen App fehlgeschlagen: "+restart);}
    throw;
   }
  }
  [STAThread] static void Main(string[] args){
   Application.EnableVisualStyles();
   try{
    if(args.Length>0&&args[0]=="--cleanup"){
     // A missing or non-numeric id throws and reaches the outer catch.
     int parent=int.Parse(args[1]);
     try{
      var creator=Process.GetProcessById(parent);
      if(!creator.WaitForExit(10000))
       throw new IOException("Das Deinstallationsfenster ist noch geöffnet. Bitte schließen und erneut versuchen.");
     }catch(ArgumentException){}
     InstallCore.Stop(true);
     var app=Path.Combine(InstallCore.Root,"ZENVITIA.Desktop.exe");
     if(File.Exists(app)){
      var restore=new ProcessStartInfo(app,"--restore");
      restore.UseShellExecute=false;restore.CreateNoWindow=true;
      var process=Process.Start(restore);process.WaitForExit(10000);
      // A failed or timed-out restore aborts here, before any file is removed.
      if(!process.HasExited||process.ExitCode!=0)throw new IOException("Der ursprüngliche Hintergrund konnte nicht wiederhergestellt werden.");
     }
     InstallCore.Remove(InstallCore.Root,true,false);Log("Deinstallation erfolgreich; Profile erhalten");
     // Here --silent counts only as the third argument, whereas the catch below accepts it
     // anywhere.
     if(args.Length<3||args[2]!="--silent")MessageBox.Show("ZENVITIA Desktop wurde deinstalliert. Deine Profile und Bilder bleiben für eine spätere Installation erhalten.","ZENVITIA Desktop");
     return;
    }
    if(MessageBox.Show("ZENVITIA Desktop deinstallieren und den ursprünglichen Hintergrund wiederherstellen?\n\nDeine Profile und Bilder bleiben erhalten.","ZENVITIA Desktop",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
    // The cleanup runs from a temp copy, so the Uninstall.exe in Root is not in use and can be
    // deleted.
    var copy=Path.Combine(Path.GetTempPath(),"ZENVITIA-Uninstall-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(Application.ExecutablePath,copy);
    var cleanup=new ProcessStartInfo(copy,"--cleanup "+Process.GetCurrentProcess().Id);cleanup.UseShellExecute=false;cleanup.CreateNoWindow=true;Process.Start(cleanup);
   }catch(Exception ex){
    Environment.ExitCode=1;
    Log(ex.ToString());
    if(Array.IndexOf(args,"--silent")<0)MessageBox.Show(ex.Message,"ZENVITIA Desktop · Fehler",MessageBoxButtons.OK,MessageBoxIcon.Error);
   }
  }
 }
}
