using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using Vuforia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ColorManagerTests : IDisposable
{
    string root = Directory.CreateTempSubdirectory().FullName;
    string DataPath => Path.Combine(root, "data");

    public void Dispose()
    {
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Directory.Delete(root, true);
    }

    string Stored(params string[] parts) => Path.Combine(DataPath, Path.Combine(parts));

    static string Served(string file) => Path.Combine(Program.SampleData, "pages", file);

    static string[] Pages() => TrackerManager.Instance.GetStateManager().GetTrackableBehaviours().Select(t => t.name).ToArray();

    string CopySample(Action<JsonNode> edit)
    {
        string folder = Path.Combine(root, "api");
        foreach (string file in Directory.GetFiles(Program.SampleData, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(folder, Path.GetRelativePath(Program.SampleData, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        string catalogue = Path.Combine(folder, "api/VT3DColouring/3DTrackersObjects/0");
        JsonNode trackers = JsonNode.Parse(File.ReadAllText(catalogue));
        edit(trackers["Trackers"]);
        File.WriteAllText(catalogue, trackers.ToJsonString());
        return folder;
    }

    [Fact]
    public void OnlineStartStoresEachPageAndLoadsItsDataset()
    {
        ColorManager colorManager = Program.BuildScene(DataPath, Program.SampleData);
        PlayerLoop.Frame();
        Assert.False(VuforiaBehaviour.Instance.enabled);
        Assert.True(colorManager.loader.activeSelf);
        Assert.Equal("RegionCapture(Clone)", colorManager.RegionPrefab.name);
        Program.LoadDatasets(colorManager);

        Assert.Equal(File.ReadAllText(Path.Combine(Program.SampleData, "api/VT3DColouring/3DTrackersObjects/0")), File.ReadAllText(Stored("Data.txt")));
        foreach (string title in new[] { "Butterfly", "Elephant" })
        {
            Assert.Equal(File.ReadAllBytes(Served(title + ".xml")), File.ReadAllBytes(Stored(title, title + ".xml")));
            Assert.Equal(File.ReadAllBytes(Served(title + ".dat")), File.ReadAllBytes(Stored(title, title + ".dat")));
            Assert.Equal(File.ReadAllBytes(Served(title + "Model")), File.ReadAllBytes(Stored(title, "Models", title + "Model")));
        }
        Assert.Equal("2026-11-05T14:00:00", File.ReadAllText(Stored("Elephant", "timestamp.txt")));
        Assert.Equal("2026-11-05T14:30:00", File.ReadAllText(Stored("Elephant", "Models", "modeltimestamp.txt")));
        Assert.StartsWith("Downloading Model", colorManager.downloadProgress.text);

        Assert.Equal(new[] { "Butterfly", "Elephant" }, Pages());
        Assert.All(TrackerManager.Instance.GetStateManager().GetTrackableBehaviours(), page =>
        {
            Assert.Equal("TargetsAR", page.gameObject.tag);
            Assert.True(page.GetComponent<DefaultTrackableEventHandler>() && page.GetComponent<TurnOffBehaviour>() && page.GetComponent<TrackingHandler>());
        });
        Assert.True(TrackerManager.Instance.GetTracker<ObjectTracker>().IsActive);
        Assert.False(colorManager.loader.activeSelf);
    }

    [Fact]
    public void CachedFileIsDownloadedAgainOnlyWhenItsDateChanges()
    {
        Program.LoadDatasets(Program.BuildScene(DataPath, Program.SampleData));
        File.WriteAllText(Stored("Butterfly", "Butterfly.dat"), "cached");
        File.WriteAllText(Stored("Butterfly", "Models", "ButterflyModel"), "cached");
        Program.LoadDatasets(Program.BuildScene(DataPath, Program.SampleData));
        Assert.Equal("cached", File.ReadAllText(Stored("Butterfly", "Butterfly.dat")));

        Program.LoadDatasets(Program.BuildScene(DataPath, CopySample(trackers => trackers[0]["ModifiedDate"] = "2026-12-01T08:00:00")));
        Assert.Equal(File.ReadAllBytes(Served("Butterfly.dat")), File.ReadAllBytes(Stored("Butterfly", "Butterfly.dat")));
        Assert.Equal("2026-12-01T08:00:00", File.ReadAllText(Stored("Butterfly", "timestamp.txt")));
        Assert.Equal("cached", File.ReadAllText(Stored("Butterfly", "Models", "ButterflyModel")));
    }

    [Fact]
    public void OfflineUsesTheCachedCatalogueAndWithoutOneLoadsNothing()
    {
        Application.internetReachability = NetworkReachability.NotReachable;
        ColorManager colorManager = Program.BuildScene(DataPath, Program.SampleData);
        Program.LoadDatasets(colorManager);
        Assert.Empty(Pages());
        Assert.False(VuforiaBehaviour.Instance.enabled);
        Assert.False(colorManager.loader.activeSelf);

        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Program.LoadDatasets(Program.BuildScene(DataPath, Program.SampleData));
        Application.internetReachability = NetworkReachability.NotReachable;
        Program.LoadDatasets(Program.BuildScene(DataPath, Program.SampleData));
        Assert.Equal(new[] { "Butterfly", "Elephant" }, Pages());
    }

    [Fact]
    public void FailedRequestUsesTheCachedCatalogue()
    {
        Program.LoadDatasets(Program.BuildScene(DataPath, Program.SampleData));
        ColorManager colorManager = Program.BuildScene(DataPath, Path.Combine(root, "missing"));
        Program.LoadDatasets(colorManager);
        Assert.Equal(new[] { "Butterfly", "Elephant" }, Pages());
        Assert.False(colorManager.loader.activeSelf);
    }

    [Fact]
    public void TitleLeadingOutOfTheDataFolderIsSkipped()
    {
        Program.LoadDatasets(Program.BuildScene(DataPath, CopySample(trackers => trackers[0]["Title"] = "../Outside")));
        Assert.False(Directory.Exists(Path.Combine(root, "Outside")));
        Assert.Equal(new[] { "Elephant" }, Pages());
    }

    [Fact]
    public void PSBAssetLoadReadsTheFileAndKeepsTheNewPathWhenItFails()
    {
        string file = Path.Combine(root, "Effect.psb");
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        PSBAsset asset = ScriptableObject.CreateInstance<PSBAsset>();
        asset.name = "Effect";
        asset.Load(file);
        Assert.Equal(new byte[] { 1, 2, 3 }, asset.Data);
        Assert.Equal(3, asset.nDataSize);
        Assert.Equal("Effect", new string(asset.sPSBName));
        Assert.Equal(file, asset.sPSBPath);

        string missing = Path.Combine(root, "Missing.psb");
        Assert.Throws<FileNotFoundException>(() => asset.Load(missing));
        Assert.Equal(missing, asset.sPSBPath);
    }
}
