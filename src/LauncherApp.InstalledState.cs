/*
 * Checks an installed client folder before launch. It reads the state file that names the active
 * release, then loads that release's manifest and has it authenticated. It checks the manifest's
 * file inventory against an embedded list of required files and against path rules, and confirms
 * that the updater script's SHA-256 matches its inventory digest. The static helpers throw
 * InvalidDataException on any malformed value. Inspect turns the listed I/O, parsing and crypto
 * exceptions into InstallationException, marking whether the folder held no client at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace QualeVan {
internal sealed class InstalledClient {
 internal Dictionary<string,object> State,Manifest;internal string Engine;
 /// <summary>
 /// An active release id is eight digits, a dot and a number, optionally followed by a hyphen and
 /// 32 lowercase hex characters; only the part before the hyphen is compared with the manifest
 /// version.
 /// </summary>
 static readonly Regex ReleaseId=new Regex("^[0-9]{8}\\.[0-9]+(?:-[a-f0-9]{32})?$");
 /// <summary>
 /// Digests must be 64 lowercase hex characters, the same form the updater hash check below
 /// produces.
 /// </summary>
 static readonly Regex Digest=new Regex("^[a-f0-9]{64}$");
 static Dictionary<string,object> Read(string path){var v=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path));if(v==null)throw new InvalidDataException("Empty installation metadata");return v;}
 static string RequiredString(Dictionary<string,object> value,string key){object v;if(!value.TryGetValue(key,out v)||!(v is string))throw new InvalidDataException("Missing metadata field: "+key);return (string)v;}
 /// <summary>
 /// The value must deserialize as an int equal to 1, so a quoted "1" fails the type test.
 /// </summary>
 static void Schema(Dictionary<string,object> value){object v;if(!value.TryGetValue("schema",out v)||!(v is int)||(int)v!=1)throw new InvalidDataException("Invalid metadata schema");}
 /// <summary>
 /// Paths use forward slashes only. Any segment that is empty, "." or "..", ends in a dot or space,
 /// or is a reserved device name with or without an extension is rejected, so "a/../b" and
 /// "docs/con.txt" both throw.
 /// </summary>
 static void SafePath(string value){if(string.IsNullOrEmpty(value)||value.Length>220||value.Contains("\\")||Regex.IsMatch(value,"[<>:\"|?*\\x00-\\x1f]"))throw new InvalidDataException("Invalid inventory path");foreach(var part in value.Split('/'))if(part==""||part=="."||part==".."||part.EndsWith(".")||part.EndsWith(" ")||Regex.IsMatch(part,"^(?i:CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\\.|$)"))throw new InvalidDataException("Invalid inventory path");}
 internal static InstalledClient Inspect(string root){
  // Declared outside the try so the catch can report whether the folder looked launcher-only.
  bool none=false;
  try{
  var releases=Path.Combine(root,"releases");var stateFile=Path.Combine(root,".mossmere","state.json");
  bool anyRelease=Directory.Exists(releases)&&Directory.GetFileSystemEntries(releases).Length>0;
  // Only when the state file, every release entry and the support marker are all absent is the
  // folder treated as empty; any one of them present makes later failures count as a broken
  // install.
  none=!File.Exists(stateFile)&&!anyRelease&&!File.Exists(Path.Combine(root,".mossmere","support","full-client.txt"));
  if(none)throw new InvalidDataException("No installed client; launcher-only folder");
  var state=Read(stateFile);Schema(state);string current=RequiredString(state,"current");
  if(!ReleaseId.IsMatch(current))throw new InvalidDataException("Invalid active release identifier");
  var dir=Path.Combine(releases,current);
  var manifest=ManifestTrust.Verify(Read(Path.Combine(dir,"CLIENT-MANIFEST.json")));Schema(manifest);
  // For example, a current id of "12345678.3-" plus 32 hex characters needs manifest version
  // "12345678.3".
  if(RequiredString(manifest,"version")!=current.Split('-')[0])throw new InvalidDataException("Active release and manifest disagree");
  object inventoryValue;if(!manifest.TryGetValue("files",out inventoryValue)||!(inventoryValue is Dictionary<string,object>))throw new InvalidDataException("Missing client inventory");
  // The inventory must hold between 5 and 10000 entries inclusive.
  var inventory=(Dictionary<string,object>)inventoryValue;if(inventory.Count<5||inventory.Count>10000)throw new InvalidDataException("Invalid client inventory size");
  var required=new HashSet<string>(StringComparer.Ordinal);
  // Every name in the embedded required list must be an inventory key; these names are collected
  // so the loop below can reject empty required files.
  using(var requiredStream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QualeVan.RequiredFiles"))
  using(var requiredReader=new StreamReader(requiredStream))
   foreach(string file in new JavaScriptSerializer().Deserialize<string[]>(requiredReader.ReadToEnd()))
    if(!inventory.ContainsKey(file))throw new InvalidDataException("Required client file absent from inventory: "+file);else required.Add(file);
  // A case-insensitive set rejects keys that differ only in letter case, since they would name the
  // same file on a case-insensitive file system.
  var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // The manifest may not list itself, and every value must match the digest pattern.
  foreach(var entry in inventory){SafePath(entry.Key);if(entry.Key.Equals("CLIENT-MANIFEST.json",StringComparison.OrdinalIgnoreCase)||!seen.Add(entry.Key)||!(entry.Value is string)||!Digest.IsMatch((string)entry.Value))throw new InvalidDataException("Invalid client inventory entry");
  // Opening each listed file also requires it to exist and be readable; only required files must
  // be non-empty.
  using(var stream=File.OpenRead(Path.Combine(dir,entry.Key)))if(required.Contains(entry.Key)&&stream.Length==0)throw new InvalidDataException("Required client file is empty: "+entry.Key);}
  // The hash bytes are hex-encoded without dashes and lowercased, so they compare directly with
  // the stored digest string.
  string engine=Path.Combine(dir,"Velvovo-Updater.ps1");using(var sha=SHA256.Create())using(var stream=File.OpenRead(engine)){string actual=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();if(actual!=(string)inventory["Velvovo-Updater.ps1"])throw new InvalidDataException("Updater integrity check failed");}
  return new InstalledClient{State=state,Manifest=manifest,Engine=engine};
  }catch(Exception ex){if(!(ex is IOException||ex is InvalidDataException||ex is UnauthorizedAccessException||ex is ArgumentException||ex is InvalidOperationException||ex is System.Security.SecurityException||ex is CryptographicException||ex is FormatException))throw;throw new InstallationException(none,ex);}
 }
}}
