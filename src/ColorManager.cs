using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using Vuforia;


public class ColorManager : MonoBehaviour
{
    public GameObject Indicator, Magic, RegionCapture;
    [SerializeField]
    public int TextureResolution = 512;
    public GameObject IndicatorPrefab, MagicPrefab, RegionPrefab;
    GrowObj grow;

    public GameObject ARCamera;
    [SerializeField]
    public float modelsize = 20;
    public GameObject model;
    string location;
    TrackerDataClass trackerDataClass;
    Camera RenderCamera;
    RenderTexture CameraOutputTexture1;
    public Material indicator_android;
    public Material indicator_iOS;
    ColorUIManager coloruiManager;
    public Material colorMaterial;
    public GameObject loader;
    public AssetBundle assetBundle;
    public Shader mobileShaderiOS;
    public string ModelPath;

    public string TargetName;
    string[] currentTargetUrl;

    public string urlFor3DColor = "https://uatapi.colouring.example/api/VT3DColouring/3DTrackersObjects/0";
    private string authorizationKey = "bearer YOUR_ACCESS_TOKEN";
    private string contentType = "application/x-www-form-urlencoded";

    void Start()
    {
        StopVuforia();
        startLoadingDataset = false;
        InitializeTheSceneContent();

        RenderCamera = RegionPrefab.GetComponentInChildren<Camera>();
        coloruiManager = FindObjectOfType<ColorUIManager>();
        StartCoroutine(GetData());
    }

    private void InitializeTheSceneContent()
    {
        IndicatorPrefab = Instantiate(Indicator);
        IndicatorPrefab.SetActive(false);
        MagicPrefab = Instantiate(Magic);
        MagicPrefab.SetActive(true);
        RegionPrefab = Instantiate(RegionCapture);
        RegionPrefab.SetActive(true);
    }

