using MulticadMc3D = Multicad.Mc3D;
using Multicad.DatabaseServices;
using NanoCAD.Contracts;
using System.Text.Json;

namespace NanoCADBridge;

internal static class ModelProfileConsumerOwnership362{
 /// <summary>
 /// Nothing is returned here; this relies only on Capture throwing when the profile, its sketch or
 /// an existing consumer is unavailable or unhealthy. Healthy existing consumers are admitted.
 /// </summary>
 internal static void RequireUnused(MulticadMc3D.SketchProfile selected,McDocument owner,Action cancel)=>ModelProfileConsumers410.Capture(selected,owner,cancel);
 /// <summary>
 /// This returns the captured consumers so callers can compare them later.
 /// </summary>
 internal static ModelProfileConsumers410.Snapshot Capture(MulticadMc3D.SketchProfile selected,McDocument owner,Action cancel)=>ModelProfileConsumers410.Capture(selected,owner,cancel);
}
