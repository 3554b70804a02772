/*
 * Tests of choosing and showing the active product, run through one InstallerHost shared by every
 * InstallerTests test via IClassFixture. Setting Holder.Current directly, or through host.Use(),
 * decides which product the endpoints see.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static Bootstrapper.Tests.InstallerHost;

namespace Bootstrapper.Tests;

public partial class InstallerTests(InstallerHost host) : IClassFixture<InstallerHost>
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own client over the
    /// one shared host.
    /// </summary>
    private readonly HttpClient client = host.CreateClient();

    [Fact]
    public async Task ListsTheProducts()
    {
        var products = await client.GetFromJsonAsync<JsonElement>("/api/products");

        Assert.Equal("ralbefen", Assert.Single(products.EnumerateArray()).GetProperty("id").GetString());
    }

    [Fact]
    public async Task ChoosesAProduct()
    {
        // With Current cleared, only a successful select can set it again.
        host.Holder.Current = null!;

        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/products/otro/select", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/products/ralbefen/select", null)).StatusCode);
        Assert.Equal("ralbefen", host.Holder.Current.Id);
    }

    [Fact]
    public async Task ShowsTheChosenProduct()
    {
        host.Holder.Current = null!;
        // No chosen product makes /api/product answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/product")).StatusCode);

        var product = host.Use();
        var shown = await client.GetFromJsonAsync<JsonElement>("/api/product");

        Assert.Equal(product.DeployTarget, shown.GetProperty("deployTarget").GetString());
    }

    [Fact]
    public async Task FinishRefusesAMissingExecutable()
    {
        // Use() points DeployTarget at a new, empty folder, so RalbeFen.exe is not there.
        host.Use();

        var response = await client.PostAsync("/api/finish", null);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("RalbeFen.exe", await response.Content.ReadAsStringAsync());
    }
}
