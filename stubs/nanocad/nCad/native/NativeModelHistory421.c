/* Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge):
 * a stand-in of the project's native model-history module NanoCAD.NativeModelHistory421.dll.
 * Built with gcc into nCad's bin/ (stubs/nanocad/nCad/nCad.csproj). Each export has the signature of
 * its delegate in the bridge (cdecl, UTF-16 strings) and forwards to the function the stand-in host
 * hands it at start through NanoCADStandIn_Bind (the work is done in C# against the stand-in's
 * objects: stubs/nanocad/mapimgd/NativeModelHistory.cs). An export whose function was not handed
 * answers E_NOTIMPL. */
#include <stdint.h>

#if defined(_WIN32)
#define EXPORT __declspec(dllexport)
#define CDECL __cdecl
#else
#define EXPORT __attribute__((visibility("default")))
#define CDECL
#endif

typedef uint16_t u16; /* one UTF-16 code unit */
#define E_NOTIMPL ((int32_t)0x80004001)
enum {
    F_TargetedRebuild,
    F_SetHoleExtent,
    F_ApplyMeasuredThroughDepth,
    F_ReadHoleControlState,
    F_FeatureParameters412AbiVersion,
    F_ReadShellThickness412,
    F_ReadHolePlacement412,
    F_ReadPatternDirection439,
    F_ReadSketchFrameReferences440,
    F_ReassignSketchSupportPreservingFrameWithUpdate440,
    F_ReassignSketchSupportUsingTargetFrame440,
    F_BodyTransparency445AbiVersion,
    F_ReadBodyTransparency445,
    F_RestoreBodyTransparency445,
    F_SolidReplacement409AbiVersion,
    F_SolidReplacement409,
    F_ReadOwnedAlienDataAssociation,
    F_ReadDrawingViewLocalCutData,
    F_ReadOwnedDrawingViewLocalCutData,
    F_ReadProjectedDimensionAnchors,
    F_ReadProjectedDiameterAnchors,
    F_ReadProjectedCircularArcAnchors,
    F_ReadProjectedDimensionAssociationV2,
    F_ReadOriginalProjectionMarker,
    F_COUNT
};
static void *functions[F_COUNT];

/* The host hands its functions in the order of the enum above; answers how many it expects. */
EXPORT int32_t CDECL NanoCADStandIn_Bind(void *const *table, int32_t count)
{
    for (int32_t i = 0; i < count && i < F_COUNT; i++) functions[i] = table[i];
    return F_COUNT;
}

