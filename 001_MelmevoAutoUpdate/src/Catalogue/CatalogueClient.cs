/*
 * Fetches the catalogue document over HTTP and parses it. A transport error or a non-success status
 * surfaces as HttpRequestException, bad XML as CatalogueParseException; the update service turns
 * them into AutoUpdateError cases.
 */
namespace Melmevo.AutoUpdate.Catalogue;

/// <summary>Reads a product's catalogue from its URI.</summary>
public sealed class CatalogueClient
{
    private readonly HttpClient _http;

    public CatalogueClient(HttpClient http) => _http = http ?? throw new ArgumentNullException(nameof(http));

    public async Task<CatalogueDocument> FetchAsync(Uri catalogueUri, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(catalogueUri, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return XmlCatalogueParser.Parse(stream, catalogueUri);
    }
}
