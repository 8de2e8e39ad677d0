/*
 * Resolves an action that saves the host's active drawing through its MultiCAD owning document, or
 * returns null when the mapimgd assembly is not loaded so the caller can take another route.
 * ResolveNative finds the owning document once and keeps its ID. The returned action finds it
 * again before each save and refuses if that ID has changed. The caller's check callback runs
 * before and after each step. Every mismatch goes through Need, which raises
 * DOCUMENT_CONTEXT_MISMATCH.
 */
#nullable enable
using System;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class NativeDocumentSave358
{
    internal const string VersionWarning = "NATIVE_DOCUMENT_SAVE_VERSION: The owning document saves DWG through the host's current native configuration. This API has no version argument; DWG2018 is not promised. A completed file/path receipt does not itself prove retained-model persistence after reopen.";

    /// <summary>
    /// The DoesNotReturnIf(false) attribute lets the compiler treat the condition as true after the
    /// call, so a null test inside the condition carries forward to later lines.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value, string message)
    {
        if (!value)
        {
            throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", message);
        }
    }

    internal static Action<string>? Resolve(DocumentState state, Action check)
    {
        check();
        var assemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Select(value => value.GetName().Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A missing mapimgd means this route does not apply, but mapimgd without MapiBaseTypes is
        // treated as an error rather than a reason to fall back.
        if (!assemblies.Contains("mapimgd"))
        {
            return null;
        }

        if (!assemblies.Contains("MapiBaseTypes"))
        {
            throw new DomainException(
                "CAPABILITY_UNAVAILABLE",
                "The loaded MultiCAD document save route lacks its base runtime; no raw serialization fallback is used for this document.");
        }

        return ResolveNative(state, check);
    }

    /// <summary>
    /// NoInlining keeps the Multicad and HostMgd references in their own method, so they are only
    /// needed once Resolve has confirmed the assemblies are loaded.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Action<string> ResolveNative(DocumentState state, Action check)
    {
        var document = Find();
        var identity = document.ID;
        // The identity is captured here, at resolution time, and each later save compares against
        // it.
        return path => Save(path);

        Multicad.DatabaseServices.McDocument Find()
        {
            check();
            Need(
                HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument == state.Document,
                "The exact host document must remain active for owning-document saving.");
            var active = Multicad.DatabaseServices.McDocument.ActiveDocument;
            Need(
                active is not null && !active.ID.IsNull,
                "The active native document is unavailable.");
            // A sub-document is replaced by its top document, which must itself not be a
            // sub-document.
            var owner = active.IsSub ? active.GetTopDoc() : active;
            Need(
                owner is not null && !owner.ID.IsNull && !owner.IsSub,
                "The active native container has no unambiguous full owning document.");
            // For a named drawing, both full paths are compared ignoring case. For an unnamed one,
            // the owner must be new and have either no path or the same file name.
            if (state.Document.IsNamedDrawing)
            {
                Need(
                    !string.IsNullOrWhiteSpace(owner.Path) &&
                    string.Equals(
                        Path.GetFullPath(owner.Path),
                        Path.GetFullPath(state.Document.Name),
                        StringComparison.OrdinalIgnoreCase),
                    "The native owning document path does not match the selected named host drawing.");
            }
            else
            {
                Need(
                    owner.IsNew &&
                    (string.IsNullOrWhiteSpace(owner.Path) ||
                        string.Equals(
                            Path.GetFileName(owner.Path),
                            Path.GetFileName(state.Document.Name),
                            StringComparison.OrdinalIgnoreCase)),
                    "The native owning document is not the selected unnamed host drawing.");
            }

            check();
            return owner;
        }

        void Save(string path)
        {
            var owner = Find();
            Need(owner.ID == identity, "The actual owning document identity changed before native save.");
            check();
            // A false return is reported as failed, with the file and in-memory state left
            // unknown.
            if (!owner.SaveAs(path))
            {
                throw new DomainException(
                    "DOCUMENT_SAVE_FAILED",
                    "Owning native document SaveAs returned false after it started; file/memory outcome is unknown.");
            }

            // The active host document is checked again because the save itself could have
            // switched it.
            check();
            Need(
                HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument == state.Document,
                "Owning native save changed the active host document.");
        }
    }
}
