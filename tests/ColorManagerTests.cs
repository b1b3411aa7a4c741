/*
 * xUnit tests that build the example scene through Program, drive frames and check ColorManager's
 * downloading and caching, offline and failure fallbacks, title checks, capture, display and
 * closing, plus PSBAsset loading. Each test instance gets a fresh temporary root whose data folder
 * is the persistent data path. Dispose deletes that root and restores network reachability.
 * Parallel runs are turned off because the player loop, the tracker, the Application settings and
 * the API address are static and shared. CopySample gives a test its own served folder with an
 * edited catalogue.
 */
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
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    string root = Directory.CreateTempSubdirectory().FullName;
    string DataPath => Path.Combine(root, "data");
    static bool Tracking => TrackerManager.Instance.GetTracker<ObjectTracker>().IsActive;

    public void Dispose()
    {
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Directory.Delete(root, true);
    }

    /// <summary>
    /// A folder that does not exist makes the stub server answer every request with 404.
    /// </summary>
    ColorManager Load(string apiFolder = null)
    {
        ColorManager colorManager = Program.BuildScene(DataPath, apiFolder ?? Program.SampleData);
        Program.LoadDatasets(colorManager);
        return colorManager;
    }

    string Stored(params string[] parts) => Path.Combine(DataPath, Path.Combine(parts));

    /// <summary>
    /// Bytes the server sends for a page file, to be compared with the cached copy.
    /// </summary>
    static byte[] Served(string file) => File.ReadAllBytes(Path.Combine(Program.SampleData, "pages", file));

    static TrackableBehaviour[] Pages() => TrackerManager.Instance.GetStateManager().GetTrackableBehaviours().ToArray();

    static TrackableBehaviour Page(string name) => Pages().First(t => t.name == name);

    /// <summary>
    /// Copies every sample file, keeping subfolders, then edits the Trackers array of the catalogue
    /// at the path urlFor3DColor requests. File.Copy throws if a destination exists, so this runs
    /// at most once per test.
    /// </summary>
    string CopySample(Action<JsonNode> edit)
    {
        string folder = Path.Combine(root, "api");
        foreach (string file in Directory.GetFiles(Program.SampleData, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file.Replace(Program.SampleData, folder)));
            File.Copy(file, file.Replace(Program.SampleData, folder));
        }
        string catalogue = Path.Combine(folder, "api/VT3DColouring/3DTrackersObjects/0");
        JsonNode json = JsonNode.Parse(File.ReadAllText(catalogue));
        edit(json["Trackers"]);
        File.WriteAllText(catalogue, json.ToJsonString());
        return folder;
    }

    [Fact]
    public void OnlineStartStoresEachPageAndLoadsItsDataset()
    {
        ColorManager colorManager = Program.BuildScene(DataPath, Program.SampleData);
        PlayerLoop.Frame();
        // After one frame, with downloads still running, Vuforia is disabled, the loader shows and
        // the region prefab is already a clone.
        Assert.False(VuforiaBehaviour.Instance.enabled);
        Assert.True(colorManager.loader.activeSelf);
        Assert.Equal("RegionCapture(Clone)", colorManager.RegionPrefab.name);
        Program.LoadDatasets(colorManager);

        // Cache layout: data/Title holds the XML and dat, Title/Models holds the model file, and
        // each folder has its timestamp file.
        Assert.True(File.Exists(Stored("Data.txt")));
        foreach (string title in new[] { "Butterfly", "Elephant" })
        {
            Assert.Equal(Served(title + ".xml"), File.ReadAllBytes(Stored(title, title + ".xml")));
            Assert.Equal(Served(title + ".dat"), File.ReadAllBytes(Stored(title, title + ".dat")));
            Assert.Equal(Served(title + "Model"), File.ReadAllBytes(Stored(title, "Models", title + "Model")));
        }
        // timestamp.txt holds the tracker's ModifiedDate, as the edited catalogue in the next test
        // confirms.
        Assert.Equal("2026-11-05T14:00:00", File.ReadAllText(Stored("Elephant", "timestamp.txt")));
        Assert.Equal("2026-11-05T14:30:00", File.ReadAllText(Stored("Elephant", "Models", "modeltimestamp.txt")));
        Assert.StartsWith("Downloading Model", colorManager.downloadProgress.text);

        Assert.Equal(new[] { "Butterfly", "Elephant" }, Pages().Select(t => t.name));
        Assert.All(Pages(), page =>
        {
            Assert.Equal("TargetsAR", page.gameObject.tag);
            Assert.True(page.GetComponent<DefaultTrackableEventHandler>() && page.GetComponent<TurnOffBehaviour>() && page.GetComponent<TrackingHandler>());
        });
        Assert.True(Tracking);
        Assert.False(colorManager.loader.activeSelf);
    }

    [Fact]
    public void CachedFileIsDownloadedAgainOnlyWhenItsDateChanges()
    {
        // Overwrite the cached files, then load again with the same catalogue: an unchanged date
        // keeps the overwritten dat file.
        Load();
        File.WriteAllText(Stored("Butterfly", "Butterfly.dat"), "cached");
        File.WriteAllText(Stored("Butterfly", "Models", "ButterflyModel"), "cached");
        Load();
        Assert.Equal("cached", File.ReadAllText(Stored("Butterfly", "Butterfly.dat")));

        // Both dates change and Elephant's XML path now 404s. Butterfly's dat is fetched again and
        // its date recorded, but its model stays cached because only the page date changed.
        // Elephant keeps its old timestamp because its download failed.
        Load(CopySample(trackers =>
        {
            trackers[0]["ModifiedDate"] = "2026-12-01T08:00:00";
            trackers[1]["ModifiedDate"] = "2026-12-01T08:00:00";
            trackers[1]["XMLFilePath"] += "-missing";
        }));
        Assert.Equal(Served("Butterfly.dat"), File.ReadAllBytes(Stored("Butterfly", "Butterfly.dat")));
        Assert.Equal("2026-12-01T08:00:00", File.ReadAllText(Stored("Butterfly", "timestamp.txt")));
        Assert.Equal("cached", File.ReadAllText(Stored("Butterfly", "Models", "ButterflyModel")));
        Assert.Equal("2026-11-05T14:00:00", File.ReadAllText(Stored("Elephant", "timestamp.txt")));
    }

    [Fact]
    public void OfflineUsesTheCachedCatalogueAndWithoutOneLoadsNothing()
    {
        // With no cached catalogue and no network, nothing loads, Vuforia stays disabled and the
        // loader is still hidden.
        Application.internetReachability = NetworkReachability.NotReachable;
        ColorManager colorManager = Load();
        Assert.Empty(Pages());
        Assert.False(VuforiaBehaviour.Instance.enabled);
        Assert.False(colorManager.loader.activeSelf);

        // One online load caches the catalogue; after that, the offline load finds both pages.
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Load();
        Application.internetReachability = NetworkReachability.NotReachable;
        Load();
        Assert.Equal(2, Pages().Length);
    }

    [Fact]
    public void FailedRequestUsesTheCachedCatalogue()
    {
        Load();
        // Every request fails here, so both pages come from the catalogue cached by the first
        // load.
        ColorManager colorManager = Load(Path.Combine(root, "missing"));
        Assert.Equal(2, Pages().Length);
        Assert.False(colorManager.loader.activeSelf);
    }

    [Fact]
    public void TitleLeadingOutOfTheDataFolderIsSkipped()
    {
        // data/../Outside would resolve to root/Outside; that page is skipped and only Elephant
        // loads.
        Load(CopySample(trackers => trackers[0]["Title"] = "../Outside"));
        Assert.False(Directory.Exists(Path.Combine(root, "Outside")));
        Assert.Equal("Elephant", Pages().Single().name);
    }

    [Fact]
    public void FoundPageIsCapturedAndShownAsItsModelWearingTheCapture()
    {
        ColorManager colorManager = Load();
        Program.FindPage(colorManager, Page("Butterfly"));
        Transform region = colorManager.RegionPrefab.transform;
        Camera capture = region.gameObject.GetComponentInChildren<Camera>();
        // The expected 362 by 512 capture matches the page's 21 by 29.7 proportion (512 × 21 /
        // 29.7 ≈ 362.0), and the orthographic size is 29.7 × 5 = 148.5.
        Assert.Equal(new Vector3(21, 1, 29.7f), region.localScale);
        Assert.Equal(region.localScale, colorManager.IndicatorPrefab.transform.localScale);
        Assert.True(colorManager.IndicatorPrefab.activeSelf);
        Assert.Equal((362, 512), (capture.targetTexture.width, capture.targetTexture.height));
        Assert.Equal(region.localScale.z * 5, capture.orthographicSize);

        // Waits for GrowObj to finish, then checks the model hangs under the AR camera at depth 35
        // and scale 20.
        Program.RunFrames(() => colorManager.model && colorManager.model.transform.localScale.x == colorManager.modelsize);
        Transform model = colorManager.model.transform;
        Assert.Same(colorManager.ARCamera.transform, model.parent);
        Assert.Equal(new Vector3(0, 0, 35), model.localPosition);
        Assert.Equal(new Vector3(20, 20, 20), model.localScale);
        Assert.True(model.localEulerAngles.y > -130);
        // The model wears a copy of the gradient FindPage painted into the capture texture.
        Assert.Equal(capture.targetTexture.pixels, Program.Capture(model.gameObject).pixels);
        Assert.False(colorManager.IndicatorPrefab.activeSelf);
        // While a model is shown, tracking is off and the sound plays unmuted.
        Assert.False(Tracking);
        AudioSource sound = UnityEngine.Object.FindObjectOfType<AudioSource>();
        Assert.True(sound.isPlaying && !sound.mute);
    }

    [Fact]
    public void PageLostBeforeTheCaptureShowsNoModel()
    {
        ColorManager colorManager = Load();
        Program.FindPage(colorManager, Page("Elephant"));
        Page("Elephant").SetStatus(TrackableBehaviour.Status.NO_POSE);
        // Eight seconds of game time is 160 frames at 0.05 s; the page was lost, so no model
        // appears and tracking stays on.
        float end = Time.time + 8;
        Program.RunFrames(() => Time.time > end);
        Assert.False(colorManager.model);
        Assert.True(Tracking);
    }

    [Fact]
    public void CloseDestroysTheModelAndTracksAgain()
    {
        ColorManager colorManager = Load();
        Program.ShowPage(colorManager, Page("Elephant"));
        GameObject model = colorManager.model;
        colorManager.CloseAndReset("close");
        // Closing destroys the model, stops the sound, restarts tracking, clears the shared flag
        // and hides Magic.
        Assert.False(model);
        Assert.False(UnityEngine.Object.FindObjectOfType<AudioSource>().isPlaying);
        Assert.True(Tracking);
        Assert.False(TrackingHandler.trackingState);
        Assert.False(colorManager.MagicPrefab.activeSelf);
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
        // A missing file throws, yet sPSBPath already holds the new path.
        Assert.Throws<FileNotFoundException>(() => asset.Load(missing));
        Assert.Equal(missing, asset.sPSBPath);
    }
}
