/*
 * Holds the arguments for a set_view request and produces a SHA-256 fingerprint from them. The
 * fingerprint does not include OperationId.
 */
namespace NanoCAD.Contracts;

public sealed record CameraChangeArguments(string BridgeId,string DocumentId,string ExpectedRevision,string OperationId,string ExpectedCameraToken,string Action,string Preset,string RestoreToken,string DisplayStyle="preserve",string[]? FrameHandles=null,double FramePadding=0.1,CameraBounds? FrameBoundsWcs=null):IOperationArguments
{
public string Operation=>"set_view";
public string Fingerprint()
{
var canonical=new{Operation,BridgeId,DocumentId,ExpectedRevision,ExpectedCameraToken,Action,Preset,RestoreToken,DisplayStyle,FrameHandles,FramePadding};
// The frame bounds are wrapped into the hashed object only when they are present. Without bounds,
// the bytes come from the canonical object alone.
var hash=FrameBoundsWcs==null?System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(canonical,Wire.Json):System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new{Canonical=canonical,FrameBoundsWcs},Wire.Json);
// The result is 64 uppercase hex characters.
return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(hash));
}
}
