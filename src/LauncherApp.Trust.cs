/*
 * Authenticates a parsed manifest and returns the dictionary the caller should trust. A manifest
 * with an authentication block must carry a base64 payload whose RSA signature over SHA-256
 * verifies with the embedded public key. That payload is then parsed and returned in place of the
 * outer object. A manifest without an authentication block is returned as is, but only when its
 * sequence is 63 and a SHA-256 fingerprint of its sorted file inventory equals a fixed value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace QualeVan {
 internal static class ManifestTrust {
  internal static Dictionary<string,object> Verify(Dictionary<string,object> m){
   object authenticationValue;
   if(!m.TryGetValue("authentication",out authenticationValue)){
    // Convert.ToInt64 throws FormatException for a non-numeric sequence, which Inspect's catch
    // wraps.
    if(m.ContainsKey("sequence")&&Convert.ToInt64(m["sequence"])==63&&m.ContainsKey("files")){
     var files=m["files"] as Dictionary<string,object>;
     if(files!=null){
      // Ordinal sorting makes the fingerprint independent of dictionary order; each entry is
      // appended as name, NUL, value and newline, for example "a.txt\0" plus the digest plus "\n".
      var names=new List<string>(files.Keys);names.Sort(StringComparer.Ordinal);
      var inventory=new StringBuilder();foreach(string n in names)inventory.Append(n).Append('\0').Append(Convert.ToString(files[n])).Append('\n');
      using(var sha=SHA256.Create()){string fingerprint=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(inventory.ToString()))).Replace("-","").ToLowerInvariant();
       if(fingerprint=="b2e60dac3d2a404865d0a755bfb85078dbf8ae2bdcdb99b1ca244b12bcf040e1")return m;}
     }
    }
    // Every unsigned manifest that does not match the fixed fingerprint ends here.
    throw new InvalidDataException("Manifest signature missing");
   }
   var auth=authenticationValue as Dictionary<string,object>;if(auth==null||!auth.ContainsKey("format")||Convert.ToString(auth["format"])!="TL-RSA-SHA256-v1"||!auth.ContainsKey("payload")||!auth.ContainsKey("signature"))throw new InvalidDataException("Invalid signed manifest");
   string encodedPayload=auth["payload"] as string,signature=auth["signature"] as string;
   // 2796204 is the base64 length of 2097152 bytes (699051 groups of four characters), so
   // oversized text is rejected before decoding.
   if(encodedPayload==null||signature==null||encodedPayload.Length>2796204)throw new InvalidDataException("Invalid signed manifest size");
   // Malformed base64 throws FormatException here.
   var payload=Convert.FromBase64String(encodedPayload);var signatureBytes=Convert.FromBase64String(signature);
   if(payload.Length>2097152||signatureBytes.Length!=384)throw new InvalidDataException("Invalid signed manifest size");
   // Setting PersistKeyInCsp to false keeps the imported public key from being saved in a key
   // container.
   using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;
    rsa.FromXmlString("<RSAKeyValue><Modulus>r9skp1Zo5LrFJz5Ya2Ze16B8Cxb3MMkRVG64TrmMlCf3tvoCJrV4NLsc9qvc3keqfqAmxMWZq0uHiF8hkoyomUk0mWYjmVSgUpn5feYhP5cDUbvBK92ZHbYzph2eydFuk1faoqaWMmmqobgXIv/Fi/7NeC6TJLKL522im1qJashMApHvqWUlJdZR8EOXbvgTv72WtY/ooMhtVSRu0Oq/MkxWzSZISd64DMUpdX4lpE/jizuI36tlaNkmOddvQgfmQkOQWhsGqC+9NhoBWqzRSV3llYdoDF7x6KvJ4cTf4FVCvTrCUytSpniIiNT4T6AOivrjt/DkdeTLRL8YUeVENYX13hukaS4GmGJp88jqTLLZ0N9pFUlg7Cu8sF5serHKK2HoQDCFr9FCPJbt3FWHpb2Z0M7fPieT/YN9Fb8W/tOfqRAsNqn/tQHFrr6aV+G1dkPa0BAOo8H3kLwFyvga/0ttOUpI1FpmJgZBH0WBBgGEBFSkqERGygZDT12E5Nlh</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
    if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signatureBytes))throw new InvalidDataException("Manifest signature invalid");
   }
   // The JSON length limit is set equal to the payload byte cap checked above.
   var serializer=new JavaScriptSerializer();serializer.MaxJsonLength=2097152;var verified=serializer.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payload));
   // A payload that carries its own authentication block is rejected, so the returned dictionary
   // is always the signed content itself.
   if(verified==null||verified.ContainsKey("authentication"))throw new InvalidDataException("Invalid signed manifest payload");
   return verified;
  }
 }
}
