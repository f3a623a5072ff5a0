/*
 * Unit tests for InstalledClient.Inspect and ManifestTrust.Verify that build an install tree by
 * hand instead of running the engine. Inspect is taken through the states the tests tell apart: an
 * empty folder, one with only the full-client marker, a bad current identifier, and an unsigned
 * manifest. Verify is given envelopes with a chosen format name and signature length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
namespace QualeVan.Tests {
public class InstalledClientTests {
 /// <summary>
 /// Each call returns a new empty folder under the temp path with a GUID name. All three test
 /// classes use it, and nothing deletes it.
 /// </summary>
 internal static string Folder(){var d=Path.Combine(Path.GetTempPath(),"qv-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(d);return d;}
 /// <summary>
 /// Parent folders are created first, so nested names such as
 /// releases/&lt;id&gt;/CLIENT-MANIFEST.json can be written in one call.
 /// </summary>
 static void Write(string root,string name,string text){var path=Path.Combine(root,name);Directory.CreateDirectory(Path.GetDirectoryName(path));File.WriteAllText(path,text);}
 [Fact] public void InspectTellsAnEmptyFolderFromADamagedClient(){
  var root=Folder();
  // A folder with nothing in it is reported with LauncherOnly set.
  Assert.True(Assert.Throws<InstallationException>(()=>InstalledClient.Inspect(root)).LauncherOnly);
  Write(root,".mossmere/support/full-client.txt","");
  var damaged=Assert.Throws<InstallationException>(()=>InstalledClient.Inspect(root));
  Assert.False(damaged.LauncherOnly);Assert.Equal("Installation incomplete",damaged.PlayerTitle);
  // A current value of ".." is refused as a release identifier, and the reason comes through
  // InnerException.
  Write(root,".mossmere/state.json","{\"schema\":1,\"current\":\"..\"}");
  Assert.Equal("Invalid active release identifier",Assert.Throws<InstallationException>(()=>InstalledClient.Inspect(root)).InnerException.Message);}
 [Fact] public void InspectRefusesAnUnsignedManifest(){
  var root=Folder();
  Write(root,".mossmere/state.json","{\"schema\":1,\"current\":\"20261201.3\"}");
  Write(root,"releases/20261201.3/CLIENT-MANIFEST.json","{\"schema\":1,\"version\":\"20261201.3\",\"host\":\"qualevan.org\",\"files\":{}}");
  var refused=Assert.Throws<InstallationException>(()=>InstalledClient.Inspect(root));
  Assert.Equal("Installation incomplete",refused.PlayerTitle);Assert.Equal("Manifest signature missing",refused.InnerException.Message);}
 /// <summary>
 /// Builds only the authentication envelope: a format name, a fixed two-byte base64 payload, and a
 /// zero-filled signature of the requested length.
 /// </summary>
 static Dictionary<string,object> Signed(string format,int signatureBytes){return new Dictionary<string,object>{{"authentication",new Dictionary<string,object>{{"format",format},{"payload",Convert.ToBase64String(new byte[]{123,125})},{"signature",Convert.ToBase64String(new byte[signatureBytes])}}}};}
 [Fact] public void VerifyRefusesAnyEnvelopeTheKeyDidNotSign(){
  // The three cases each change one input. The SHA-1 format name is refused outright, a 256-byte
  // signature is refused for its size, and 384 bytes fails as a signature.
  Assert.Equal("Invalid signed manifest",Assert.Throws<InvalidDataException>(()=>ManifestTrust.Verify(Signed("TL-RSA-SHA1-v1",384))).Message);
  Assert.Equal("Invalid signed manifest size",Assert.Throws<InvalidDataException>(()=>ManifestTrust.Verify(Signed("TL-RSA-SHA256-v1",256))).Message);
  Assert.Equal("Manifest signature invalid",Assert.Throws<InvalidDataException>(()=>ManifestTrust.Verify(Signed("TL-RSA-SHA256-v1",384))).Message);}
}}