EXPORT int32_t CDECL NanoCAD_TargetedRebuild(const u16 *document, const u16 *body, int32_t *accepted)
{
    return functions[F_TargetedRebuild] ? ((int32_t (CDECL *)(const u16 *document, const u16 *body, int32_t *accepted))functions[F_TargetedRebuild])(document, body, accepted) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_SetHoleExtent(const u16 *document, const u16 *body, const u16 *feature, int32_t through)
{
    return functions[F_SetHoleExtent] ? ((int32_t (CDECL *)(const u16 *document, const u16 *body, const u16 *feature, int32_t through))functions[F_SetHoleExtent])(document, body, feature, through) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_ApplyMeasuredThroughDepth(const u16 *document, const u16 *body, const u16 *feature, double depth)
{
    return functions[F_ApplyMeasuredThroughDepth] ? ((int32_t (CDECL *)(const u16 *document, const u16 *body, const u16 *feature, double depth))functions[F_ApplyMeasuredThroughDepth])(document, body, feature, depth) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_ReadHoleControlState(const u16 *document, const u16 *body, const u16 *feature, const u16 *variable, uint32_t *category, int32_t *extent)
{
    return functions[F_ReadHoleControlState] ? ((int32_t (CDECL *)(const u16 *document, const u16 *body, const u16 *feature, const u16 *variable, uint32_t *category, int32_t *extent))functions[F_ReadHoleControlState])(document, body, feature, variable, category, extent) : E_NOTIMPL;
}

EXPORT uint32_t CDECL NanoCAD_FeatureParameters412AbiVersion(void)
{
    return functions[F_FeatureParameters412AbiVersion] ? ((uint32_t (CDECL *)(void))functions[F_FeatureParameters412AbiVersion])() : 0;
}

EXPORT int32_t CDECL NanoCAD_ReadShellThickness412(const u16 *document, const u16 *feature, int32_t channel, u16 *variable, int32_t capacity, double *value)
{
    return functions[F_ReadShellThickness412] ? ((int32_t (CDECL *)(const u16 *document, const u16 *feature, int32_t channel, u16 *variable, int32_t capacity, double *value))functions[F_ReadShellThickness412])(document, feature, channel, variable, capacity, value) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_ReadHolePlacement412(const u16 *document, const u16 *feature, int32_t *definition, u16 *first, int32_t firstCapacity, double *firstValue, u16 *second, int32_t secondCapacity, double *secondValue)
{
    return functions[F_ReadHolePlacement412] ? ((int32_t (CDECL *)(const u16 *document, const u16 *feature, int32_t *definition, u16 *first, int32_t firstCapacity, double *firstValue, u16 *second, int32_t secondCapacity, double *secondValue))functions[F_ReadHolePlacement412])(document, feature, definition, first, firstCapacity, firstValue, second, secondCapacity, secondValue) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_ReadPatternDirection439(const u16 *document, const u16 *body, const u16 *feature, int32_t dimension, u16 *source, int32_t capacity, double *parameter, int32_t *marker, int64_t *data, int32_t *mode, int32_t *reversed)
{
    return functions[F_ReadPatternDirection439] ? ((int32_t (CDECL *)(const u16 *document, const u16 *body, const u16 *feature, int32_t dimension, u16 *source, int32_t capacity, double *parameter, int32_t *marker, int64_t *data, int32_t *mode, int32_t *reversed))functions[F_ReadPatternDirection439])(document, body, feature, dimension, source, capacity, parameter, marker, data, mode, reversed) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_ReadSketchFrameReferences440(const u16 *document, const u16 *body, const u16 *sketch, u16 *point, u16 *axis, u16 *axis2, int32_t capacity, double *parameters, int32_t *markers, int64_t *data, int32_t *empty, int32_t *complexPresent, int32_t *axisIsX, int32_t *invertAxis, int32_t *unsupportedIndex)
{
    return functions[F_ReadSketchFrameReferences440] ? ((int32_t (CDECL *)(const u16 *document, const u16 *body, const u16 *sketch, u16 *point, u16 *axis, u16 *axis2, int32_t capacity, double *parameters, int32_t *markers, int64_t *data, int32_t *empty, int32_t *complexPresent, int32_t *axisIsX, int32_t *invertAxis, int32_t *unsupportedIndex))functions[F_ReadSketchFrameReferences440])(document, body, sketch, point, axis, axis2, capacity, parameters, markers, data, empty, complexPresent, axisIsX, invertAxis, unsupportedIndex) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_ReassignSketchSupportPreservingFrameWithUpdate440(const u16 *document, const u16 *body, const u16 *sketch, const u16 *expectedSupport, const u16 *targetSupport, int32_t *phase, int32_t *supportResult, int32_t *frameResult, int32_t *sketchUpdateResult, int32_t *updateAllResult)
{
    return functions[F_ReassignSketchSupportPreservingFrameWithUpdate440] ? ((int32_t (CDECL *)(const u16 *document, const u16 *body, const u16 *sketch, const u16 *expectedSupport, const u16 *targetSupport, int32_t *phase, int32_t *supportResult, int32_t *frameResult, int32_t *sketchUpdateResult, int32_t *updateAllResult))functions[F_ReassignSketchSupportPreservingFrameWithUpdate440])(document, body, sketch, expectedSupport, targetSupport, phase, supportResult, frameResult, sketchUpdateResult, updateAllResult) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_ReassignSketchSupportUsingTargetFrame440(const u16 *document, const u16 *body, const u16 *sketch, const u16 *expectedSupport, const u16 *targetSupport, int32_t *phase, int32_t *supportResult, int32_t *sketchUpdateResult, int32_t *updateAllResult)
{
    return functions[F_ReassignSketchSupportUsingTargetFrame440] ? ((int32_t (CDECL *)(const u16 *document, const u16 *body, const u16 *sketch, const u16 *expectedSupport, const u16 *targetSupport, int32_t *phase, int32_t *supportResult, int32_t *sketchUpdateResult, int32_t *updateAllResult))functions[F_ReassignSketchSupportUsingTargetFrame440])(document, body, sketch, expectedSupport, targetSupport, phase, supportResult, sketchUpdateResult, updateAllResult) : E_NOTIMPL;
}

EXPORT uint32_t CDECL NanoCAD_BodyTransparency445AbiVersion(void)
{
    return functions[F_BodyTransparency445AbiVersion] ? ((uint32_t (CDECL *)(void))functions[F_BodyTransparency445AbiVersion])() : 0;
}

EXPORT int32_t CDECL NanoCAD_ReadBodyTransparency445(const u16 *path, uint64_t handle, uint32_t *raw)
{
    return functions[F_ReadBodyTransparency445] ? ((int32_t (CDECL *)(const u16 *path, uint64_t handle, uint32_t *raw))functions[F_ReadBodyTransparency445])(path, handle, raw) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_RestoreBodyTransparency445(const u16 *path, uint64_t handle, uint32_t raw)
{
    return functions[F_RestoreBodyTransparency445] ? ((int32_t (CDECL *)(const u16 *path, uint64_t handle, uint32_t raw))functions[F_RestoreBodyTransparency445])(path, handle, raw) : E_NOTIMPL;
}

EXPORT uint32_t CDECL NanoCAD_SolidReplacement409AbiVersion(void)
{
    return functions[F_SolidReplacement409AbiVersion] ? ((uint32_t (CDECL *)(void))functions[F_SolidReplacement409AbiVersion])() : 0;
}

EXPORT int32_t CDECL NanoCAD_SolidReplacement409(void *database, uint64_t target, uint64_t source, int32_t (*beginWrite)(void *), void *state, void *report)
{
    return functions[F_SolidReplacement409] ? ((int32_t (CDECL *)(void *database, uint64_t target, uint64_t source, int32_t (*beginWrite)(void *), void *state, void *report))functions[F_SolidReplacement409])(database, target, source, beginWrite, state, report) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_ReadOwnedAlienDataAssociation(const u16 *drawing, const u16 *ownerDocument, const u16 *topDocument, uint64_t physicalRootHandle, const u16 *expectedRootWorkId, const u16 *expectedDataWorkId, u16 *ids, int32_t idCapacity, int32_t *phase)
{
    return functions[F_ReadOwnedAlienDataAssociation] ? ((int32_t (CDECL *)(const u16 *drawing, const u16 *ownerDocument, const u16 *topDocument, uint64_t physicalRootHandle, const u16 *expectedRootWorkId, const u16 *expectedDataWorkId, u16 *ids, int32_t idCapacity, int32_t *phase))functions[F_ReadOwnedAlienDataAssociation])(drawing, ownerDocument, topDocument, physicalRootHandle, expectedRootWorkId, expectedDataWorkId, ids, idCapacity, phase) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_ReadDrawingViewLocalCutData(const u16 *drawing, const u16 *ownerDocument, const u16 *topDocument, uint64_t physicalSketchHandle, const u16 *expectedSketchWorkId, u16 *ids, int32_t idCapacity, double *values, int32_t *phase)
{
    return functions[F_ReadDrawingViewLocalCutData] ? ((int32_t (CDECL *)(const u16 *drawing, const u16 *ownerDocument, const u16 *topDocument, uint64_t physicalSketchHandle, const u16 *expectedSketchWorkId, u16 *ids, int32_t idCapacity, double *values, int32_t *phase))functions[F_ReadDrawingViewLocalCutData])(drawing, ownerDocument, topDocument, physicalSketchHandle, expectedSketchWorkId, ids, idCapacity, values, phase) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_ReadOwnedDrawingViewLocalCutData(const u16 *drawing, const u16 *ownerDocument, const u16 *topDocument, uint64_t physicalViewHandle, const u16 *expectedViewWorkId, const u16 *expectedSketchWorkId, u16 *ids, int32_t idCapacity, double *values, int32_t *phase)
{
    return functions[F_ReadOwnedDrawingViewLocalCutData] ? ((int32_t (CDECL *)(const u16 *drawing, const u16 *ownerDocument, const u16 *topDocument, uint64_t physicalViewHandle, const u16 *expectedViewWorkId, const u16 *expectedSketchWorkId, u16 *ids, int32_t idCapacity, double *values, int32_t *phase))functions[F_ReadOwnedDrawingViewLocalCutData])(drawing, ownerDocument, topDocument, physicalViewHandle, expectedViewWorkId, expectedSketchWorkId, ids, idCapacity, values, phase) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_ReadProjectedDimensionAnchors(const u16 *document, const u16 *view, int32_t marker, const double *endpoints, double *parameters, int64_t *data)
{
    return functions[F_ReadProjectedDimensionAnchors] ? ((int32_t (CDECL *)(const u16 *document, const u16 *view, int32_t marker, const double *endpoints, double *parameters, int64_t *data))functions[F_ReadProjectedDimensionAnchors])(document, view, marker, endpoints, parameters, data) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_ReadProjectedDiameterAnchors(const u16 *document, const u16 *view, int32_t marker, const double *endpoints, double *parameters, int64_t *data)
{
    return functions[F_ReadProjectedDiameterAnchors] ? ((int32_t (CDECL *)(const u16 *document, const u16 *view, int32_t marker, const double *endpoints, double *parameters, int64_t *data))functions[F_ReadProjectedDiameterAnchors])(document, view, marker, endpoints, parameters, data) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_ReadProjectedCircularArcAnchors(const u16 *document, const u16 *view, int32_t marker, const double *endpointsAndInterior, const double *observedParameters, double *parameters, int64_t *data)
{
    return functions[F_ReadProjectedCircularArcAnchors] ? ((int32_t (CDECL *)(const u16 *document, const u16 *view, int32_t marker, const double *endpointsAndInterior, const double *observedParameters, double *parameters, int64_t *data))functions[F_ReadProjectedCircularArcAnchors])(document, view, marker, endpointsAndInterior, observedParameters, parameters, data) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_ReadProjectedDimensionAssociationV2(const u16 *document, const u16 *dimension, int32_t *state, int32_t *flags, int32_t *markers, double *parameters, int64_t *data, double *points, int32_t *textLengths, u16 *text, int32_t textCapacity, int32_t *requiredText)
{
    return functions[F_ReadProjectedDimensionAssociationV2] ? ((int32_t (CDECL *)(const u16 *document, const u16 *dimension, int32_t *state, int32_t *flags, int32_t *markers, double *parameters, int64_t *data, double *points, int32_t *textLengths, u16 *text, int32_t textCapacity, int32_t *requiredText))functions[F_ReadProjectedDimensionAssociationV2])(document, dimension, state, flags, markers, parameters, data, points, textLengths, text, textCapacity, requiredText) : E_NOTIMPL;
}

EXPORT int32_t CDECL NanoCAD_ReadOriginalProjectionMarker(const u16 *document, const u16 *view, int32_t marker, int64_t *sourceMarker)
{
    return functions[F_ReadOriginalProjectionMarker] ? ((int32_t (CDECL *)(const u16 *document, const u16 *view, int32_t marker, int64_t *sourceMarker))functions[F_ReadOriginalProjectionMarker])(document, view, marker, sourceMarker) : E_NOTIMPL;
}
