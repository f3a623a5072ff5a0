/*
 * Runs a Windows Forms launcher that finds the client install folder and starts an embedded
 * PowerShell script in a hidden process to install, update, recover or launch the client. The
 * constructor picks the install root and builds the window. Begin copies one of the embedded
 * scripts to a unique folder and starts it. A 150 ms timer drives Poll, which reads the JSON
 * status file that run writes, updates the labels and progress bar, and handles the exit code once
 * the process ends. Only one script process runs at a time, tracked by job, and the form refuses
 * to close while it runs or while it waits for the game window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace QualeVan {
/// <summary>
/// Thrown when the installed client fails inspection. launcherOnly true means no client is present,
/// so the player is told to install; false means the files are damaged, so the player is told to
/// repair. Begin catches it and shows PlayerTitle and PlayerMessage in place of a generic error.
/// </summary>
sealed class InstallationException : IOException { internal readonly string PlayerTitle; internal readonly string PlayerMessage; internal readonly bool LauncherOnly; internal InstallationException(bool launcherOnly,Exception cause):base("Installation check failed",cause){LauncherOnly=launcherOnly;PlayerTitle=launcherOnly?"Client not installed":"Installation incomplete";
 PlayerMessage=launcherOnly?"Click Install client to download and install the game. The launcher will verify the files, then let you play. An internet connection is required.":"Some client files are missing, unreadable or damaged. Click Repair client to download a verified client while keeping your existing files, settings and recovery data. You can also choose a new installation folder.";}}
sealed class Launcher : Form {[DllImport("shell32.dll",CharSet=CharSet.Unicode)] static extern int SetCurrentProcessExplicitAppUserModelID(string id); readonly string locationFile; string root; bool privateTestInstall; bool explicitInstallation; readonly JavaScriptSerializer json = new JavaScriptSerializer();
 readonly Color gold = Color.FromArgb(220,186,112); Label status,version; Button play,recover,close; ComboBox renderer; ProgressBar progress; Timer timer=new Timer();
 /// <summary>
 /// statusPath and logPath are new for each run. phase and warning hold the last values read from
 /// the status file. prepared records whether the run was prepare-only. awaitingGame is the UTC
 /// time the game launch was reported, and stays null when nothing is being waited for.
 /// </summary>
 Process job; string statusPath,logPath,phase="",warning="",diagnosticDetails=""; bool prepared,installationBlocked,bootstrapOperation; DateTime? awaitingGame;

 /// <summary>
 /// The app user model ID is set before any window exists, so the taskbar groups the launcher under
 /// that ID rather than under the executable path.
 /// </summary>
 [STAThread] static void Main(){SetCurrentProcessExplicitAppUserModelID("QualeVan.TEST.Launcher");Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new Launcher());}
 Launcher(){ locationFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"QualeVan","launcher-installation.txt"); string directory=AppDomain.CurrentDomain.BaseDirectory;
  // The exe folder is used as a portable root if it already holds .mossmere or releases. Otherwise
  // the root defaults to LocalAppData\QualeVan\TEST, and a saved rooted path replaces that
  // default. Relative or unreadable saved values are ignored.
  root=Directory.Exists(Path.Combine(directory,".mossmere"))||Directory.Exists(Path.Combine(directory,"releases"))?directory:Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"QualeVan","TEST"); if(root!=directory)try{var saved=File.ReadAllText(locationFile).Trim(); if(Path.IsPathRooted(saved))root=Path.GetFullPath(saved);}catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}
  // --installation-dir overrides both choices and sets explicitInstallation, which stops a later
  // folder pick from overwriting the saved location file.
  var arguments=Environment.GetCommandLineArgs(); for(int i=1;i<arguments.Length;i++)if(arguments[i]=="--installation-dir"&&i+1<arguments.Length){root=Path.GetFullPath(arguments[++i]);explicitInstallation=true;}else if(arguments[i]=="--private-test")privateTestInstall=true;
  Text="QualeVan — TEST launcher"; Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath); ClientSize=new Size(570,455); FormBorderStyle=FormBorderStyle.FixedSingle; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen;
  BackColor=Color.FromArgb(24,25,27); ForeColor=gold; Font=new Font("Segoe UI",10); AutoScaleMode=AutoScaleMode.Dpi;
  var title=Label("QualeVan",26,18,510,42); title.Font=new Font("Georgia",25,FontStyle.Bold); Label("Mossmere TEST · Windows",28,65,500,24);
  version=Label("Checking installed client…",28,105,500,24); status=Label("Checking the required game files…",28,140,510,104); progress=new ProgressBar(); progress.Style=ProgressBarStyle.Continuous; progress.SetBounds(28,251,512,14); Controls.Add(progress); Label("Graphics",28,286,80,26);
  renderer=new ComboBox(); renderer.DropDownStyle=ComboBoxStyle.DropDownList; renderer.SetBounds(112,283,180,28); renderer.Items.AddRange(new object[]{"DirectX","OpenGL"}); renderer.SelectedIndex=0; Controls.Add(renderer);
  // A saved value of exactly GL selects OpenGL. Any other content, or a missing file, leaves
  // DirectX selected.
  try{renderer.SelectedIndex=File.ReadAllText(Path.Combine(root,".mossmere","renderer.txt")).Trim()=="GL"?1:0;}catch(IOException){}catch(UnauthorizedAccessException){}
  // Play passes installationBlocked as both prepare and install. A blocked install therefore runs
  // the bootstrap script in prepare-only mode, and a normal install runs a full update and launch.
  play=Button("Play TEST",28,330,145); recover=Button("Recover previous",190,330,180); close=Button("Close",387,330,153); play.Enabled=recover.Enabled=false; play.Click+=delegate{Begin(installationBlocked,false,installationBlocked);}; recover.Click+=delegate{ if(MessageBox.Show(this,"Restore and open the previous verified TEST version? Retained releases and settings are preserved.","QualeVan recovery",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)Begin(false,true);}; close.Click+=delegate{Close();};
  // The link shows, in this order: the last exception text, the current run's log in Notepad, or
  // general install guidance.
  var details=new LinkLabel(); details.Text="Troubleshooting / technical details"; details.LinkColor=gold; details.SetBounds(28,390,500,26); Controls.Add(details); details.LinkClicked+=delegate{ if(diagnosticDetails!="")MessageBox.Show(this,diagnosticDetails,"QualeVan technical details"); else if(logPath!=null&&File.Exists(logPath))Process.Start("notepad.exe",Quote(logPath)); else MessageBox.Show(this,"Click Install client to download the game. Existing settings and retained releases are preserved. You can choose another installation folder below.","QualeVan");};
  // The folder pick is ignored while a script runs or the launcher waits for the game. After a
  // pick, the renderer choice is reloaded from the new folder, falling back to DirectX. The
  // location is saved only when no --installation-dir was given, and a prepare-only check then
  // runs on the new folder.
  var location=new LinkLabel(); location.Text="Choose installation folder"; location.LinkColor=gold; location.SetBounds(28,420,500,26); Controls.Add(location); location.LinkClicked+=delegate{ if(job!=null||awaitingGame!=null)return; using(var folder=new FolderBrowserDialog()){folder.Description="Choose a writable folder for the TEST client. Existing installations are retained.";folder.SelectedPath=root;if(folder.ShowDialog(this)==DialogResult.OK){root=folder.SelectedPath;logPath=null;try{renderer.SelectedIndex=File.ReadAllText(Path.Combine(root,".mossmere","renderer.txt")).Trim()=="GL"?1:0;}catch(IOException){renderer.SelectedIndex=0;}catch(UnauthorizedAccessException){renderer.SelectedIndex=0;}if(!explicitInstallation)try{Directory.CreateDirectory(Path.GetDirectoryName(locationFile));File.WriteAllText(locationFile,root);}catch(IOException){}catch(UnauthorizedAccessException){}Begin(true,false);}}};
  // Closing is cancelled while the script process is alive or the game window is awaited. Poll
  // clears awaitingGame before it calls Close, so its own close is not blocked.
  timer.Interval=150; timer.Tick+=delegate{Poll();}; FormClosing+=delegate(object sender,FormClosingEventArgs e){if((job!=null&&!job.HasExited)||awaitingGame!=null)e.Cancel=true;}; Shown+=delegate{timer.Start();Begin(true,false);}; }
 Label Label(string text,int x,int y,int w,int h){var l=new Label{Text=text}; l.SetBounds(x,y,w,h); Controls.Add(l); return l;}
 Button Button(string text,int x,int y,int w){var b=new Button{Text=text,BackColor=Color.FromArgb(38,39,42),ForeColor=gold,FlatStyle=FlatStyle.Flat}; b.FlatAppearance.BorderColor=gold; b.SetBounds(x,y,w,36);Controls.Add(b);return b;}
 /// <summary>
 /// Throws IOException when the file deserializes to null. Callers can then treat empty metadata
 /// the same way as an unreadable file.
 /// </summary>
 Dictionary<string,object> Read(string path){var value=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path));if(value==null)throw new IOException("Empty launcher metadata");return value;}
 /// <summary>
 /// Rejects quotes and line breaks, then doubles any trailing backslashes so they cannot escape the
 /// closing quote. For example, C:\Games\ becomes "C:\Games\\".
 /// </summary>
 static string Quote(string value){ if(value.IndexOfAny(new[]{'"','\r','\n'})>=0)throw new IOException("Unsupported installation path"); return '"'+Regex.Replace(value,@"(\\+)$","$1$1")+'"';}
 /// <summary>
 /// Accepts eight digits, a dot, more digits and an optional hyphen with 32 lowercase hex digits,
 /// for example 12345678.3. Any other id throws before it is joined under root\releases.
 /// </summary>
 string Release(object id){ string text=Convert.ToString(id); if(!Regex.IsMatch(text,@"^[0-9]{8}\.[0-9]+(?:-[a-f0-9]{32})?$"))throw new IOException("Invalid installation state; restore a retained state backup."); return Path.Combine(root,"releases",text);}
 /// <summary>
 /// Recover is always disabled here. RefreshRecovery turns it back on only when state.json has a
 /// non-null previous entry.
 /// </summary>
 void Busy(bool busy){play.Enabled=close.Enabled=renderer.Enabled=!busy;recover.Enabled=false;}
 /// <summary>
 /// Each call writes the embedded script into a fresh GUID-named folder. FileMode.CreateNew makes
 /// the copy fail rather than overwrite an existing file.
 /// </summary>
 string TrustedUpdaterEngine(){ string directory=Path.Combine(root,".mossmere","bootstrap",Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory); string engine=Path.Combine(directory,"Trusted-Updater.ps1"); using(var source=Assembly.GetExecutingAssembly().GetManifestResourceStream("QualeVan.TrustedUpdater")) using(var target=new FileStream(engine,FileMode.CreateNew,FileAccess.Write,FileShare.None))source.CopyTo(target); return engine;}
 /// <summary>
 /// The script variant comes from the host recorded in the current release's manifest. The loopback
 /// host forces Private, the expected public host keeps the default, and any other host throws. If
 /// state or manifest cannot be read, host stays null and the --private-test choice decides.
 /// </summary>
 string BootstrapEngine(){ string profile=privateTestInstall?"Private":"Public"; var statePath=Path.Combine(root,".mossmere","state.json"); if(File.Exists(statePath)){string host=null;try{var state=Read(statePath); var installed=Read(Path.Combine(Release(state["current"]),"CLIENT-MANIFEST.json")); host=Convert.ToString(installed["host"]);}catch(Exception){} if(host=="127.0.0.1"){profile="Private";}else if(host!=null&&host!="qualevan.org")throw new IOException("Unknown installation profile; choose a new folder.");} string directory=Path.Combine(root,".mossmere","bootstrap",Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory); string engine=Path.Combine(directory,"Install-Client.ps1"); using(var source=Assembly.GetExecutingAssembly().GetManifestResourceStream("QualeVan.Bootstrap."+profile)) using(var target=new FileStream(engine,FileMode.CreateNew,FileAccess.Write,FileShare.None))source.CopyTo(target); return engine;}
 /// <summary>
 /// Returns at once if a script is already running, so clicks made during a run are ignored.
 /// </summary>
 void Begin(bool prepare,bool rollback,bool install=false){ if(job!=null)return; string engine; InstalledClient installed;
  try{ diagnosticDetails="";
   // The install path skips inspection, because the client may not exist yet.
   if(install){ engine=BootstrapEngine(); version.Text="Installing client…";}
   else {installed=InstalledClient.Inspect(root); installationBlocked=false; engine=TrustedUpdaterEngine(); version.Text="Installed version: "+installed.Manifest["version"]+" · "+(renderer.SelectedIndex==1?"GL":"DX");}
   // A new scope GUID gives this run its own status and log files, so Poll never reads a report
   // left by an earlier run.
   bootstrapOperation=install; string mode=renderer.SelectedIndex==1?"GL":"DX"; if(!install)File.WriteAllText(Path.Combine(root,".mossmere","renderer.txt"),mode); string scope="launcher-"+Guid.NewGuid().ToString("N");statusPath=Path.Combine(root,".mossmere",scope+".json");logPath=Path.Combine(root,".mossmere",scope+".log");
   prepared=prepare;phase=warning="";
   // rollback adds -Rollback, and prepare adds -PrepareOnly. Both can be present in the same
   // command line.
   string arguments="-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File "+Quote(engine)+" -InstallRoot "+Quote(root)+" -Renderer "+mode+" -NoGui -StatusFile "+scope+".json"+(prepare?" -PrepareOnly":"")+(rollback?" -Rollback":"");
   // The Windows PowerShell path is built from the system folder. PSModulePath is removed from the
   // child's environment, and both output streams are redirected so no console window appears.
   var start=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),@"WindowsPowerShell\v1.0\powershell.exe"),arguments);start.UseShellExecute=false;start.CreateNoWindow=true;start.WindowStyle=ProcessWindowStyle.Hidden;start.RedirectStandardOutput=true;start.RedirectStandardError=true;start.WorkingDirectory=root;start.EnvironmentVariables.Remove("PSModulePath");job=new Process();job.StartInfo=start;
   // Standard output lines are appended to the log. Write failures are dropped so a locked log
   // cannot stop the run.
   job.OutputDataReceived+=delegate(object sender,DataReceivedEventArgs e){if(e.Data!=null)try{File.AppendAllText(logPath,e.Data+Environment.NewLine);}catch(IOException){}};
   job.ErrorDataReceived+=delegate(object sender,DataReceivedEventArgs e){if(e.Data!=null)try{File.AppendAllText(logPath+".errors",e.Data+Environment.NewLine);}catch(IOException){}};
   job.Start();job.BeginOutputReadLine();job.BeginErrorReadLine();Busy(true);status.Text=install?"Downloading the game client…":rollback?"Recovering the previous verified version…":"Checking for TEST updates…";progress.Style=ProgressBarStyle.Marquee;
  }catch(InstallationException instructions){installationBlocked=true;diagnosticDetails=instructions.ToString();Busy(false);renderer.Enabled=false;version.Text=instructions.PlayerTitle;status.Text=instructions.PlayerMessage;play.Text=instructions.LauncherOnly?"Install client":"Repair client";progress.Style=ProgressBarStyle.Continuous;progress.Value=0;}catch(Exception x){diagnosticDetails=x.ToString();if(job!=null){job.Dispose();job=null;}Busy(false);if(installationBlocked)version.Text="Client installation not finished";status.Text="The launcher could not start. Close any running game, check that this folder is writable, or choose a new installation folder. Technical details are available below.";play.Text=installationBlocked?"Retry installation":"Retry";progress.Style=ProgressBarStyle.Continuous;progress.Value=0;}}
 void Poll(){
  // The launcher closes once a process with the selected renderer's name has a main window and
  // runs from under root\releases. The match ignores case and includes the trailing separator, so
  // it never matches a sibling folder whose name only starts with releases.
  if(awaitingGame!=null){string name=renderer.SelectedIndex==1?"otclient_gl":"otclient_dx";foreach(var candidate in Process.GetProcessesByName(name))using(candidate)try{if(candidate.MainWindowHandle!=IntPtr.Zero&&candidate.MainModule.FileName.StartsWith(Path.Combine(root,"releases")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)){awaitingGame=null;Close();return;}}catch(System.ComponentModel.Win32Exception){}catch(InvalidOperationException){}
   // After 20 seconds with no matching window, the wait ends and the controls come back with a
   // retry prompt.
   if((DateTime.UtcNow-awaitingGame.Value).TotalSeconds>=20){awaitingGame=null;Busy(false);RefreshRecovery();play.Text="Retry";status.Text="The game window did not open. Check the update log or choose another graphics option.";}return;}
  if(job==null)return;
  // Read errors are ignored because the status file may be missing or half-written during a tick,
  // and the next tick retries. Percent below zero shows a marquee; other values are clamped, so
  // 130 shows as 100. For an error phase, the script's message is replaced with fixed text, except
  // for the already-running notice.
  try{var report=Read(statusPath);phase=Convert.ToString(report["phase"]);warning=Convert.ToString(report["warning"]);var message=Convert.ToString(report["message"]);status.Text=phase!="error"?message:bootstrapOperation?"The client could not be installed. Existing files were kept. Check your internet connection and retry, or choose a new installation folder.":message=="The TEST client is already running. Close it before updating."?message:"The client could not start. Your installed files were kept. Open technical details for help, then retry.";int percent=Convert.ToInt32(report["percent"]);progress.Style=percent<0?ProgressBarStyle.Marquee:ProgressBarStyle.Continuous;if(percent>=0)progress.Value=Math.Max(0,Math.Min(100,percent));if(Convert.ToString(report["version"])!="")version.Text="Installed version: "+report["version"]+" · "+(renderer.SelectedIndex==1?"GL":"DX");}catch(IOException){}catch(ArgumentException){}catch(KeyNotFoundException){}
  // WaitForExit after HasExited lets the redirected output finish before the exit code is read and
  // the process is disposed.
  if(!job.HasExited)return; job.WaitForExit(); int code=job.ExitCode; job.Dispose();job=null;
  // A successful bootstrap is inspected again, and if inspection fails the code is forced to 1 so
  // the failure paths below apply.
  if(bootstrapOperation && code==0){try{var installed=InstalledClient.Inspect(root);installationBlocked=false;version.Text="Installed version: "+installed.Manifest["version"]+" · "+(renderer.SelectedIndex==1?"GL":"DX");}catch(Exception x){code=1;phase="error";diagnosticDetails=x.ToString();status.Text="The installation is incomplete. Retry installation or choose a new folder.";}}
  if(bootstrapOperation && code!=0){version.Text="Client installation not finished";progress.Style=ProgressBarStyle.Continuous;progress.Value=0;}
  // Only a full run that reports the launched phase with exit code 0 or 2 starts the window wait.
  // The controls stay busy until the wait ends.
  if(!prepared && phase=="launched" && (code==0||code==2)){awaitingGame=DateTime.UtcNow;status.Text="Opening the TEST game window…";return;}
  // Old shortcut files are archived only after a successful prepare-only run.
  if(prepared && code==0){ArchiveLegacy();}
  Busy(false);play.Text=code==0?"Play TEST":installationBlocked?"Retry installation":"Retry";
  // A failure without an error phase gets a generic message. An error phase keeps the text already
  // set by the status report.
  if(code!=0 && phase!="error")status.Text="The client could not start. Open the update log for details.";
  else if(warning!="")status.Text=warning;
  // Blocked installs skip the recovery check and keep the renderer locked.
  if(!installationBlocked){RefreshRecovery();return;}
  renderer.Enabled=false;
 }
 void RefreshRecovery(){ try{var state=Read(Path.Combine(root,".mossmere","state.json"));recover.Enabled=state.ContainsKey("previous")&&state["previous"]!=null;}catch(Exception){recover.Enabled=false;}}
 /// <summary>
 /// The archive folder is created only when at least one listed file exists. Each file is moved
 /// separately, so one locked file does not stop the others from moving.
 /// </summary>
 void ArchiveLegacy(){var names=new[]{"Launch-Mossmere-DX.cmd","Launch-Mossmere-GL.cmd","Mossmere-Launcher.ps1","Recover-Mossmere-DX.cmd","Recover-Mossmere-GL.cmd","QualeVan TEST.cmd"};var archive=Path.Combine(root,".mossmere","legacy-launchers",Guid.NewGuid().ToString("N"));foreach(var name in names){var source=Path.Combine(root,name);if(File.Exists(source)){try{Directory.CreateDirectory(archive);File.Move(source,Path.Combine(archive,name));}catch(IOException){status.Text="Ready. Close old launchers to finish archiving legacy shortcuts.";}catch(UnauthorizedAccessException){status.Text="Ready. Legacy shortcuts could not be archived in this folder.";}}}}
 /// <summary>
 /// The process object is disposed but not killed, so a running script keeps going after the form
 /// is disposed.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing){timer.Dispose();if(job!=null)job.Dispose();}base.Dispose(disposing);}
}}
