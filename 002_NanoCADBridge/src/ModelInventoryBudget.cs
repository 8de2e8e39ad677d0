/*
 * Caps the JSON size of native model inventories at 8 MiB by adding up the serialized size of each
 * item as it is enumerated. Each static helper builds its own budget and calls the cancel callback
 * along the way. It throws RESPONSE_LIMIT_EXCEEDED as soon as the running total passes the cap.
 */
namespace NanoCADBridge;
using System.Text.Json;using Multicad;using Multicad.Mc3D;
using NanoCAD.Contracts;
internal sealed class ModelInventoryBudget
{
    private const long MaxBytes=8L<<20;
    private readonly Action _cancel;
    private long _bytes=2; // bounded JSON array envelope
    internal ModelInventoryBudget(Action cancel=null){_cancel=cancel??(()=>{});}
    /// <summary>
    /// Each item costs its UTF-8 JSON length plus one separator byte, so adding "ab" serializes to
    /// 4 bytes and raises the total by 5.
    /// </summary>
    internal void Add<T>(T value){_cancel();_bytes+=JsonSerializer.SerializeToUtf8Bytes(value,Wire.Json).Length+1;
        if(_bytes>MaxBytes)throw new DomainException("RESPONSE_LIMIT_EXCEEDED","Native model verification inventory exceeds the actual8MiB byte budget.");}
    internal static void Ids(IEnumerable<McObjectId> ids,Action cancel=null){var b=new ModelInventoryBudget(cancel);
        foreach(var id in ids)b.Add(id.ToString());}
    /// <summary>
    /// The part ids are returned only after the whole list fits the budget, and a null list from
    /// the native body is reported as HISTORY_UNAVAILABLE.
    /// </summary>
    internal static List<McObjectId> History(Mc3dSolid body,Action cancel=null){cancel?.Invoke();
        var ids=body.GetPartContents(false);if(ids==null)throw new DomainException("HISTORY_UNAVAILABLE","Native model history inventory is unavailable.");
        Ids(ids,cancel);return ids;}
    internal static void Pattern(RectangularPatternFeature pattern,Action cancel=null)
{
    if (pattern.SourceItemsCount <= 0)
        throw new DomainException(
            "MODEL_STATE_UNAVAILABLE",
            "Native pattern has no source items.");

    var budget = new ModelInventoryBudget(cancel);

    for (int i = 0; i < pattern.SourceItemsCount; i++)
    {
        cancel?.Invoke();

        var source = pattern.GetSourceItemFeature(i);

        budget.Add(source.ToString());
    }

    var suppressed = pattern.GetSuppressedElementsIndices();

    // A missing suppression list is still charged, as a JSON null of 4 bytes plus its separator.
    if (suppressed == null)
    {
        budget.Add<object>(null);
        return;
    }

    // Each suppressed element is charged as a two-number array of its Index1 and Index2.
    foreach (var item in suppressed)
    {
        budget.Add(new[]
        {
            item.Index1,
            item.Index2
        });
    }
}}
