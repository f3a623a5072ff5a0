/*
 * Reaches the Launcher form's private fields and methods by reflection, without constructing or
 * showing a window. Window makes an uninitialised Launcher and sets only root, privateTestInstall
 * and json. Call invokes a member by name and rethrows the inner exception, so Assert.Throws sees
 * the launcher's own exception type. EngineTests reuses both to get the engine path and the Quote
 * helper.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using Xunit;
namespace QualeVan.Tests {
public class LauncherTests {
 // The window's own members, called as the launcher calls them on a form that is never shown.
 internal static Launcher Window(string root,bool privateTest=false){var l=(Launcher)FormatterServices.GetUninitializedObject(typeof(Launcher));GC.SuppressFinalize(l);Set(l,"root",root);Set(l,"privateTestInstall",privateTest);Set(l,"json",new JavaScriptSerializer());return l;}
 static void Set(Launcher l,string name,object value){typeof(Launcher).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).SetValue(l,value);}
 /// <summary>
 /// Static members such as Quote are called with a null target.
 /// </summary>
 internal static object Call(object target,string name,params object[] arguments){try{return typeof(Launcher).GetMethod(name,BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static).Invoke(target,arguments);}catch(TargetInvocationException x){throw x.InnerException;}}
 [Fact] public void QuoteDoublesTrailingBackslashesAndRefusesQuotes(){
  // A trailing backslash is doubled so it cannot escape the closing quote: C:\Game\ becomes
  // "C:\Game\\".
  Assert.Equal("\"C:\\Game\\\\\"",Call(null,"Quote",@"C:\Game\"));
  Assert.Throws<IOException>(()=>Call(null,"Quote","C:\\Ga\"me"));}
 [Fact] public void ReleaseTakesOnlyReleaseIdsUnderReleases(){
  var window=Window("/games/qv");
  // An identifier resolves to root/releases/<id>, while ".." is refused with IOException.
  Assert.Equal(Path.Combine("/games/qv","releases","20261201.3"),Call(window,"Release","20261201.3"));
  Assert.Throws<IOException>(()=>Call(window,"Release",".."));}
 [Fact] public void PollSkipsAStatusFileThatIsEmptyOrLacksAField(){
  // statusPath points at a fresh file, and job at a live sleep process, for Poll to use.
  var window=Window("/games/qv");var status=Path.Combine(InstalledClientTests.Folder(),"launcher-test.json");Set(window,"statusPath",status);
  using(var job=EngineTests.Start("sleep","30"))try{Set(window,"job",job);
   // Both an empty file and one holding only a phase must pass through Poll without throwing.
   foreach(var text in new[]{"","{\"phase\":\"checking\"}"}){File.WriteAllText(status,text);Call(window,"Poll");}
  }finally{job.Kill();}}
}}
