/*
 * Assembles a scene of stub engine objects around a ColorManager and starts a local HTTP server
 * for the colouring API. It then drives the frame loop by hand to load the page datasets, show
 * each page's model and close it again, printing what it sees. BuildScene must run first, because
 * it resets the player loop and replaces the shared server kept in api. The frame helpers are also
 * used by the tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Vuforia;

public static class Program
{
    /// <summary>
    /// Folder beside the executable that the API serves when no other folder is given; the tests
    /// also read expected file contents from it.
    /// </summary>
    public static readonly string SampleData = Path.Combine(AppContext.BaseDirectory, "data");
    static ColouringApi api;

    public static ColorManager BuildScene(string dataPath, string apiFolder)
    {
        PlayerLoop.LoadScene();
        Application.persistentDataPath = dataPath;
        // The server listens on a fixed address, so the previous one is closed before a new
        // listener claims that prefix.
        api?.Stop();
        api = new ColouringApi(apiFolder);

        GameObject arCamera = new GameObject("ARCamera");
        arCamera.AddComponent<VuforiaBehaviour>();
        GameObject indicator = new GameObject("Indicator");
        indicator.SetActive(false);
        GameObject magic = new GameObject("Magic");
        magic.SetActive(false);
        PSBAsset effect = ScriptableObject.CreateInstance<PSBAsset>();
        effect.name = "Magic";
        effect.Load(Path.Combine(AppContext.BaseDirectory, "Magic.psb"));
        magic.AddComponent<ForkParticleEffect>().PSBFile = effect;
        GameObject regionCapture = new GameObject("RegionCapture");
        // RenderCamera sits under the inactive RegionCapture, so its behaviours get no Start or
        // Update on this object; the tests expect the scene to use a copy named
        // RegionCapture(Clone).
        regionCapture.SetActive(false);
        GameObject renderCamera = new GameObject("RenderCamera");
        renderCamera.transform.SetParent(regionCapture.transform);
        renderCamera.AddComponent<Camera>();
        renderCamera.AddComponent<SetOrthographicSize>();
        GameObject ui = new GameObject("UI");
        ui.AddComponent<ColorUIManager>();
        // Starts muted; the tests expect it unmuted and playing once a model is shown.
        ui.AddComponent<AudioSource>().mute = true;

        ColorManager colorManager = new GameObject("ColorManager").AddComponent<ColorManager>();
        colorManager.ARCamera = arCamera;
        colorManager.Indicator = indicator;
        colorManager.Magic = magic;
        colorManager.RegionCapture = regionCapture;
        colorManager.loader = new GameObject("Loader");
        colorManager.downloadProgress = new GameObject("DownloadProgress").AddComponent<Text>();
        colorManager.urlFor3DColor = ColouringApi.Address + "api/VT3DColouring/3DTrackersObjects/0";
        return colorManager;
    }

    /// <summary>
    /// Checks done before every frame and gives up silently after ten seconds of wall-clock time,
    /// so callers must check the state themselves. The short sleep lets the server and HTTP tasks
    /// on other threads finish.
    /// </summary>
    public static void RunFrames(Func<bool> done)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed.TotalSeconds < 10)
        {
            PlayerLoop.Frame();
            System.Threading.Thread.Sleep(1);
        }
    }

    public static void LoadDatasets(ColorManager colorManager)
    {
        PlayerLoop.Frame();
        RunFrames(() => !colorManager.loader.activeSelf);
        PlayerLoop.Frame();
    }

    public static void FindPage(ColorManager colorManager, TrackableBehaviour page)
    {
        page.SetStatus(TrackableBehaviour.Status.TRACKED);
        PlayerLoop.Frame();
        // Fill the capture texture with a gradient (red from the column, green from the row) so
        // every pixel differs and a copy can be compared exactly; with width 362 and height 512,
        // index 363 gives (1/362, 1/512, 0.5, 1).
        RenderTexture picture = colorManager.RegionPrefab.GetComponentInChildren<Camera>().targetTexture;
        for (int i = 0; i < picture.pixels.Length; i++)
        {
            picture.pixels[i] = new Color((float)(i % picture.width) / picture.width, (float)(i / picture.width) / picture.height, 0.5f, 1);
        }
    }

    public static void ShowPage(ColorManager colorManager, TrackableBehaviour page)
    {
        FindPage(colorManager, page);
        // Waits until the model exists and its x scale equals modelsize; GrowObj clamps to its
        // exact target, so an exact float comparison can succeed.
        RunFrames(() => colorManager.model && colorManager.model.transform.localScale.x == colorManager.modelsize);
    }

    public static Texture2D Capture(GameObject model)
    {
        // First throws when no renderer in the model carries the RegionCapturePlane tag.
        return (Texture2D)model.GetComponentsInChildren<MeshRenderer>().First(r => r.CompareTag("RegionCapturePlane")).sharedMaterial.GetTexture("_MainTex");
    }

    static void Main(string[] args)
    {
        string dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Colouring");
        ColorManager colorManager = BuildScene(dataPath, args.Length > 0 ? args[0] : SampleData);
        LoadDatasets(colorManager);
        foreach (TrackableBehaviour page in TrackerManager.Instance.GetStateManager().GetTrackableBehaviours())
        {
            // The bool cast uses Object's implicit operator, which gives false when the page has
            // no TrackingHandler.
            Console.WriteLine("Page loaded: " + page.name + ", tag " + page.gameObject.tag + ", size " + page.GetComponent<ImageTargetBehaviour>().GetSize() + ", handled: " + (bool)page.GetComponent<TrackingHandler>());
        }
        foreach (TrackableBehaviour page in TrackerManager.Instance.GetStateManager().GetTrackableBehaviours())
        {
            ShowPage(colorManager, page);
            GameObject model = colorManager.model;
            Console.WriteLine("Shown: " + model.name + ", texture " + Capture(model).width + "x" + Capture(model).height + ", scale " + model.transform.localScale
                + ", parent " + model.transform.parent.name + ", sound playing: " + UnityEngine.Object.FindObjectOfType<AudioSource>().isPlaying);
            colorManager.CloseAndReset("close");
            Console.WriteLine("Closed: model gone: " + !model + ", tracking on: " + TrackerManager.Instance.GetTracker<ObjectTracker>().IsActive);
        }
        api.Stop();
    }
}
