/*
 * End-to-end tests that run the launcher's PowerShell engine under pwsh against a loopback HTTP
 * server and then check what it left under the install root. UpdateServer publishes the Client
 * file set as blobs named by digest plus one manifest per host, and records every path requested.
 * Run asks a never-shown Launcher, built by LauncherTests.Window, for the engine script of a job,
 * starts it with the server URL in QUALEVAN_UPDATE_URL and returns its exit code. Each test then
 * reads the status file and state.json under .mossmere, the release folders, or the started marker
 * that the stub game writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;
namespace QualeVan.Tests {
// The update server for the tests: serves a temporary folder on loopback and notes each path asked for.
sealed class UpdateServer : IDisposable {
 /// <summary>
 /// Folder is a fresh temp directory that mirrors the URL space. The listener thread appends to
 /// Requests under a lock on the list itself, and the tests read it only after the engine process
 /// has exited.
 /// </summary>
 readonly HttpListener listener=new HttpListener();internal readonly string Folder=InstalledClientTests.Folder(),Url;internal readonly List<string> Requests=new List<string>();
 /// <summary>
 /// A TcpListener bound to port 0 is used only to learn a free loopback port. It is then stopped so
 /// that HttpListener can take the same port. Url has no trailing slash, so request paths join it
 /// as "/files/...".
 /// </summary>
 internal UpdateServer(){var probe=new TcpListener(IPAddress.Loopback,0);probe.Start();Url="http://127.0.0.1:"+((IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();listener.Prefixes.Add(Url+"/");listener.Start();
  // Requests are served one at a time. The absolute path, minus its leading slash, is resolved
  // under Folder. An existing file is written back whole with the default status, and any other
  // path gets 404. Once Dispose closes the listener, GetContext throws, and the empty catch lets
  // the background thread end.
  new Thread(()=>{try{for(;;){var c=listener.GetContext();lock(Requests)Requests.Add(c.Request.Url.AbsolutePath);var path=Path.Combine(Folder,c.Request.Url.AbsolutePath.TrimStart('/'));if(File.Exists(path)){var bytes=File.ReadAllBytes(path);c.Response.OutputStream.Write(bytes,0,bytes.Length);}else c.Response.StatusCode=404;c.Response.Close();}}catch(Exception){}}){IsBackground=true}.Start();}
 // The channel's newest release: each file under files/<sha256>, and its unsigned manifest.
 internal void Release(string host,string version){var files=new Dictionary<string,object>();Directory.CreateDirectory(Path.Combine(Folder,"files"));Directory.CreateDirectory(Path.Combine(Folder,host));
  // Blobs are named by content digest, so files with equal text share one blob. Both executables
  // carry Game, so they map to the same files/<sha256>. The manifest maps each relative name, such
  // as data/client.ini, to its digest.
  foreach(var file in EngineTests.Client){var digest=Sha(file.Value);files[file.Key]=digest;File.WriteAllText(Path.Combine(Folder,"files",digest),file.Value);}
  // The manifest lives under the host folder, so the engine fetches /<host>/CLIENT-MANIFEST.json.
  // Calling Release again for the same host overwrites it, which is how tests publish a newer
  // version.
  File.WriteAllText(Path.Combine(Folder,host,"CLIENT-MANIFEST.json"),new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"schema",1},{"version",version},{"host",host},{"files",files}}));}
 /// <summary>
 /// Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters. The same string names the
 /// blob file and its URL path.
 /// </summary>
 internal static string Sha(string text){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// After Close, Url names a port with nothing listening on it, and the server-down test relies on
 /// that.
 /// </summary>
 public void Dispose(){listener.Close();}
}
public class EngineTests {
 // The game: notes in its working directory which executable started.
 const string Game="#!/bin/sh\necho \"$0\" > started\n";
 /// <summary>
 /// Every release in these tests has exactly these five files. Both executables are the same stub,
 /// so only the $0 it writes tells which one ran.
 /// </summary>
 internal static readonly Dictionary<string,string> Client=new Dictionary<string,string>{{"otclient_dx.exe",Game},{"otclient_gl.exe",Game},{"Velvovo-Updater.ps1","# updater\n"},{"data/client.ini","[client]\n"},{"README.txt","TEST\n"}};
 // The engine as the launcher extracts it, run as Launcher.Begin runs it, with pwsh for powershell.exe.
 static int Run(string root,string job,string server,string renderer,string flags,bool privateTest=false){
  // The named job returns the path of the engine script that will be run. The private-test flag is
  // set on the window before that call.
  var engine=(string)LauncherTests.Call(LauncherTests.Window(root,privateTest),job);
  // Paths go through the launcher's own Quote. The flags string is appended verbatim, so it must
  // begin with a space, as in " -PrepareOnly".
  var start=new ProcessStartInfo("pwsh","-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File "+LauncherTests.Call(null,"Quote",engine)+" -InstallRoot "+LauncherTests.Call(null,"Quote",root)+" -Renderer "+renderer+" -NoGui -StatusFile launcher-test.json"+flags);
  start.UseShellExecute=false;start.RedirectStandardOutput=true;start.WorkingDirectory=root;start.EnvironmentVariables["QUALEVAN_UPDATE_URL"]=server;
  // Standard output is read to the end before WaitForExit, so a chatty engine cannot stall on a
  // full pipe while the test waits for it.
  using(var process=Process.Start(start)){process.StandardOutput.ReadToEnd();process.WaitForExit();return process.ExitCode;}}
 /// <summary>
 /// Reads a JSON file from the engine's .mossmere folder. A missing or malformed file makes the
 /// test throw.
 /// </summary>
 static Dictionary<string,object> Json(string root,string name){return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(root,".mossmere",name)));}
 static string Release(string root,string id,string file){return Path.Combine(root,"releases",id,file);}
 /// <summary>
 /// Installs public release 20261201.1 into a fresh folder with DX and -PrepareOnly, and requires
 /// exit code 0. Most tests start from the root this returns.
 /// </summary>
 static string Installed(UpdateServer server){var root=InstalledClientTests.Folder();server.Release("qualevan.org","20261201.1");Assert.Equal(0,Run(root,"BootstrapEngine",server.Url,"DX"," -PrepareOnly"));return root;}
 // A downloaded file has no run bit here, so the test gives the game one.
 static void Runnable(string path){File.WriteAllText(path,Game);Start("chmod","+x "+path).WaitForExit();}
 internal static Process Start(string file,string arguments){return Process.Start(new ProcessStartInfo(file,arguments){UseShellExecute=false});}
 /// <summary>
 /// Polls up to 100 times at 100 ms, about ten seconds, because the marker may appear only after
 /// Run returns. If it never appears, ReadAllText throws and the test fails.
 /// </summary>
 static string Started(string root,string id){var path=Release(root,id,"started");for(int i=0;i<100&&!File.Exists(path);i++)Thread.Sleep(100);return File.ReadAllText(path).Trim();}
 [Fact] public void InstallLandsThePublicReleaseWhereInspectReadsIt(){
  // A newer release is also published for the loopback host, so the asserts show that a public
  // install ignores it and stays on 20261201.1.
  using(var server=new UpdateServer()){server.Release("127.0.0.1","20261201.2");var root=Installed(server);
   var status=Json(root,"launcher-test.json");Assert.Equal("ready",status["phase"]);Assert.Equal("20261201.1",status["version"]);
   // After a first install previous is null, and the full-client marker is present.
   var state=Json(root,"state.json");Assert.Equal("20261201.1",state["current"]);Assert.Null(state["previous"]);Assert.True(File.Exists(Path.Combine(root,".mossmere","support","full-client.txt")));
   foreach(var file in Client)Assert.Equal(file.Value,File.ReadAllText(Release(root,"20261201.1",file.Key)));
   // Even with the release fully in place, Inspect refuses the unsigned manifest and puts the
   // cause in InnerException.
   Assert.Equal("Manifest signature missing",Assert.Throws<InstallationException>(()=>InstalledClient.Inspect(root)).InnerException.Message);}}
 [Fact] public void PrivateInstallLandsTheLoopbackRelease(){
  using(var server=new UpdateServer()){server.Release("qualevan.org","20261201.1");server.Release("127.0.0.1","20261201.2");var root=InstalledClientTests.Folder();
   Assert.Equal(0,Run(root,"BootstrapEngine",server.Url,"DX"," -PrepareOnly",true));
   Assert.Equal("20261201.2",Json(root,"state.json")["current"]);Assert.Contains("\"127.0.0.1\"",File.ReadAllText(Release(root,"20261201.2","CLIENT-MANIFEST.json")));}}
 [Fact] public void RepairFetchesOnlyTheMissingFileAndRestoresALostManifestOrState(){
  using(var server=new UpdateServer()){var root=Installed(server);File.Delete(Release(root,"20261201.1","README.txt"));server.Requests.Clear();
   Assert.Equal(0,Run(root,"BootstrapEngine",server.Url,"DX"," -PrepareOnly"));
   // Exactly two requests are expected: the manifest again, and the single blob for README.txt.
   // The other files are not fetched.
   Assert.Equal(new[]{"/qualevan.org/CLIENT-MANIFEST.json","/files/"+UpdateServer.Sha("TEST\n")},server.Requests);Assert.Equal("TEST\n",File.ReadAllText(Release(root,"20261201.1","README.txt")));
   // A release whose manifest was deleted gets it back from a plain repair run.
   File.Delete(Release(root,"20261201.1","CLIENT-MANIFEST.json"));Assert.Equal(0,Run(root,"BootstrapEngine",server.Url,"DX"," -PrepareOnly"));Assert.True(File.Exists(Release(root,"20261201.1","CLIENT-MANIFEST.json")));
   // A lone "{" is not valid JSON, yet the run still exits 0 and rewrites state.json with current
   // set to 20261201.1.
   File.WriteAllText(Path.Combine(root,".mossmere","state.json"),"{");Assert.Equal(0,Run(root,"BootstrapEngine",server.Url,"DX"," -PrepareOnly"));Assert.Equal("20261201.1",Json(root,"state.json")["current"]);}}
 [Fact] public void AFileThatDoesNotMatchItsDigestFailsAndChangesNothing(){
  using(var server=new UpdateServer()){var root=Installed(server);var state=File.ReadAllText(Path.Combine(root,".mossmere","state.json"));
   // README's blob on the server is replaced with other text, so the downloaded bytes no longer
   // hash to the name the manifest gives them.
   File.Delete(Release(root,"20261201.1","README.txt"));File.WriteAllText(Path.Combine(server.Folder,"files",UpdateServer.Sha("TEST\n")),"tampered\n");
   Assert.NotEqual(0,Run(root,"BootstrapEngine",server.Url,"DX"," -PrepareOnly"));
   Assert.Equal("error",Json(root,"launcher-test.json")["phase"]);Assert.Equal(state,File.ReadAllText(Path.Combine(root,".mossmere","state.json")));
   // state.json is compared byte for byte. No file whose name starts with README may remain in the
   // release folder.
   Assert.Empty(Directory.GetFiles(Path.Combine(root,"releases","20261201.1"),"README*"));}}
 [Fact] public void PlayLandsTheNewerReleaseAndStartsTheChosenRenderer(){
  // The new release folder is created ahead of time with an executable GL stub, because downloaded
  // files get no run bit. Its text is Game, so it matches the digest in the manifest.
  using(var server=new UpdateServer()){var root=Installed(server);server.Release("qualevan.org","20261202.1");Directory.CreateDirectory(Path.Combine(root,"releases","20261202.1"));Runnable(Release(root,"20261202.1","otclient_gl.exe"));
   // An empty flags string means play: update, then start the chosen renderer's executable.
   Assert.Equal(0,Run(root,"TrustedUpdaterEngine",server.Url,"GL",""));
   var status=Json(root,"launcher-test.json");Assert.Equal("launched",status["phase"]);Assert.Equal("20261202.1",status["version"]);
   var state=Json(root,"state.json");Assert.Equal("20261202.1",state["current"]);Assert.Equal("20261201.1",state["previous"]);
   Assert.EndsWith("otclient_gl.exe",Started(root,"20261202.1"));}}
 [Fact] public void RecoverSwapsBackAndStartsThePreviousRelease(){
  using(var server=new UpdateServer()){var root=Installed(server);server.Release("qualevan.org","20261202.1");
   // -PrepareOnly moves to 20261202.1 without starting anything, so the new release has no started
   // marker.
   Assert.Equal(0,Run(root,"TrustedUpdaterEngine",server.Url,"DX"," -PrepareOnly"));Assert.Equal("ready",Json(root,"launcher-test.json")["phase"]);Assert.False(File.Exists(Release(root,"20261202.1","started")));
   // -Rollback is expected to make 20261201.1 current again and start its DX executable, which
   // first gets a run bit.
   Runnable(Release(root,"20261201.1","otclient_dx.exe"));Assert.Equal(0,Run(root,"TrustedUpdaterEngine",server.Url,"DX"," -Rollback"));
   var state=Json(root,"state.json");Assert.Equal("20261201.1",state["current"]);Assert.Equal("20261202.1",state["previous"]);Assert.EndsWith("otclient_dx.exe",Started(root,"20261201.1"));}}
 [Fact] public void WithTheServerDownPlayStartsTheInstalledReleaseWithAWarning(){
  // The server is disposed before the run, so its Url no longer answers.
  string root,stopped;using(var server=new UpdateServer()){root=Installed(server);stopped=server.Url;}Runnable(Release(root,"20261201.1","otclient_dx.exe"));
  // The engine exits 2 here, yet still launches the game and reports a non-empty warning.
  Assert.Equal(2,Run(root,"TrustedUpdaterEngine",stopped,"DX",""));
  var status=Json(root,"launcher-test.json");Assert.Equal("launched",status["phase"]);Assert.NotEqual("",status["warning"]);Assert.EndsWith("otclient_dx.exe",Started(root,"20261201.1"));}
 [Fact] public void ARunningClientFromReleasesStopsEveryRun(){
  // /bin/sleep is copied into the release as otclient_dx, with no .exe, and kept running for 30
  // seconds while the engine runs.
  using(var server=new UpdateServer()){var root=Installed(server);var game=Release(root,"20261201.1","otclient_dx");File.Copy("/bin/sleep",game);
   using(var running=Start(game,"30"))try{
    // Even a prepare-only run exits 1 while that process is alive. The finally block kills it so
    // it does not outlive the test.
    Assert.Equal(1,Run(root,"TrustedUpdaterEngine",server.Url,"DX"," -PrepareOnly"));
    var status=Json(root,"launcher-test.json");Assert.Equal("error",status["phase"]);Assert.Equal("The TEST client is already running. Close it before updating.",status["message"]);
   }finally{running.Kill();}}}
}}
