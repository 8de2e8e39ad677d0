/*
 * Checks whether a hatch's JSON snapshot changed only in its ACAD origin extended data after a
 * native origin update. MetadataPreserved accepts identical snapshots outright; otherwise it
 * requires the native setter to have run and every non-xdata property to match exactly, then hands
 * xdata to XDataPreserved. That method checks each origin, locates the ACAD group with FindOrigin,
 * and compares everything else in order. The cancel callback runs before each step and inside
 * loops.
 */
using System;
using System.Text.Json;
using Wire=NanoCAD.Contracts.Wire;
namespace NanoCADBridge{internal static class CadHatchOriginXData348{internal static bool MetadataPreserved(JsonElement before,JsonElement current,double[] beforeOrigin,double[] currentOrigin,bool nativeOriginSetterExecuted,Action cancel){cancel();if(before.GetRawText()==current.GetRawText())return true;if(!nativeOriginSetterExecuted||before.ValueKind!=JsonValueKind.Object||current.ValueKind!=JsonValueKind.Object)return false;foreach(var field in before.EnumerateObject()){cancel();JsonElement value;if(!current.TryGetProperty(field.Name,out value))return false;if(field.Name=="xdata")continue;if(field.Value.GetRawText()!=value.GetRawText())return false;}foreach(var field in current.EnumerateObject()){cancel();JsonElement ignored;if(!before.TryGetProperty(field.Name,out ignored))return false;}JsonElement beforeData,currentData;if(before.TryGetProperty("xdata",out beforeData)&&current.TryGetProperty("xdata",out currentData))return XDataPreserved(beforeData,currentData,beforeOrigin,currentOrigin,cancel);return false;}
static JsonElement OriginRecord(double[] origin){return Wire.Element(new{code=1010,value=new{type="Point3d",value=new object[]{Scalar(origin[0]),Scalar(origin[1]),Scalar(0)}}}); }
/// <summary>
/// Encodes the double as its exact IEEE bits in 16 hex digits, so comparisons are bitwise: 1.0
/// gives "3FF0000000000000", and 0.0 and -0.0 differ.
/// </summary>
static object Scalar(double value){return new{type="double",bits=BitConverter.DoubleToInt64Bits(value).ToString("X16",System.Globalization.CultureInfo.InvariantCulture)};}
/// <summary>
/// Compares the code's raw JSON text, so only a literal 1001 counts as an application marker.
/// </summary>
static bool IsApp(JsonElement value){JsonElement code;return value.ValueKind==JsonValueKind.Object&&value.TryGetProperty("code",out code)&&code.GetRawText()=="1001";}
static bool IsAcad(JsonElement value){JsonElement text;return IsApp(value)&&value.TryGetProperty("value",out text)&&text.ValueKind==JsonValueKind.String&&text.GetString()=="ACAD";}
/// <summary>
/// A null or other non-array xdata counts as empty.
/// </summary>
static int Length(JsonElement value){return value.ValueKind==JsonValueKind.Array?value.GetArrayLength():0;}
/// <summary>
/// Accepts at most one ACAD group, which must be the exact ACAD marker followed by the expected
/// origin record and then either the end or another application marker. It sets start to the marker
/// index, or leaves -1 when there is none.
/// </summary>
static bool FindOrigin(JsonElement data,JsonElement originRecord,Action cancel,out int start){start=-1;if(data.ValueKind==JsonValueKind.Null)return true;if(data.ValueKind!=JsonValueKind.Array)return false;var acad=Wire.Element(new{code=1001,value="ACAD"});for(int index=0;index<data.GetArrayLength();index++){cancel();if(!IsAcad(data[index]))continue;if(start>=0||index+1>=data.GetArrayLength()||data[index].GetRawText()!=acad.GetRawText()||data[index+1].GetRawText()!=originRecord.GetRawText())return false;if(index+2<data.GetArrayLength()&&!IsApp(data[index+2]))return false;start=index;index++;}return true;}
/// <summary>
/// Current must contain the ACAD group, but before need not. Both arrays are walked in lockstep,
/// skipping the two-record group at each start. For example, before [P, d] and current [P, d, ACAD,
/// O] match, then the walk skips indexes 2 to 4 and both sides end together.
/// </summary>
static bool XDataPreserved(JsonElement before,JsonElement current,double[] beforeOrigin,double[] currentOrigin,Action cancel){if(beforeOrigin.Length!=2||currentOrigin.Length!=2||!double.IsFinite(beforeOrigin[0])||!double.IsFinite(beforeOrigin[1])||!double.IsFinite(currentOrigin[0])||!double.IsFinite(currentOrigin[1]))return false;int beforeStart,currentStart;if(!FindOrigin(before,OriginRecord(beforeOrigin),cancel,out beforeStart)||!FindOrigin(current,OriginRecord(currentOrigin),cancel,out currentStart)||currentStart<0)return false;int beforeIndex=0,currentIndex=0,beforeCount=Length(before),currentCount=Length(current);while(true){cancel();if(beforeIndex==beforeStart)beforeIndex+=2;if(currentIndex==currentStart)currentIndex+=2;if(beforeIndex==beforeCount||currentIndex==currentCount)return beforeIndex==beforeCount&&currentIndex==currentCount;if(before[beforeIndex].GetRawText()!=current[currentIndex].GetRawText())return false;beforeIndex++;currentIndex++;}}
}
}
