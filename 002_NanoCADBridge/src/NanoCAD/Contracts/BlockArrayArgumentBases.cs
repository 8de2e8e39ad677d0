namespace NanoCAD.Contracts {
/// <summary>Arguments of a read-only preview tied to the document revision it expects.</summary>
public abstract record RevisionArguments(string BridgeId,string DocumentId,string? ExpectedRevision);
/// <summary>Arguments of a write: as a preview, plus the operation id that names it.</summary>
public abstract record RevisionWriteArguments(string BridgeId,string DocumentId,string OperationId,string? ExpectedRevision);
public abstract record BlockArrayAuthorityQualityProofPreviewArguments(string BridgeId,string DocumentId,string? ExpectedRevision):RevisionArguments(BridgeId,DocumentId,ExpectedRevision);
public abstract record BlockArrayAuthorityAnnotativeProofPreviewArguments(string BridgeId,string DocumentId,string? ExpectedRevision):RevisionArguments(BridgeId,DocumentId,ExpectedRevision);
public abstract record BlockArrayAuthorityAnnotativeProofWriteArguments(string BridgeId,string DocumentId,string OperationId,string? ExpectedRevision):RevisionWriteArguments(BridgeId,DocumentId,OperationId,ExpectedRevision);
public sealed record ArrayMemberExpectation;
public sealed record LayoutDerivativeExpectation;
public sealed record DwgFileVersionId;
/// <summary>The limits a block-array write is held to, named by their domain.</summary>
public sealed record BlockArrayDomainOptions(string Domain,int MaximumInsertions,int MaximumAnnotativeInsertions);
/// <summary>The settings insert and set share: the operation, its target handle and the limits.</summary>
public sealed record BlockArrayWriteCommon(string Operation,string Handle,BlockArrayDomainOptions Options);
public static class Common356 {
 public static BlockArrayWriteCommon FromInsert(InsertBlockArray384 edit,BlockArrayDomainOptions options)=>new(edit.Operation,edit.DefinitionHandle,options);
 public static BlockArrayWriteCommon FromSet(SetBlockArray384 edit,BlockArrayDomainOptions options)=>new(edit.Operation,edit.Handle,options);}
public static class BlockArrayValidation {
 /// <summary>A native array count lane is a UInt16 (see NativeBlockArrayValidation384.Count).</summary>
 public const int MaximumInsertionCount=65535;
 public const int MaximumAnnotativeInsertions=65535;
 public static BlockArrayDomainOptions DomainOptions(string domain,int maximumInsertions,int maximumAnnotativeInsertions)=>new(domain,maximumInsertions,maximumAnnotativeInsertions);}
}
