namespace IxbeRia;

public static class AppInfo
{
    /// <summary>
    /// Title places this after a lowercase v, so it holds only the number.
    /// </summary>
    public const string Version      = "3.0";
    public const int    Year         = 2026;
    public const string ReleaseDate  = "2026-09-21";

    public const string ProductName  = "Vellora Communication tool";
    public const string Company      = "Vellora";
    public const string CompanyLegalName = "Vellora SA";

    /// <summary>Company bio.</summary>
    public const string CompanySummary =
        "Vellora est un concepteur-fabricant suisse fondé en 2004 à Exempleville, " +
        "spécialisé dans les cartes électroniques sur mesure, adaptées aux besoins spécifiques de ses clients : " +
        "motorisation électrique (de 0,1 W à 1000 W), interfaces homme-machine (écrans TFT, LED), " +
        "appareils de mesure, électroportatif et éclairage.";

    /// <summary>Service description.</summary>
    public const string CompanyServices =
        "De l'élaboration du concept au prototype, de la production en série au support technique, " +
        "l'entreprise propose un service clé en main avec un accompagnement personnalisé, fort de 20 ans " +
        "d'expérience des systèmes électromécaniques. Qualité certifiée ISO 9001:2015.";

    // Contact
    public const string AddressLine1 = "Rue de l'Exemple 1";
    public const string AddressLine2 = "1000 Exempleville, Suisse";
    public const string Phone        = "+41 00 000 00 00";
    public const string Email        = "welcome@vellora.example";

    // Web links
    public const string WebsiteUrl   = "https://www.vellora.example/";
    public const string ContactUrl   = "https://vellora.example/contact/";
    public const string DownloadUrl  = "https://www.vellora.example/";
    public const string DocsUrl      = "https://www.vellora.example/";

    /// <summary>
    /// The concatenation happens at compile time: with Version 3.0 this yields ProductName, a
    /// spaced dash, then v3.0.
    /// </summary>
    public const string Title = ProductName + " — v" + Version;
    public static string Copyright => $"© {Company} {Year}";
}
