/*
 * Runs startup-level checks: the sync self-check and the visual QA run each work in their own temp
 * folder, and the connection settings are stored normalized, with the key kept protected.
 */
using Ludoteca.Cashier.Data;
using Ludoteca.Cashier.Services;

namespace Ludoteca.Cashier.Tests;

public sealed class StartTests
{
    [Fact]
    public async Task SyncSelfCheckPasses()
    {
        await SyncTest.Run(TestStore.NewFolder());
    }

    [Fact]
    public void VisualQaWritesItsTwelvePictures()
    {
        var folder = TestStore.NewFolder();
        // VisualQa.Run returns 0 and leaves twelve PNG files in the folder.
        Assert.Equal(0, VisualQa.Run(folder));
        Assert.Equal(12, Directory.GetFiles(folder, "*.png").Length);
    }

    [Fact]
    public void ConnectionKeepsUrlAndProtectedKeyAndRefusesBadOnes()
    {
        using var store = new LocalStore(Path.Combine(TestStore.NewFolder(), "cashier.sqlite"));
        // The client is created before any connection is saved, and Configured is read after each
        // SaveConnection, so it follows the store's current settings.
        using var api = new ApiClient(store);
        store.SaveConnection(" http://localhost:8080/ ", " clave-del-equipo ");
        // Surrounding spaces and the trailing slash are stripped from the URL, and the key is
        // trimmed.
        Assert.Equal("http://localhost:8080", store.ApiUrl);
        Assert.Equal("clave-del-equipo", store.ApiKey);
        // The setting persisted for the key does not hold the key as plain text.
        Assert.DoesNotContain("clave-del-equipo", store.GetSetting("api_key_protected"));
        Assert.True(api.Configured);
        // A non-HTTP scheme, and below that a blank key, leave the client unconfigured.
        store.SaveConnection("ftp://localhost", "clave-del-equipo");
        Assert.False(api.Configured);
        store.SaveConnection("http://localhost:8080", " ");
        Assert.False(api.Configured);
    }
}
