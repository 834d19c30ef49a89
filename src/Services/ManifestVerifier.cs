using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NewLauncherBRINOLIO.Models;

namespace NewLauncherBRINOLIO.Services;

/// <summary>
/// Verifies the operator's patch manifest. The launcher ships with the operator's RSA public key
/// pinned in source (<see cref="PinnedPublicKeyPem"/>), so the manifest can only be produced by the
/// holder of the matching private key. This exists because the manifest is the single input that
/// decides what gets downloaded and executed on every player's machine: an unsigned/cert-less
/// manifest would otherwise be a remote-code-execution path for anyone who can reach the server.
/// </summary>
public sealed class ManifestVerifier
{
    /// <summary>
    /// Used only to deserialize the payload after its signature has checked out.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;

    public ManifestVerifier(JsonSerializerOptions jsonOptions) => _jsonOptions = jsonOptions;

    /// <summary>
    /// The operator's RSA public key, in PEM. The launcher refuses to update while this key still
    /// contains the placeholder marker.
    /// </summary>
    private const string PinnedPublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAqGJyhZyjLkawt8XyHTt4
        LXp+pF/Uyc217boPDXd5ftTcbuCkNuPP3dweROm5XhxbAocE3tYIvCNVtvGfKSCO
        lBLQUaPvarM10yaKw6QYG6gaDO3J7KWnJQtIRAvNd+7XeylY6S96jV3IMXOCdAAI
        E8BPTDozXvpmKNd0L89VBDKGTvi0Q1IDAxZ5IwYU+tr/lKQrXCHcq/c62SSTCH8Y
        fh+G5SgYnc/nGavKDuvt9WLSv0OqrYqargQsWzwP93LfSqxB/h7cfC2VbzkLdJQo
        oWtXIB3O3n0ZRCu5RabtQEr5gdT22L/UecjVccv8vvyqD3zjH6yHKqAMHnBvMpXw
        ykhG6TiUU24ZLBk8p/cg34GlruD5yVQfCCSIF54CXrOvOHp3AGyq+GOkIN3Xf8zG
        nBKbLhdGUepg1aHvoJXAnySNtLztinpvqHexoyBkjnXIPf8vyXvEwC2xCSyRrysx
        dtCQe0jAwNQOtE2uIUB3IO6YB8YCD/VcRiD4X3NXRpYnAgMBAAE=
        -----END PUBLIC KEY-----
        """;

    private const string PlaceholderMarker = "REPLACE_WITH_YOUR";

    public LauncherManifest Verify(ManifestEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // Both fields are required. A missing or empty signature counts as unsigned and refuses
        // the update, with no fallback to reading an unsigned manifest.
        if (string.IsNullOrEmpty(envelope.SignedManifest) || string.IsNullOrEmpty(envelope.Signature))
        {
            throw new ManifestVerificationException(
                "The patch server did not return a signed manifest. This launcher only accepts manifests signed by the operator, so the update was refused. " +
                "If you are on an untrusted network, disconnect and try again.");
        }

        // Verify over the exact bytes that were signed — never over a re-serialisation, which could
        // reorder fields and break the signature.
        var payload = Encoding.UTF8.GetBytes(envelope.SignedManifest);
        byte[] signature;
        try
        {
            // A bad Base64 signature is rethrown as ManifestVerificationException, so callers
            // handle a single exception type for every rejection.
            signature = Convert.FromBase64String(envelope.Signature);
        }
        catch (FormatException ex)
        {
            throw new ManifestVerificationException("The manifest signature is malformed.", ex);
        }

        using var key = LoadPinnedKey();
        // SHA-256 with PKCS#1 v1.5 padding must match how the operator signs. Any other pairing
        // rejects every genuine manifest.
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new ManifestVerificationException(
                "The manifest signature does not match the trusted launcher key. The update was refused because the patch could not be proven to come from the operator.");
        }

        try
        {
            // Parsed only after verification, and from the same string whose UTF-8 bytes were
            // verified, so the fields read are exactly the signed ones.
            var manifest = JsonSerializer.Deserialize<LauncherManifest>(envelope.SignedManifest, _jsonOptions);
            // A payload of JSON null deserializes to null, which is refused here.
            return manifest ?? throw new ManifestVerificationException("The signed manifest payload was empty.");
        }
        catch (JsonException ex)
        {
            throw new ManifestVerificationException("The signed manifest payload could not be read.", ex);
        }
    }

    private static RSA LoadPinnedKey()
    {
        // Stops a build that still has the placeholder key from accepting anything.
        if (PinnedPublicKeyPem.Contains(PlaceholderMarker, StringComparison.Ordinal))
        {
            throw new ManifestVerificationException(
                "This launcher build has no signing key pinned. Set ManifestVerifier.PinnedPublicKeyPem to the operator's public key before shipping.");
        }

        // On success the caller owns and disposes the instance. On failure it is disposed here,
        // because no caller ever receives it.
        var rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(PinnedPublicKeyPem);
            return rsa;
        }
        catch (Exception ex)
        {
            rsa.Dispose();
            throw new ManifestVerificationException("The pinned launcher signing key is not a valid RSA public key.", ex);
        }
    }
}
