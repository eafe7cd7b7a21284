/*
 * Stores, detaches and reads back a signature object under a fixed top-level property of a JSON
 * object, so signed JSON carries its signature next to the data it covers. Signing and checking
 * both remove that property first, because the signature cannot cover itself.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics.CodeAnalysis;

namespace UiPath.Connected.Package.Api.JsonSigning.Extensions;

public static class JObjectExtensions
{
    const string DigitalSignatureNode = "DigitalSignature";

    public static void AddSignature(this JObject jobject, JsonSignature jsonSignature)
    {
        if (jobject == null) throw new ArgumentNullException(nameof(jobject), "The JObject cannot be null.");
        if (jsonSignature == null) throw new ArgumentNullException(nameof(jsonSignature), "The JsonSignature cannot be null.");

        // Assigning by key replaces any existing signature node instead of adding a second one.
        jobject[DigitalSignatureNode] = JObject.FromObject(jsonSignature);
    }

    public static JToken? RemoveSignature(this JObject jobject, bool throwIfMissing)
    {
        var node = DigitalSignatureNode;
        // When the node is absent and throwIfMissing is false, the method returns null, so callers
        // can strip an optional signature without checking for it first.
        if (!jobject.ContainsKey(node))
        {
            if (throwIfMissing)
                throw new InvalidOperationException($"The provided JSON does not contain a '{node}' node.");
            return null;
        }

        var signature = jobject[node];
        jobject.Remove(node);
        return signature;
    }

    /// <summary>
    /// The null-forgiving operators depend on throwIfMissing: true, which throws rather than
    /// returning null when the node is absent.
    /// </summary>
    [return: NotNull]
    public static JsonSignature ExtractRemoveSignature(this JObject jobject) => 
        RemoveSignature(jobject, throwIfMissing: true)!.ToObject<JsonSignature>()!;
}
