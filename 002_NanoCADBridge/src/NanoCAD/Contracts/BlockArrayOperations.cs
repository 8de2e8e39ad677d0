/*
 * Argument records for previewing and applying a block array, in insert and set forms. Each builds
 * its shared BlockArrayWriteCommon from the edit, with "array_bounds" domain options and
 * BlockArrayValidation's maximum insertion and annotative insertion counts.
 */
using System.Text.Json;using System.Text.Json.Serialization;
namespace NanoCAD.Contracts {public sealed record ArrayPreviewArguments(string BridgeId,string DocumentId,string? ExpectedRevision,InsertBlockArray384 Edit,int OperationIndex,ArrayMemberExpectation[]? ExpectedMembers=null,LayoutDerivativeExpectation[]? ExpectedLayoutDerivatives=null):RevisionArguments(BridgeId,DocumentId,ExpectedRevision){
 /// <summary>
 /// The property is expression-bodied, so a fresh BlockArrayWriteCommon is built on every read.
 /// </summary>
 public BlockArrayWriteCommon Common=>Common356.FromInsert(Edit,BlockArrayValidation.DomainOptions("array_bounds",BlockArrayValidation.MaximumInsertionCount,BlockArrayValidation.MaximumAnnotativeInsertions));}
/// <summary>
/// The set forms carry no OperationIndex, and their member and layout-derivative expectations stay
/// optional, defaulting to null.
/// </summary>
public sealed record ArraySetPreviewArguments(string BridgeId,string DocumentId,string? ExpectedRevision,SetBlockArray384 Edit,ArrayMemberExpectation[]? ExpectedMembers=null,LayoutDerivativeExpectation[]? ExpectedLayoutDerivatives=null):RevisionArguments(BridgeId,DocumentId,ExpectedRevision){
 public BlockArrayWriteCommon Common=>Common356.FromSet(Edit,BlockArrayValidation.DomainOptions("array_bounds",BlockArrayValidation.MaximumInsertionCount,BlockArrayValidation.MaximumAnnotativeInsertions));}
/// <summary>
/// Apply forms add an OperationId and derive from RevisionWriteArguments instead of
/// RevisionArguments.
/// </summary>
public sealed record ArrayApplyArguments(string BridgeId,string DocumentId,string OperationId,string? ExpectedRevision,InsertBlockArray384 Edit,int OperationIndex,ArrayMemberExpectation[]? ExpectedMembers=null,LayoutDerivativeExpectation[]? ExpectedLayoutDerivatives=null):RevisionWriteArguments(BridgeId,DocumentId,OperationId,ExpectedRevision){
 public BlockArrayWriteCommon Common=>Common356.FromInsert(Edit,BlockArrayValidation.DomainOptions("array_bounds",BlockArrayValidation.MaximumInsertionCount,BlockArrayValidation.MaximumAnnotativeInsertions));}
/// <summary>
/// Set apply form: the set edit plus an OperationId, with common settings built through FromSet.
/// </summary>
public sealed record ArraySetApplyArguments(string BridgeId,string DocumentId,string OperationId,string? ExpectedRevision,SetBlockArray384 Edit,ArrayMemberExpectation[]? ExpectedMembers=null,LayoutDerivativeExpectation[]? ExpectedLayoutDerivatives=null):RevisionWriteArguments(BridgeId,DocumentId,OperationId,ExpectedRevision){
 public BlockArrayWriteCommon Common=>Common356.FromSet(Edit,BlockArrayValidation.DomainOptions("array_bounds",BlockArrayValidation.MaximumInsertionCount,BlockArrayValidation.MaximumAnnotativeInsertions));}
}
