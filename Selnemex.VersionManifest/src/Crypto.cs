/*
 * Signs and checks RSA signatures over JSON manifests. Both sides parse the manifest, drop the
 * top-level "signature" property, and reduce the rest to compact canonical text with object keys
 * in ordinal order, so whitespace and key order in the file do not change the signed bytes. The
 * signer hashes that text with SHA-256, signs it with PKCS#1 v1.5 padding, stores the result as
 * base64 under "signature" and writes indented output. The verifier repeats the canonical step and
 * checks the stored value with the same hash and padding. Keys load either from RSA XML text or
 * from PKCS#1 DER bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;

namespace Selnemex.VersionManifest
{
    public static class CanonicalJson
    {
        /// <summary>
        /// Writes the node tree into an in-memory buffer with no indentation and returns it as a
        /// UTF-8 string; this text is what both the signer and the verifier hash.
        /// </summary>
        public static string Normalize(JsonNode node)
        {
            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false, SkipValidation = false });

            WriteCanonical(node, writer);
            // The writer buffers its output, so it must be flushed before ToArray; without this
            // the returned text could be cut short or empty.
            writer.Flush();

            return Encoding.UTF8.GetString(stream.ToArray());
        }

        private static void WriteCanonical(JsonNode? node, Utf8JsonWriter writer)
        {
            switch (node)
            {
                case JsonObject obj:
                    // Ordinal order compares UTF-16 code units regardless of culture, so "Zeta"
                    // sorts before "alpha" because Z is 0x5A and a is 0x61.
                    writer.WriteStartObject();
                    // Sort keys alphabetically Ordinal
                    foreach (var kvp in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
                    {
                        writer.WritePropertyName(kvp.Key);
                        WriteCanonical(kvp.Value, writer);
                    }
                    writer.WriteEndObject();
                    break;

                // Array items keep their original order, since position is part of the signed
                // content.
                case JsonArray arr:
                    writer.WriteStartArray();
                    foreach (var item in arr)
                    {
                        WriteCanonical(item, writer);
                    }
                    writer.WriteEndArray();
                    break;

                case JsonValue val:
                    // Write value based on JSON kind
                    WriteValue(val, writer);
                    break;

                // A property whose value is JSON null arrives here as a null node and is written
                // as null.
                case null:
                    writer.WriteNullValue();
                    break;

                default:
                    break;
            }
        }

        private static void WriteValue(JsonValue val, Utf8JsonWriter writer)
        {
            var elem = val.GetValue<JsonElement>();
            switch (elem.ValueKind)
            {
                case JsonValueKind.String:
                    writer.WriteStringValue(elem.GetString());
                    break;
                case JsonValueKind.Number:
                    // Numbers keep their text as written, so every digit is covered by the
                    // signature; 1.0 and 1 are different content.
                    writer.WriteRawValue(elem.GetRawText());
                    break;
                case JsonValueKind.True:
                    writer.WriteBooleanValue(true);
                    break;
                case JsonValueKind.False:
                    writer.WriteBooleanValue(false);
                    break;
                case JsonValueKind.Null:
                    writer.WriteNullValue();
                    break;
                default:
                    writer.WriteNullValue();
                    break;
            }
        }
    }

    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(JsonObject))]
    [JsonSerializable(typeof(JsonNode))]
    internal partial class ManifestJsonContext : JsonSerializerContext
    {
        public static readonly ManifestJsonContext Relaxed = new ManifestJsonContext(
            new JsonSerializerOptions 
            { 
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                WriteIndented = true 
            });
    }

    public class VersionManifestSigner
    {
        private readonly RSA _rsa;

        /// <summary>
        /// The key bytes are read as UTF-8 text only to detect an XML RSAKeyValue document;
        /// anything else is imported as a DER-encoded PKCS#1 RSAPrivateKey.
        /// </summary>
        public VersionManifestSigner(byte[] privateKeyBytes)
        {
            _rsa = RSA.Create();
            
            // Try XML first
            string content = Encoding.UTF8.GetString(privateKeyBytes);
            try
            {
                if (content.TrimStart().StartsWith("<RSAKeyValue", StringComparison.Ordinal))
                {
                    _rsa.FromXmlString(content);
                }
                else
                {
                    _rsa.ImportRSAPrivateKey(privateKeyBytes, out _);
                }
            }
            catch (Exception ex)
            {
                // Any import failure is rethrown with the original as its inner exception, so
                // callers see one error for a bad key.
                throw new Exception("Failed to import private key", ex);
            }
        }

        public string SignManifest(string json)
        {
            // AsObject requires the root of the manifest to be a JSON object.
            var node = JsonNode.Parse(json)?.AsObject();
            if (node == null)
                throw new Exception("Invalid JSON");

            // Remove existing signature
            node.Remove("signature");

            // Create canonical string
            string canonical = CanonicalJson.Normalize(node);
            // Because "signature" was removed first, an already signed manifest can be signed
            // again, and the verifier drops the same property, so both sides hash identical bytes.
            byte[] canonicalBytes = Encoding.UTF8.GetBytes(canonical);

            // Sign
            byte[] signature = _rsa.SignData(canonicalBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            
            // Add signature
            node["signature"] = Convert.ToBase64String(signature);

            // Serialize to final JSON
            return JsonSerializer.Serialize(node, ManifestJsonContext.Relaxed.JsonObject);
        }
    }

    public class VersionManifestVerifier
    {
        private readonly RSA _rsa;

        /// <summary>
        /// Uses the same key-format check as the signer, but the non-XML path expects a PKCS#1
        /// RSAPublicKey.
        /// </summary>
        public VersionManifestVerifier(byte[] publicKeyBytes)
        {
            _rsa = RSA.Create();
            string content = Encoding.UTF8.GetString(publicKeyBytes);
            try
            {
                if (content.TrimStart().StartsWith("<RSAKeyValue", StringComparison.Ordinal))
                {
                    _rsa.FromXmlString(content);
                }
                else
                {
                    _rsa.ImportRSAPublicKey(publicKeyBytes, out _);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to import public key", ex);
            }
        }

        /// <summary>
        /// Returns true only when the signature matches. On each false path, error holds a short
        /// reason and manifestJsonObject stays null, since both are reset at the start.
        /// </summary>
        public bool Verify(string json, out JsonObject? manifestJsonObject, out string? error)
        {
            manifestJsonObject = null;
            error = null;

            var node = JsonNode.Parse(json)?.AsObject();
            if (node == null)
            {
                error = "Invalid JSON.";
                return false;
            }

            if (!node.TryGetPropertyValue("signature", out var sigValue))
            {
                error = "Missing signature.";
                return false;
            }

            // The base64 value is read before the property is removed, because that removal is
            // what makes the canonical text match what was signed.
            byte[] signature = Convert.FromBase64String(sigValue!.ToString());
            
            // Remove signature for re-canonicalization
            node.Remove("signature");

            string canonical = CanonicalJson.Normalize(node);
            byte[] canonicalBytes = Encoding.UTF8.GetBytes(canonical);

            // The hash and padding must match SignManifest, or every genuine signature would fail.
            if (!_rsa.VerifyData(canonicalBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                error = "Signature mismatch.";
                return false;
            }

            // The original input is parsed again, so the returned object still contains
            // "signature", unlike the node used above.
            manifestJsonObject = JsonSerializer.Deserialize<JsonObject>(json, ManifestJsonContext.Relaxed.JsonObject);
            return true;
        }
    }
}
