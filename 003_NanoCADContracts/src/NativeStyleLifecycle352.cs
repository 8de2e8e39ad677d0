/*
 * Defines a structure edit for a native style that carries its handle, expected name and style
 * token, plus an optional new name and expected current handle.
 */
namespace NanoCAD.Contracts;
public sealed record NativeStyleLifecycle352(string Kind,string Handle,string ExpectedName,string StyleToken,string? Name=null,string? ExpectedCurrentHandle=null):StructureEdit(Kind){public string Kind{get;init;}=Kind;public string Handle{get;init;}=Handle;public string ExpectedName{get;init;}=ExpectedName;public string StyleToken{get;init;}=StyleToken;public string? Name{get;init;}=Name;public string? ExpectedCurrentHandle{get;init;}=ExpectedCurrentHandle;}