    public IEnumerator GetData()
    {
        ShowLoader();
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            HideLoader();
            if (File.Exists(Application.persistentDataPath + "/Data.txt"))
            {
                string temp = File.ReadAllText(Application.persistentDataPath + "/Data.txt");
                trackerDataClass = JsonUtility.FromJson<TrackerDataClass>(temp);
                StartVuforia();
            }
        }
        else
        {
            UnityWebRequest www = UnityWebRequest.Get(urlFor3DColor);
            www.SetRequestHeader("Content-Type", contentType);
            www.SetRequestHeader("Authorization", authorizationKey);
            yield return www.SendWebRequest();

            if (www.isHttpError || www.isNetworkError)
            {
                Debug.Log("Connection Failed ******************");
                if (File.Exists(Application.persistentDataPath + "/Data.txt"))
                {
                    string temp = File.ReadAllText(Application.persistentDataPath + "/Data.txt");
                    trackerDataClass = JsonUtility.FromJson<TrackerDataClass>(temp);
                    StartVuforia();
                }
                else
                {
                    HideLoader();
                }
            }
            else
            {
                Debug.Log("WebRequest succeeded");
                Debug.Log(www.downloadHandler.text);

                File.WriteAllText(Application.persistentDataPath + "/Data.txt", www.downloadHandler.text);
                trackerDataClass = JsonUtility.FromJson<TrackerDataClass>(www.downloadHandler.text);

                Debug.Log("<color=red>Downloading the Targets</color>");
                yield return StartCoroutine(DownloadTargets());
                Debug.Log("<color=green>Downloading the Models</color>");
                yield return StartCoroutine(DownloadModels());
                Debug.Log("<color=yellow>Starting Vuforia</color>");
                StartVuforia();
            }
        }
    }

    public string targetTimestamp;
    public string modelTimestamp;
    public string timeStamp;
    public string ModeltimeStamp;
    public Text downloadProgress;
    IEnumerator DownloadTargets()
    {
        string progressValue = string.Empty;

        for (int trackerCount = 0; trackerCount < trackerDataClass.Trackers.Length; trackerCount++)
        {
            string[] currentTargetUrl = new string[] { trackerDataClass.Trackers[trackerCount].XMLFilePath, trackerDataClass.Trackers[trackerCount].DATFilePath };
            string outputPath = Application.persistentDataPath + "/" + trackerDataClass.Trackers[trackerCount].Title;
            if (!IsInsideDataFolder(outputPath) || !IsInsideDataFolder(outputPath + "/" + trackerDataClass.Trackers[trackerCount].Title))
            {
                Debug.Log("Skipping tracker with invalid title: " + trackerDataClass.Trackers[trackerCount].Title);
                continue;
            }
            if (!Directory.Exists(outputPath))
            {
                Directory.CreateDirectory(outputPath);
                File.Create(outputPath + "/timestamp.txt").Close();
            }
            string timeStamp = trackerDataClass.Trackers[trackerCount].ModifiedDate;
            if (File.ReadAllText(outputPath + "/timestamp.txt") != timeStamp)
            {
                for (int urlCount = 0; urlCount < currentTargetUrl.Length; urlCount++)
                {
                    WWW www = new WWW(currentTargetUrl[urlCount]);
                    while (!www.isDone)
                    {
                        progressValue = "Downloading Tracker " + trackerCount.ToString() + "/"
                                        + trackerDataClass.Trackers.Length.ToString() + " "
                                        + ((int)(www.progress * 100)).ToString() + " %";
                        downloadProgress.text = progressValue;
                        Debug.Log(progressValue);
                        yield return null;
                    }
                    yield return www;

                    if (www.error == null)
                    {

                        Debug.Log(timeStamp);
                        string temp = currentTargetUrl[urlCount].Contains(".dat") ? ".dat" : ".xml";
                        File.WriteAllBytes(outputPath + "/" + trackerDataClass.Trackers[trackerCount].Title + temp, www.bytes);
                        Debug.Log("File Stored :" + outputPath + "/" + trackerDataClass.Trackers[trackerCount].Title + temp);
                        targetTimestamp = timeStamp;
                    }
                    else
                    {
                        Debug.Log("Connection Failed ******************");
                        targetTimestamp = File.ReadAllText(outputPath + "/timestamp.txt");
                        break;
                    }
                }
                File.WriteAllText(outputPath + "/timestamp.txt", targetTimestamp);
            }
        }
    }

    IEnumerator DownloadModels()
    {
        string progressValue = string.Empty;

        for (int trackerCount = 0; trackerCount < trackerDataClass.Trackers.Length; trackerCount++)
        {
            string outputPath
                       = Application.persistentDataPath + "/" + trackerDataClass.Trackers[trackerCount].Title + "/Models";
            string modelUrl = string.Empty;
            if (!IsInsideDataFolder(outputPath) || !IsInsideDataFolder(outputPath + "/" + trackerDataClass.Trackers[trackerCount].Title + "Model"))
            {
                Debug.Log("Skipping model with invalid title: " + trackerDataClass.Trackers[trackerCount].Title);
                continue;
            }
            if (!Directory.Exists(outputPath))
            {
                Directory.CreateDirectory(outputPath);
                File.Create(outputPath + "/modeltimestamp.txt").Close();
            }
#if UNITY_ANDROID
            modelUrl = trackerDataClass.Trackers[trackerCount].Objects[0].Android3DObjectFilePath;
#elif UNITY_IOS
            modelUrl = trackerDataClass.Trackers[trackerCount].Objects[0].IOS3DObjectFilePath;
#endif
            string ModeltimeStamp = trackerDataClass.Trackers[trackerCount].Objects[0].ModifiedDate;
            if (File.ReadAllText(outputPath + "/modeltimestamp.txt") != ModeltimeStamp)
            {
                WWW wwwModel = new WWW(modelUrl);
                while (!wwwModel.isDone)
                {
                    progressValue = "Downloading Model " + trackerCount.ToString() + "/"
                                    + trackerDataClass.Trackers.Length.ToString() + " "
                                    + ((int)(wwwModel.progress * 100)).ToString() + " %";
                    downloadProgress.text = progressValue;
                    Debug.Log(progressValue);
                    yield return null;
                }
                yield return wwwModel;

                if (wwwModel.error == null)
                {

                    Debug.Log(ModeltimeStamp);
                    File.WriteAllBytes(outputPath + "/" + trackerDataClass.Trackers[trackerCount].Title + "Model", wwwModel.bytes);
                    Debug.Log("File Stored :" + outputPath + "/" + trackerDataClass.Trackers[trackerCount].Title + "Model");
                    modelTimestamp = ModeltimeStamp;
                }
                else
                {
                    Debug.Log("Connection Failed ******************");
                    modelTimestamp = File.ReadAllText(outputPath + "/modeltimestamp.txt");
                }
                File.WriteAllText(outputPath + "/modeltimestamp.txt", modelTimestamp);
            }
        }
    }
    public void StartVuforia()
    {
        Debug.Log("Started the Vuforia");
        VuforiaBehaviour.Instance.enabled = true;
        Debug.Log("StartVuforia and Loading the datasets ");
        startLoadingDataset = true;

        VuforiaARController vuforia = VuforiaARController.Instance;
        vuforia.RegisterVuforiaStartedCallback(LoadDataset);
    }
    public void StopVuforia()
    {
        Debug.Log("Stopped the Vuforia");
        VuforiaBehaviour.Instance.enabled = false;
    }

    bool startLoadingDataset;

    public void LoadDataset()
    {
        Debug.Log("The boolean value from LoadDataset : " + startLoadingDataset);
        if (startLoadingDataset == true)
        {
            Debug.Log("The boolean value from inside the condition block : " + startLoadingDataset);
            for (int count = 0; count < trackerDataClass.Trackers.Length; count++)
            {
                string path = Application.persistentDataPath + "/" + trackerDataClass.Trackers[count].Title + "/" + trackerDataClass.Trackers[count].Title + ".xml";
                Debug.Log("path**********" + path);
                ObjectTracker objectTracker = TrackerManager.Instance.GetTracker<ObjectTracker>();
                Debug.Log("Object tracker is_______ " + objectTracker.IsActive);
                string modelpath = Application.persistentDataPath + "/" + trackerDataClass.Trackers[count].Title + "/Models/" + trackerDataClass.Trackers[count].Title + "Model";
                Debug.Log("modelpath**********" + modelpath);
                if (!IsInsideDataFolder(path))
                {
                    Debug.LogError("<color=yellow>Invalid dataset path: '" + path + "'</color>");
                    continue;
                }
                DataSet dataset = objectTracker.CreateDataSet();
                if (dataset.Load(path, VuforiaUnity.StorageType.STORAGE_ABSOLUTE))
                {
                    objectTracker.Stop();
                    if (!objectTracker.ActivateDataSet(dataset))
                    {
                        Debug.Log("<color=yellow>Failed to Activate DataSet: " + path + "</color>");
                    }
                    if (!objectTracker.Start())
                    {
                        Debug.Log("<color=yellow>Tracker Failed to Start.</color>");
                    }

                    IEnumerable<TrackableBehaviour> tbs = TrackerManager.Instance.GetStateManager().GetTrackableBehaviours();
                    Debug.Log(tbs);
                    foreach (TrackableBehaviour tb in tbs)
                    {
                        if (tb.gameObject.name == "New Game Object")
                        {
                            tb.gameObject.name = trackerDataClass.Trackers[count].Title;
                            Debug.Log("The targets are : " + tb.gameObject.name);
                            tb.gameObject.tag = "TargetsAR";
                            tb.gameObject.AddComponent<DefaultTrackableEventHandler>();
                            tb.gameObject.AddComponent<TurnOffBehaviour>();
                            tb.gameObject.AddComponent<TrackingHandler>();
                        }
                    }
                    Debug.Log("The trackers are initialized");
                }
                else
                {
                    Debug.LogError("<color=yellow>Failed to load dataset: '" + path + "'</color>");
                }
            }
            HideLoader();
            startLoadingDataset = false;
        }
    }

    public void loadRegionCapture(Vector2 size, string name)
    {
        var width = size.x;
        var length = size.y;
        TargetName = name;
        RegionPrefab.transform.localScale = new Vector3(width / 10, 1, length / 10);
        IndicatorPrefab.transform.localScale = new Vector3(width / 10, 1, length / 10);
        IndicatorPrefab.transform.localPosition = new Vector3(0, 0, 0);
        AddTextures();
    }
    public void AddTextures()
    {
        if (RegionPrefab.transform.localScale.x >= RegionPrefab.transform.localScale.z)
        {
            TextureResolutionX = TextureResolution;
            TextureResolutionY = (int)((TextureResolution * RegionPrefab.transform.localScale.z) / RegionPrefab.transform.localScale.x);
        }
        if (RegionPrefab.transform.localScale.x < RegionPrefab.transform.localScale.z)
        {
            TextureResolutionX = (int)((TextureResolution * RegionPrefab.transform.localScale.x) / RegionPrefab.transform.localScale.z);
            TextureResolutionY = TextureResolution;
        }

        if (CameraOutputTexture1)
        {
            Destroy(CameraOutputTexture1);
        }
        CameraOutputTexture1 = new RenderTexture(TextureResolutionX, TextureResolutionY, 0);
        CameraOutputTexture1.Create();
        RenderCamera.targetTexture = CameraOutputTexture1;
        ShowIndicator();
    }


    public void ShowIndicator()
    {
        IndicatorPrefab.SetActive(true);
        Invoke("HideIndicator", 2.0f);
        Debug.Log("indicator***************");
    }
    void HideIndicator()
    {
        if (TrackingHandler.trackingState == true)
        {
            ResetItems();
            if (!MagicPrefab.activeSelf)
            {
                MagicPrefab.SetActive(true);
            }
            MagicPrefab.GetComponent<ForkParticleEffect>().PlayEffect();
            SaveAsFile();
            DisableTracking();
            Debug.Log("disable finished***********");
        }
    }

    int TextureResolutionX;
    int TextureResolutionY;
    public void SaveAsFile()
    {
        Texture2D tex = new Texture2D(CameraOutputTexture1.width, CameraOutputTexture1.height);
        RenderTexture.active = CameraOutputTexture1;
        tex.ReadPixels(new Rect(0, 0, CameraOutputTexture1.width, CameraOutputTexture1.height), 0, 0);
        tex.Apply();

        StartCoroutine(modelTextureApply(tex));
    }
    IEnumerator modelTextureApply(Texture2D tex)
    {
        Debug.Log("!!!!!!!!!waiting for");
        yield return new WaitForSeconds(4f);
        Debug.Log("@@@finished waiting");
        if (isTracked)
        {
            showModel(tex);
        }
    }

    public void showModel(Texture2D tex)
    {
        ModelPath = Application.persistentDataPath + "/" + TargetName + "/Models/" + TargetName + "Model";
        if (!IsInsideDataFolder(ModelPath))
        {
            Debug.Log("Invalid model path: " + ModelPath);
            return;
        }

        assetBundle = AssetBundle.LoadFromFile(ModelPath);
        string[] prefabNames = assetBundle.GetAllAssetNames();
        Debug.Log("PrefabName :" + prefabNames[0]);

        GameObject Prefab = assetBundle.LoadAsset<GameObject>(prefabNames[0]);

        var MeshRendererObjects = Prefab.GetComponentsInChildren<MeshRenderer>();
        foreach (var meshObj in MeshRendererObjects)
        {
            if (meshObj.CompareTag("RegionCapturePlane"))
            {
                colorMaterial = meshObj.sharedMaterial;
                Debug.Log("****material*****" + colorMaterial);
            }
        }
        colorMaterial.SetTexture("_MainTex", tex);
        Debug.Log("<color=red>Model is " + model + "</color>");
        model = Instantiate(Prefab);
        assetBundle.Unload(false);
        MagicPrefab.SetActive(false);
        model.SetActive(true);
        Debug.Log("<color=green>Model is " + model + "</color>");
        model.AddComponent<GrowObj>();
        grow = model.GetComponent<GrowObj>();
        grow.sizeofmodel = modelsize;
        model.transform.SetParent(ARCamera.transform);
        model.transform.localPosition = new Vector3(0, 0, 35);
        model.transform.localEulerAngles = new Vector3(0, -130, 0);
        location = Application.persistentDataPath;
        System.IO.Directory.CreateDirectory(location);
        coloruiManager.Rotate();
        PlayAudio();
    }

    bool isTracked;
    public void DisableTracking()
    {
        Debug.Log("Disabled tracking");
        TrackerManager.Instance.GetTracker<ObjectTracker>().Stop();
        isTracked = true;
    }
    public void EnableTracking()
    {
        Debug.Log("Enabled the tracking");
        TrackerManager.Instance.GetTracker<ObjectTracker>().Start();
        TrackingHandler.trackingState = false;
        isTracked = false;
    }

    public void PlayAudio()
    {
        coloruiManager.Sound();
        coloruiManager.UnMute();
    }

    public void CloseModel()
    {
        if (model)
        {
            Destroy(colorMaterial.GetTexture("_MainTex"));
        }
        Destroy(model);
        coloruiManager.StopSound();
        EnableTracking();
        if (MagicPrefab.activeInHierarchy)
        {
            MagicPrefab.SetActive(false);
        }
    }

    private void ShowLoader()
    {
        loader.SetActive(true);
    }

    private static bool IsInsideDataFolder(string path)
    {
        string basePath = Path.GetFullPath(Application.persistentDataPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
    }

    private void HideLoader()
    {
        loader.SetActive(false);
    }
    public void ResetItems()
    {
        IndicatorPrefab.SetActive(false);
    }

    public void CloseAndReset(string sampleParameter)
    {
        CloseModel();
    }

    [Serializable]
    public class TrackerDataClass
    {
        public Tracker[] Trackers;
    }

    [Serializable]
    public class Tracker
    {
        public string ID;
        public string Title;
        public object Description;
        public int DisplayOrder;
        public string DATFilePath;
        public string XMLFilePath;
        public Object[] Objects;
        public string ModifiedDate;
    }

    [Serializable]
    public class Object
    {
        public string ID;
        public string TrackerID;
        public string Title;
        public object Description;
        public string IOS3DObjectFilePath;
        public string Android3DObjectFilePath;
        public int DisplayOrder;
        public string ModifiedDate;
    }
}
