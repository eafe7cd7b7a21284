/*
 * Attaches, detaches and reads a signature stored under the "DigitalSignature" property of a JSON
 * object. JsonSigner strips this node before signing, and extracts it before checking the rest of
 * the document.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography;

namespace UiPath.Connected.Package.Api.JsonSigning.Extensions
{
    public static class JObjectExtensions
    {
        public static void AddSignature(this JObject jobject, JsonSignature jsonSignature)
        {
            if (jobject == null)
            {
                throw new ArgumentNullException(nameof(jobject), "The JObject cannot be null.");
            }

            if (jsonSignature is null)
            {
                throw new ArgumentNullException("jsonSignature", "The JsonSignature cannot be null.");
            }

            // Assigning through the indexer replaces any signature already present instead of
            // adding a second one.
            jobject["DigitalSignature"] = JObject.FromObject(jsonSignature);
        }

        public static JToken RemoveSignature(this JObject jobject, bool throwIfMissing)
        {
            const string key = "DigitalSignature";
            // With throwIfMissing false, a missing node yields null, so callers can strip a
            // signature that may or may not be there.
            if (!jobject.ContainsKey(key))
            {
                if (throwIfMissing)
                {
                    throw new InvalidOperationException($"The provided JSON does not contain a '{key}' node.");
                }

                return null;
            }
            JToken signatureToken = jobject[key];
            jobject.Remove(key);
            return signatureToken;
        }

        public static JsonSignature ExtractRemoveSignature(this JObject jobject)
        {
            // Passing true makes an unsigned document throw InvalidOperationException here rather
            // than reach ToObject with null.
            var jsonSignatureNode = jobject.RemoveSignature(true);
            return jsonSignatureNode.ToObject<JsonSignature>();
        }
    }
}
