/*
 * Tests that profiles saved through ProfileStore load back intact, that a damaged list file is
 * recovered or set aside with a notice, and that profile names map to folder names Windows
 * accepts.
 */
using SessionsPro.Core;

// Some tests point HOME and the license server setting elsewhere, which every test would see.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SessionsPro.Core.Tests;

public sealed class ProfileStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty directory, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("profiles").FullName;
    private string FilePath => Path.Combine(_dir, "profiles.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void SavedProfilesLoadBackWithTheirIds()
    {
        var store = new ProfileStore(FilePath);
        // A missing file loads as an empty list.
        Assert.Empty(store.Load());
        var profiles = store.Load();
        profiles.Add(new Profile { Name = " Work ", Color = ProfileColor.Teal, DataDirectory = "/data/work" });
        store.Save(profiles);

        var loaded = Assert.Single(new ProfileStore(FilePath).Load());
        Assert.Equal(profiles[0].Id, loaded.Id);
        // The padded name " Work " displays as "Work" with the letter "W".
        Assert.Equal((ProfileColor.Teal, "/data/work", "Work", "W"),
            (loaded.Color, loaded.DataDirectory, loaded.DisplayName, loaded.Letter));
        Assert.Null(store.Notice);
    }

    [Fact]
    public void ADamagedListIsRestoredFromTheLastGoodCopy()
    {
        var store = new ProfileStore(FilePath);
        store.Save([new Profile { Name = "Work" }]);
        store.Save([new Profile { Name = "Work" }, new Profile { Name = "Home" }]);
        // After this damage, the list comes back as the one from the first save, not the second.
        File.WriteAllText(FilePath, "{ half a fi");

        Assert.Equal(["Work"], store.Load().Select(p => p.Name));
        Assert.Contains("restored", store.Notice);
        // The restored copy is the list from now on.
        Assert.Equal(["Work"], new ProfileStore(FilePath).Load().Select(p => p.Name));
        store.DismissNotice();
        Assert.Null(store.Notice);
    }

    [Fact]
    public void WithNothingToRestoreTheDamagedFileIsKeptAside()
    {
        var store = new ProfileStore(FilePath);
        File.WriteAllText(FilePath, "not json");

        Assert.Empty(store.Load());
        Assert.NotNull(store.Notice);
        Assert.DoesNotContain("restored", store.Notice);
        store.Save([new Profile { Name = "New" }]);
        // The damaged text still sits in some file in the directory after a new save, so it was
        // kept rather than overwritten.
        Assert.Contains(Directory.GetFiles(_dir), f => File.ReadAllText(f) == "not json");
    }

    /// <summary>
    /// Each disallowed character becomes "_", reserved device names get a leading "_", trailing
    /// dots and spaces are dropped, and a name left empty becomes "Profile".
    /// </summary>
    [Theory]
    [InlineData("a/b:c*?", "a_b_c__")]
    [InlineData("con", "_con")]
    [InlineData("COM1.txt", "_COM1.txt")]
    [InlineData("Work. ", "Work")]
    [InlineData(" ... ", "Profile")]
    public void SafeFolderNameGivesANameWindowsAccepts(string name, string folder) =>
        Assert.Equal(folder, Profile.SafeFolderName(name));
}
