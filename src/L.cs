/*
 * Resolves message keys against English and Russian dictionaries loaded from embedded JSON when
 * the type first loads. Key wraps a key between two private-use characters so that messages can
 * mix keys and literal text. Render replaces each wrapped key with text from the chosen language,
 * falls back to English, then to "[key]". A message without markers that matches a Russian value
 * is mapped back through its key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
namespace RailroadsAutomation;

internal static class L {
  /// <summary>
  /// A missing resource throws during type initialisation.
  /// </summary>
  private static readonly Dictionary<string,string> English=Read("English"), Russian=Read("Russian");
  internal static Func<string> Language=()=>"English";
  internal static string Selected=>Language()=="Russian"?"Russian":"English";
  private const char Open='\uE000', Close='\uE001';
  internal static string Json(string language) {
    using(Stream s=typeof(L).Assembly.GetManifestResourceStream("RailroadsAutomation."+language+".json"))
    using(var r=new StreamReader(s??throw new InvalidDataException("Missing localization: "+language)))return r.ReadToEnd();
  }
  private static Dictionary<string,string> Read(string language) {
    return JsonConvert.DeserializeObject<Dictionary<string,string>>(Json(language));
  }
  private static readonly Dictionary<string,string> Legacy=LegacyMap();
  private static Dictionary<string,string> LegacyMap() {
    var map=new Dictionary<string,string>(StringComparer.Ordinal);
    // If two keys share a Russian text, the first one becomes the legacy key.
    foreach(var pair in Russian) if(!map.ContainsKey(pair.Value))map.Add(pair.Value,pair.Key);
    return map;
  }
  internal static string Key(string key)=>Open+key+Close;
  internal static string Native(string message) {
    // This applies only when the whole message is one wrapped key, which becomes "$key". Mixed
    // messages are rendered instead.
    if(message.Length>2&&message[0]==Open&&message.IndexOf(Close)==message.Length-1)return "$"+message.Substring(1,message.Length-2);
    return Render(message);
  }
  internal static string Render(string message)=>Render(message,Selected);
  internal static string Render(string message,string language) {
    if(string.IsNullOrEmpty(message))return message??"";
    var d=language=="Russian"?Russian:English;
    if(message.IndexOf(Open)<0)return Legacy.TryGetValue(message,out string key)?d[key]:message;
    var output=new StringBuilder();
    for(int cursor=0;cursor<message.Length;){
      int start=message.IndexOf(Open,cursor);
      if(start<0){output.Append(message,cursor,message.Length-cursor);break;}
      output.Append(message,cursor,start-cursor);
      int end=message.IndexOf(Close,start+1);
      // An opening marker without a closing one is copied literally.
      if(end<0){output.Append(message,start,message.Length-start);break;}
      string key=message.Substring(start+1,end-start-1);
      output.Append(d.TryGetValue(key,out string value)||English.TryGetValue(key,out value)?value:"["+key+"]");
      cursor=end+1;
    }
    return output.ToString();
  }
}
