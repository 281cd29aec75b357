/*
 * Reads a home snapshot from JSON into immutable records. HomeInfo.Parse walks the top-level
 * object, passes each pets entry to PetPlace.Parse and each devices entry to DeviceInfo.Parse, and
 * drops any entry those parsers reject. PetPlace.Parse builds the optional move, leave and walk
 * parts, and its Device helper builds the pet's place. Field reads go through the Json helpers,
 * which return null, zero, false or an empty list when a key is missing or has the wrong JSON
 * kind.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
namespace Tierfamilie.Core.Account;
/// <summary>
/// IsGassi compares Why exactly, so "Gassi" or " gassi" give false.
/// </summary>
public sealed record PetMove(DeviceInfo? To,bool Here,long At,string Why)
{ public bool IsGassi=>Why=="gassi"; }
public sealed record PetLeave(long Since,long Until);
public sealed record PetPlace(string Id,string Name,string Species,bool Here,DeviceInfo? Place,long Since,PetMove? Move,PetLeave? Leave=null,long? WalkUntil=null)
{
 /// <summary>
 /// OnWalk is true once a walk object was present, even without an until, because WalkUntil is then
 /// 0 rather than null; a gassi move also counts.
 /// </summary>
 public bool OnWalk=>WalkUntil != null||Move?.IsGassi==true; public bool Outside=>Place == null; public bool Leaving=>Here&&Leave!=null;
 public static PetPlace? Parse(JsonElement e)
 { if(e.ValueKind != JsonValueKind.Object)return null; string? id=Json.Str(e,"id"); if(string.IsNullOrEmpty(id))return null;
 PetMove? m=null; if(e.TryGetProperty("move",out JsonElement mv)&&mv.ValueKind == JsonValueKind.Object)m=new(mv.TryGetProperty("to",out JsonElement to)?Device(to):null,Json.True(mv,"here"),Json.Long(mv,"at"),Json.Str(mv,"why")??"");
 PetLeave? lv=null; if(e.TryGetProperty("leave",out JsonElement lf)&&lf.ValueKind == JsonValueKind.Object)lv=new(Json.Long(lf,"since"),Json.Long(lf,"until"));
 long? w=e.TryGetProperty("walk",out JsonElement wv)&&wv.ValueKind == JsonValueKind.Object?Json.Long(wv,"until"):null; return new(id,Json.Str(e,"name")??id,Json.Str(e,"species")??"katze",Json.True(e,"here"),e.TryGetProperty("place",out JsonElement pc)?Device(pc):null,Json.Long(e,"since"),m,lv,w);
 }
 /// <summary>
 /// Only id, client and name come from JSON, each defaulting to an empty string; the other four
 /// arguments are fixed here, unlike the device built in HomeInfo.Parse.
 /// </summary>
 static DeviceInfo? Device(JsonElement e)=>e.ValueKind != JsonValueKind.Object?null:new(Json.Str(e,"id")??"",Json.Str(e,"client")??"",Json.Str(e,"name")??"",false,false,0,0);
}
public sealed record HomeInfo(DeviceInfo? Device,IReadOnlyList<PetPlace> Pets,IReadOnlyList<DeviceInfo> Devices,long Version,long ServerTime)
{
 public static HomeInfo Parse(JsonElement e)
 { DeviceInfo? me=null; if(e.TryGetProperty("device",out JsonElement d)&&d.ValueKind == JsonValueKind.Object)me=new(Json.Str(d,"id")??"",Json.Str(d,"client")??"",Json.Str(d,"name")??"",true,true,0,0); List<PetPlace> pets=e.TryGetProperty("pets",out JsonElement pa)&&pa.ValueKind == JsonValueKind.Array?pa.EnumerateArray().Select(PetPlace.Parse).Where(x=>x != null).Select(x=>x!).ToList():[]; List<DeviceInfo> devices=e.TryGetProperty("devices",out JsonElement dv)&&dv.ValueKind == JsonValueKind.Array?dv.EnumerateArray().Select(DeviceInfo.Parse).Where(x=>x != null).Select(x=>x!).ToList():[]; return new(me,pets,devices,Json.Long(e,"version"),Json.Long(e,"serverTime")); }
}
internal static class Json
{
 public static string? Str(this JsonElement e,string k)=>e.ValueKind == JsonValueKind.Object&&e.TryGetProperty(k,out JsonElement v)&&v.ValueKind == JsonValueKind.String?v.GetString():null;
 public static int Int(JsonElement e,string k,int fallback=0)=>e.ValueKind == JsonValueKind.Object&&e.TryGetProperty(k,out JsonElement v)&&v.ValueKind == JsonValueKind.Number&&v.TryGetInt32(out int n)?n:fallback;
 public static IReadOnlyList<string> Strings(JsonElement e,string k)=>e.ValueKind == JsonValueKind.Object&&e.TryGetProperty(k,out JsonElement v)&&v.ValueKind == JsonValueKind.Array?(IReadOnlyList<string>)v.EnumerateArray().Where(x=>x.ValueKind == JsonValueKind.String).Select(x=>x.GetString()!).ToList():[];
 /// <summary>
 /// Returns 0 for a missing key and for numbers that are not whole Int64 values, such as 1.5;
 /// LongOrNull tells 0 apart from absent.
 /// </summary>
 public static long Long(JsonElement e,string k)=>e.ValueKind == JsonValueKind.Object&&e.TryGetProperty(k,out JsonElement v)&&v.ValueKind == JsonValueKind.Number&&v.TryGetInt64(out long n)?n:0;
 public static long? LongOrNull(JsonElement e,string k)=>e.ValueKind == JsonValueKind.Object&&e.TryGetProperty(k,out JsonElement v)&&v.ValueKind == JsonValueKind.Number&&v.TryGetInt64(out long n)?n:null;
 /// <summary>
 /// Only a JSON true counts; a missing key, false or the string "true" all give false.
 /// </summary>
 public static bool True(JsonElement e,string k)=>e.TryGetProperty(k,out JsonElement v)&&v.ValueKind == JsonValueKind.True;
}
