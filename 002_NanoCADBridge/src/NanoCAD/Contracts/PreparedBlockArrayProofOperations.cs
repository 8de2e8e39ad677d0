/*
 * Argument records for block-array proof previews and a set-array proof apply. Each binds a minted
 * expected file version, member and layout-derivative expectations, and the edit.
 */
using System.Text.Json;using System.Text.Json.Serialization;
namespace NanoCAD.Contracts {
/// <summary>
/// Unlike the array argument records above, these expectation arrays are non-nullable with no
/// defaults, and only this insert form carries an OperationIndex.
/// </summary>
public sealed record PreparedBlockArrayProofPreviewArguments(string BridgeId,string DocumentId,string?ExpectedRevision,DwgFileVersionId MintedExpectedVersion,ArrayMemberExpectation[] ExpectedMembers,LayoutDerivativeExpectation[] ExpectedLayoutDerivatives,InsertBlockArray384 Edit,int OperationIndex):BlockArrayAuthorityQualityProofPreviewArguments(BridgeId,DocumentId,ExpectedRevision);
public sealed record PreparedBlockArraySetProofPreviewArguments(string BridgeId,string DocumentId,string?ExpectedRevision,DwgFileVersionId MintedExpectedVersion,ArrayMemberExpectation[] ExpectedMembers,LayoutDerivativeExpectation[] ExpectedLayoutDerivatives,SetBlockArray384 Edit):BlockArrayAuthorityAnnotativeProofPreviewArguments(BridgeId,DocumentId,ExpectedRevision);
/// <summary>
/// The apply form adds an OperationId and derives from the annotative proof write base.
/// </summary>
public sealed record PreparedBlockArraySetProofApplyArguments(string BridgeId,string DocumentId,string OperationId,string?ExpectedRevision,DwgFileVersionId MintedExpectedVersion,ArrayMemberExpectation[] ExpectedMembers,LayoutDerivativeExpectation[] ExpectedLayoutDerivatives,SetBlockArray384 Edit):BlockArrayAuthorityAnnotativeProofWriteArguments(BridgeId,DocumentId,OperationId,ExpectedRevision);}
