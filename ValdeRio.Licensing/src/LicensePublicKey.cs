namespace ValdeRio.Licensing;

/// <summary>
/// ValdeRio's public verification key, baked into the shipped app as a compile-time constant,
/// PUBLIC HALF ONLY — never the private one. Binaries are downloadable, so the public half is
/// readable by anyone.
/// </summary>
public static class LicensePublicKey
{
    /// <summary>
    /// Must pair with the server's private signing key; swapping it makes every token signed under
    /// the old key fail verification, so existing licences stop validating. It is parsed when
    /// LicenseTokenVerifier.Default is first used.
    /// </summary>
    public const string Pem = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAuoA5R4ZzenKYFFplpvVp
        XSE1uOyqc2ssMNtv9MiiGYaNuumaJUi8Na7NRe03UQvwb7H9flnVpyXYgA75Hi11
        aeTmfvGMwnM5o1X0/TOccgghKv7GGLSmWJbMnf8Qu/wEA3WIV2gdAgnMg+nko+AF
        6Am08e2DP7SY+jR+8olxK1fhOTJxjaotkvj1KlFtPHb3Qzn0eCTNyytRli2my+Re
        0wt3KtQ1OF7AkpumncCvbbyUJ3gIHosxDbFvKTFg3gdQQtaMLBy3Tb4ybsXlpbWo
        8L99TJJLW6JKaAFDKdYte+lmcz/Mz7ESVqpqR3wzMKAdDcdh2JPkPUkDSalpGslE
        i5oNNvbnjlxs/d+ImzOsUpVd9G4w7pGodI4OQPAQCJJheY2rXfJZN7V94kIo2E9C
        6hIaN2u33YT+PRVDG6onwfYFwOh/KOaXxxSpLQzHC21sUvKrgpI6oeER8cf17TQm
        97/tOuOkv7OqyWoH5DDVjvELsPwgY4EnNvWo01mOQNTlAgMBAAE=
        -----END PUBLIC KEY-----
        """;
}
