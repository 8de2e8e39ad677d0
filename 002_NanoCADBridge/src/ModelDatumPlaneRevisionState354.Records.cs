namespace NanoCADBridge;

internal static partial class ModelDatumPlaneRevisionState354
{
    // Serialized shapes of the revision capture: a datum-supported sketch row, one keyed stored
    // input, and the compound whose hash is the revision token (Stable reads its "part" member).
    private sealed record DatumSketchRow<T1, T2, T3>(T1 sketch_id, T2 plane_id, T3 profile_ids);
    private sealed record KeyedStoredInput<T1, T2>(T1 id, T2 stored);
    private sealed record RevisionCompound<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12>(T1 datum, T2 part, T3 metadata, T4 display,
        T5 mirrors, T6 sketches, T7 direct_consumer_ids, T8 downstream_consumer_ids, T9 preserved, T10 inputs, T11 storage,
        T12 affected_ids);
}
