namespace Gml.Client.Helpers;

/// <summary>
/// Trust-root публичного ключа, которым подписан manifest runtime-компонентов
/// Tortatia (zip OpenJDK и zip LWJGL). Закладывается в саму сборку лаунчера при
/// публикации.
/// </summary>
internal static class TortatiaRuntimeTrust
{
    /// <summary>
    /// Публичный ключ ECP256 в PEM (SubjectPublicKeyInfo,
    /// `-----BEGIN PUBLIC KEY-----` ... `-----END PUBLIC KEY-----`).
    /// </summary>
    internal const string PublicKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwDAgez3LFN0Dk63SIiba6qe5RVOf
        ESsRrbZy5elvyG9U+fzT9iV79+naI/sT0DGY9rtt2o7yGRim4OjoFdvc3A==
        -----END PUBLIC KEY-----
        """;
}
