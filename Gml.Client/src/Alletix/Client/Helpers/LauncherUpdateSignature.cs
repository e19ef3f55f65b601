/*
 * Checks launcher update files and executables. A downloaded update must carry a detached
 * RSA-SHA256 signature that verifies against the public key embedded here. On Windows it must also
 * pass an Authenticode hash check through WinVerifyTrust and match the pinned publisher, either by
 * thumbprint or by exact name plus a code-signing certificate chain. Results are
 * VerificationResult objects whose Reason names the step that failed, and the Windows-only checks
 * report success with reason not_windows on other systems.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlletixCore.Interfaces.Storage;

namespace Alletix.Client.Helpers;

/// <summary>
/// Проверка обновлений лаунчера: Authenticode с закреплённым издателем и detached RSA (SignatureV2).
/// </summary>
public static class LauncherUpdateSignature
{
    public const string ExpectedPublisherCn = "Tordeza Launcher Code Signing";
    /// <summary>
    /// Compared with the certificate thumbprint after spaces are removed, ignoring case; a match
    /// here passes without the name or chain checks.
    /// </summary>
    public const string ExpectedThumbprintSha1 = "B9FD81D2EDF083556FFC75653EC22B5826DA9001";
    /// <summary>
    /// Name of the property read from the version object by reflection when no signature is passed
    /// in.
    /// </summary>
    public const string PublishedSignatureField = "SignatureV2";

    private const string EmbeddedUpdatePublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAx3G9WqLrhZeQ35QEPeX2
M+q7+rlfa0ryw4ifzlHZj2Xb3hUZSJGFmepPI3eRW/T1F6xbPBsaP4ZnGLygmnpb
gb/UYvdb08Alp1aXMbpO6nX6ePz4xhqu62OkvMDpjOY5SZRGWvAMVvwrbU/Y6fJX
POb/WaAIQqeMEtL3k/IpVXjp5J7HQTUtogmu8hbOyajHpWk04CoZhdh6sJG8x3uy
Ik+BBRtDUamBZYbxHxbRUyYkOtckvIDTLccSx4Fjj63X7doePzEM5mpB6Se33a2A
FHBfvCTlzbDbTkNP7qAGPmegb785bw/HACDLUv+YHeMdaDPKdfmk5myoekiV8vbJ
66nCcx9TQ+C3eJ1NKPpPbOi6QGn53pQNuydfseVWdxPqm5xKXi90Z/5qQorZ/pXR
Sm0kY1f2MpYj/aAKLxImVPEZmgC+5XNA7ijymyRu1DO+hYKfD/uLgE4m3O5Ky/+m
kTMuP//TFLtKHMPMBey9z5HxvO5HuKTe5IHOn1IUwLDvAgMBAAE=
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// Ok is the overall verdict, while AuthenticodeOk and DetachedSignatureOk show which checks
    /// passed. Publisher and Thumbprint are set only when a certificate was read.
    /// </summary>
    public sealed class VerificationResult
    {
        public bool Ok { get; init; }
        public string Reason { get; init; } = "";
        public string? Publisher { get; init; }
        public string? Thumbprint { get; init; }
        public bool AuthenticodeOk { get; init; }
        public bool DetachedSignatureOk { get; init; }
    }

    /// <summary>
    /// Checks run in order and the first failure is returned as is: file present, signature text
    /// present, detached RSA signature, then the pinned Authenticode check on Windows only. On
    /// other platforms success rests on the detached signature alone.
    /// </summary>
    public static VerificationResult VerifyDownloadedUpdate(
        string filePath,
        IVersionFile version,
        string? detachedSignatureBase64 = null)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return Fail("file_missing");

        // An explicit signature argument wins over the SignatureV2 value published on the version
        // object.
        var sig = detachedSignatureBase64 ?? TryReadPublishedProperty(version, PublishedSignatureField);
        if (string.IsNullOrWhiteSpace(sig))
            return Fail("signature_required");

        var detached = VerifyDetachedRsaSignature(filePath, sig);
        if (!detached.Ok)
            return detached;

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new VerificationResult
            {
                Ok = true,
                Reason = "ok",
                DetachedSignatureOk = true
            };
        }

        var authenticode = VerifyAuthenticodePinned(filePath);
        if (!authenticode.Ok)
            return authenticode;

        return new VerificationResult
        {
            Ok = true,
            Reason = "ok",
            Publisher = authenticode.Publisher,
            Thumbprint = authenticode.Thumbprint,
            AuthenticodeOk = true,
            DetachedSignatureOk = true
        };
    }

    public static VerificationResult VerifyWindowsUpdaterExecutable(string filePath)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return new VerificationResult { Ok = true, Reason = "not_windows" };

        return VerifyAuthenticodePinned(filePath);
    }

    /// <summary>
    /// An unknown path, a non-Windows host, or any exception while reading or checking the
    /// certificate gives Ok with its own reason. It fails only when the file hash does not match
    /// the signature or the publisher does not match, and the name test also accepts a substring.
    /// </summary>
    public static VerificationResult VerifyInstalledExecutable(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return new VerificationResult { Ok = true, Reason = "path_unknown" };

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return new VerificationResult { Ok = true, Reason = "not_windows" };

        try
        {
            using var embedded = X509Certificate.CreateFromSignedFile(filePath);
            using var cert = new X509Certificate2(embedded);
            if (!SignatureMatchesFile(filePath))
                return Fail("authenticode_invalid");
            return MatchPinnedPublisher(cert, allowNameContains: true);
        }
        catch (CryptographicException)
        {
            return new VerificationResult { Ok = true, Reason = "unsigned_legacy" };
        }
        catch
        {
            return new VerificationResult { Ok = true, Reason = "unsigned_legacy" };
        }
    }

    /// <summary>
    /// A missing or unreadable signature fails with authenticode_missing plus the exception type
    /// name, and only the exact publisher name counts here.
    /// </summary>
    public static VerificationResult VerifyAuthenticodePinned(string filePath)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return new VerificationResult { Ok = true, Reason = "not_windows" };

        try
        {
            using var embedded = X509Certificate.CreateFromSignedFile(filePath);
            using var cert = new X509Certificate2(embedded);
            if (!SignatureMatchesFile(filePath))
                return Fail("authenticode_invalid");
            return MatchPinnedPublisher(cert, allowNameContains: false);
        }
        catch (Exception ex)
        {
            return Fail("authenticode_missing:" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// RSA-SHA256 detached signature verification. Accepts signature over raw payload bytes
    /// or over SHA-256(payload).
    /// </summary>
    public static VerificationResult VerifyDetachedRsaSignature(string filePath, string signatureBase64)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64))
            return Fail("signature_missing");

        byte[] signature;
        try
        {
            // Surrounding whitespace is trimmed before decoding, and bad Base64 gives
            // signature_malformed.
            signature = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch
        {
            return Fail("signature_malformed");
        }

        try
        {
            byte[] data;
            // The whole file is read into memory, and the share flags let other handles write to
            // or delete it while it is open.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                data = ms.ToArray();
            }

            using var rsa = RSA.Create();
            rsa.ImportFromPem(EmbeddedUpdatePublicKeyPem);

            // First form: the signature covers the file bytes, which VerifyData hashes with
            // SHA-256.
            if (rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return new VerificationResult { Ok = true, Reason = "ok", DetachedSignatureOk = true };
            }

            byte[] digest;
            using (var sha = SHA256.Create())
                digest = sha.ComputeHash(data);

            // Second form: the signature covers the SHA-256 digest, which VerifyData hashes again;
            // success is reported as ok_digest.
            if (rsa.VerifyData(digest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return new VerificationResult { Ok = true, Reason = "ok_digest", DetachedSignatureOk = true };
            }

            return Fail("signature_invalid");
        }
        catch (Exception ex)
        {
            // Errors from reading the file or importing the key become signature_error plus the
            // exception type name.
            return Fail("signature_error:" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Passes when the thumbprint matches, or when the name matches and HasValidCodeSigningChain
    /// succeeds. The exact name comparison is ordinal, and with allowNameContains a
    /// case-insensitive substring match also counts.
    /// </summary>
    private static VerificationResult MatchPinnedPublisher(
        X509Certificate2 cert,
        bool allowNameContains = false)
    {
        var simpleName = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false) ?? "";
        var thumb = (cert.Thumbprint ?? "").Replace(" ", "").ToUpperInvariant();

        var nameMatch = simpleName.Equals(ExpectedPublisherCn, StringComparison.Ordinal)
                        || (allowNameContains
                            && simpleName.Contains("Tordeza", StringComparison.OrdinalIgnoreCase));
        var thumbMatch = thumb.Equals(ExpectedThumbprintSha1, StringComparison.OrdinalIgnoreCase);

        // A mismatch still carries the name and the normalized thumbprint that were read.
        if (!thumbMatch && !(nameMatch && HasValidCodeSigningChain(cert)))
        {
            return new VerificationResult
            {
                Ok = false,
                Reason = "publisher_mismatch",
                Publisher = simpleName,
                Thumbprint = thumb
            };
        }

        return new VerificationResult
        {
            Ok = true,
            Reason = "ok",
            Publisher = simpleName,
            Thumbprint = thumb,
            AuthenticodeOk = true
        };
    }

    /// <summary>
    /// Builds a chain for the certificate under the default chain policy, requiring the
    /// code-signing extended key usage. A failed build or a CryptographicException gives false.
    /// </summary>
    private static bool HasValidCodeSigningChain(X509Certificate2 cert)
    {
        try
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3"));
            return chain.Build(cert);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the file's Authenticode signature against its contents with WinVerifyTrust, hash
    /// only: the publisher is pinned by MatchPinnedPublisher, so chain trust is not asked here.
    /// </summary>
    private static bool SignatureMatchesFile(string filePath)
    {
        // WinVerifyTrust takes the file info by pointer, so the struct is copied into unmanaged
        // memory along with its marshalled path string.
        var file = new WinTrustFileInfo
        {
            Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            FilePath = filePath
        };
        var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(file, filePointer, false);
            var data = new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2, // WTD_UI_NONE
                UnionChoice = 1, // WTD_CHOICE_FILE
                File = filePointer,
                ProviderFlags = 0x200 // WTD_HASH_ONLY_FLAG
            };
            // WinVerifyTrust returns 0 when the signature matches the file, and any other code
            // gives false; no window handle is passed.
            return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) == 0;
        }
        finally
        {
            // DestroyStructure frees the marshalled path string inside the block, so it must run
            // before FreeHGlobal releases the block itself.
            Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action,
        ref WinTrustData data);

    /// <summary>
    /// Field order and types follow the native WINTRUST_FILE_INFO layout that WinVerifyTrust reads,
    /// and Size holds the marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Field order follows the native WINTRUST_DATA layout. Fields that are not set stay zero,
    /// which includes RevocationChecks and StateAction.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
    }

    private static VerificationResult Fail(string reason) => new()
    {
        Ok = false,
        Reason = reason
    };

    /// <summary>Читает свойство (например, SignatureV2) из IVersionFile через рефлексию.</summary>
    public static string? TryReadPublishedProperty(IVersionFile version, string name)
    {
        // The exact, case-sensitive property name is tried first, then a case-insensitive match. A
        // missing property, a null value or any exception gives null, and any value found is
        // converted with ToString and trimmed.
        try
        {
            var t = version.GetType();
            var p = t.GetProperty(name)
                    ?? t.GetProperties().FirstOrDefault(p =>
                        p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return p?.GetValue(version)?.ToString()?.Trim();
        }
        catch
        {
            return null;
        }
    }
}
