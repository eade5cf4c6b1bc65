/*
 * Holds the product name, publisher and web and support addresses. The manifest URL and page links
 * are built from Website and come out empty whenever Website is empty.
 */
namespace DalsaRel.Core;

public static class Product
{
    public const string Name = "DalsaRel";
    public const string Publisher = "Pelsanor";

    public const string Website = "https://dalsarel.example";
    public const string SupportEmail = "support@dalsarel.example";
    public const string StoreUrl = "";

    public static string UpdateManifestUrl => Website.Length > 0 ? Website + "/version.json" : "";

    public static string PageUrl(string page) => Website.Length > 0 ? $"{Website}/{page}" : "";
}
