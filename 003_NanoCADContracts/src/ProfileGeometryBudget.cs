/*
 * Limits the serialized size of a retained profile to 8 MiB by adding each piece's JSON byte
 * length, plus one, to a running total that starts at 2.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

internal sealed class ProfileGeometryBudget {
 const long MaxBytes=8L*1024*1024;
 readonly Action? _cancel;
 long _bytes=2;
 internal ProfileGeometryBudget(Action? cancel=null)=>_cancel=cancel;
 /// <summary>
 /// An ArgumentException from serialization is reported as INVALID_GEOMETRY.
 /// </summary>
 internal void Add<T>(T value){_cancel?.Invoke();byte[] bytes;try{bytes=JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json);}catch(ArgumentException){throw new DomainException("INVALID_GEOMETRY","Retained profile contains nonfinite geometry data.",false);}_bytes+=bytes.Length+1L;if(_bytes>MaxBytes)throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Retained profile geometry exceeds the actual8MiB serialized byte budget.",false);}
 /// <summary>
 /// Each vertex is paired with its bulge, or with null when Bulges is missing or shorter.
 /// </summary>
 internal static void Profile(ModelProfileSpec profile,Action? cancel=null){var budget=new ProfileGeometryBudget(cancel);budget.Add(new{profile.Kind,profile.Center,profile.Radius});if(profile.Vertices!=null)for(int i=0;i<profile.Vertices.Length;i++)budget.Add(new{Vertex=profile.Vertices[i],Bulge=profile.Bulges!=null&&i<profile.Bulges.Length?(double?)profile.Bulges[i]:null});}
}
