// Stand-in for the Unity engine: only what the scripts and the example call, with a player loop
// (PlayerLoop.Frame runs one frame at a fixed time step; PlayerLoop.LoadScene starts a fresh scene).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static List<GameObject> objects = new List<GameObject>();
        internal static List<Coroutine> coroutines = new List<Coroutine>();
        internal static List<(float time, MonoBehaviour target, string method)> invokes = new List<(float, MonoBehaviour, string)>();

        public static void LoadScene()
        {
            objects.Clear();
            coroutines.Clear();
            invokes.Clear();
            Time.time = 0;
        }

        public static void Frame()
        {
            Time.time += Time.deltaTime;
            foreach (GameObject gameObject in objects.ToArray())
            {
                foreach (MonoBehaviour behaviour in gameObject.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (gameObject && gameObject.activeInHierarchy && behaviour.enabled)
                    {
                        if (!behaviour.started)
                        {
                            behaviour.started = true;
                            behaviour.Call("Start");
                        }
                        behaviour.Call("Update");
                    }
                }
            }
            foreach (var invoke in invokes.Where(i => i.time <= Time.time).ToArray())
            {
                invokes.Remove(invoke);
                invoke.target.Call(invoke.method);
            }
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                coroutine.Step();
            }
            coroutines.RemoveAll(c => c.done);
        }
    }

    public class Object
    {
        bool destroyed;
        public virtual string name { get; set; }

        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        public static GameObject Instantiate(GameObject original) => original.Clone(null);

        /// <summary>
        /// Takes effect at once, unlike Unity, which destroys the object after the current Update
        /// loop; a destroyed component here is only flagged, stays attached and keeps getting
        /// Update.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                PlayerLoop.objects.Remove(gameObject);
                foreach (Transform child in gameObject.transform.children)
                {
                    Destroy(child.gameObject);
                }
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return PlayerLoop.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().FirstOrDefault();
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            PlayerLoop.objects.Add(this);
        }

        /// <summary>
        /// Only sets the flag, unlike Unity, which also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>
        /// Calls no Awake or OnEnable, unlike Unity, which runs Awake as soon as the component is
        /// added; Awake never runs in this stub.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>
        /// Includes components on inactive children, unlike Unity, which skips them unless
        /// includeInactive is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
        {
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
        }

        internal GameObject Clone(Transform parent)
        {
            GameObject clone = new GameObject(parent == null ? name + "(Clone)" : name) { tag = tag, activeSelf = activeSelf };
            clone.transform.SetParent(parent);
            clone.transform.localScale = transform.localScale;
            clone.transform.localPosition = transform.localPosition;
            clone.transform.localEulerAngles = transform.localEulerAngles;
            foreach (Component component in components.Skip(1))
            {
                // A shallow copy, so a field pointing at an object inside the original still
                // points at the original, whereas Unity's Instantiate remaps such references to
                // the copy.
                Component copy = (Component)component.MemberwiseClone();
                copy.gameObject = clone;
                copy.started = false;
                clone.components.Add(copy);
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.Clone(clone.transform);
            }
            return clone;
        }
    }

    public class Component : Object
    {
        internal bool started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public bool CompareTag(string tag) => gameObject.tag == tag;

        internal new object MemberwiseClone() => base.MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { routine = routine };
            PlayerLoop.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void Invoke(string methodName, float time) => PlayerLoop.invokes.Add((Time.time + time, this, methodName));

        internal void Call(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Vector3 localScale = new Vector3(1, 1, 1), localPosition, localEulerAngles;
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public record struct Vector2(float x, float y);
    public record struct Vector3(float x, float y, float z);
    public record struct Rect(float x, float y, float width, float height);
    public record struct Color(float r, float g, float b, float a);

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;
        public float orthographicSize = 5;
    }

    public class Texture : Object
    {
        public int width, height;
        public Color[] pixels;

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth) : base(width, height) { }

        public bool Create() => true;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < source.height; y++)
            {
                for (int x = 0; x < source.width; x++)
                {
                    pixels[(destY + y) * width + destX + x] = RenderTexture.active.pixels[((int)source.y + y) * RenderTexture.active.width + (int)source.x + x];
                }
            }
        }

        public void Apply() { }
    }

    public class Material : Object
    {
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public void SetTexture(string propertyName, Texture texture) => textures[propertyName] = texture;

        public Texture GetTexture(string propertyName) => textures.GetValueOrDefault(propertyName);
    }

    public class Shader : Object { }

    public class MeshRenderer : Component
    {
        public Material sharedMaterial;
    }

    public class AudioSource : Behaviour
    {
        public bool mute;
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;

        public void Stop() => isPlaying = false;
    }

    // A bundle here is plain text: the prefab's asset name, then a line a child: "name tag".
    public class AssetBundle : Object
    {
        string[] lines;

        public static AssetBundle LoadFromFile(string path) => new AssetBundle { lines = File.ReadAllLines(path) };

        public string[] GetAllAssetNames() => new[] { lines[0] };

        public T LoadAsset<T>(string assetName) where T : Object
        {
            // The prefab built here joins the scene list like any new GameObject, though inactive,
            // unlike a Unity asset, which is outside the scene until instantiated.
            GameObject prefab = new GameObject(Path.GetFileNameWithoutExtension(assetName));
            foreach (string[] child in lines.Skip(1).Select(l => l.Split(' ')))
            {
                GameObject part = new GameObject(child[0]) { tag = child[1] };
                part.transform.SetParent(prefab.transform);
                part.AddComponent<MeshRenderer>().sharedMaterial = new Material();
            }
            prefab.SetActive(false);
            return prefab as T;
        }

        /// <summary>
        /// Does nothing, unlike Unity, which frees the bundle and, with true, the objects loaded
        /// from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        static string dataPath;
        /// <summary>
        /// Settable for tests; in Unity it is read-only and reflects the device.
        /// </summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        /// <summary>
        /// Settable here, and reading it creates the folder; Unity's is read-only.
        /// </summary>
        public static string persistentDataPath { get => Directory.CreateDirectory(dataPath).FullName; set => dataPath = value; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Fixed at 0.05 s, unlike Unity, where it is the measured length of the last frame.
        /// </summary>
        public static float deltaTime => 0.05f;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.WriteLine(message);
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
    }

    public class YieldInstruction
    {
        internal virtual bool keepWaiting => false;
    }

    public class Coroutine : YieldInstruction
    {
        internal IEnumerator routine;
        internal bool done;
        internal override bool keepWaiting => !done;

        internal void Step()
        {
            if (!done && !((routine.Current as YieldInstruction)?.keepWaiting ?? false))
            {
                done = !routine.MoveNext();
            }
        }
    }

    public class WaitForSeconds : YieldInstruction
    {
        float until;

        public WaitForSeconds(float seconds) => until = Time.time + seconds;

        internal override bool keepWaiting => Time.time < until;
    }

    public class WWW : YieldInstruction
    {
        Networking.UnityWebRequest request;
        Networking.UnityWebRequestAsyncOperation operation;

        public WWW(string url)
        {
            request = Networking.UnityWebRequest.Get(url);
            operation = request.SendWebRequest();
        }

        public bool isDone => !operation.keepWaiting;
        /// <summary>
        /// Only 0 or 1, unlike Unity, which reports the fraction downloaded.
        /// </summary>
        public float progress => isDone ? 1 : 0;
        public string error => request.error;
        public byte[] bytes => request.downloadHandler.data;
        internal override bool keepWaiting => !isDone;
    }

    public class SerializeField : Attribute { }

    public class ExecuteInEditMode : Attribute { }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text;
    }
}

namespace UnityEngine.Networking
{
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;

    public class UnityWebRequest
    {
        static HttpClient client = new HttpClient();
        HttpRequestMessage request;
        public bool isHttpError, isNetworkError;
        public string error;
        public DownloadHandler downloadHandler = new DownloadHandler();

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { request = new HttpRequestMessage(HttpMethod.Get, uri) };

        public void SetRequestHeader(string name, string value)
        {
            if (!request.Headers.TryAddWithoutValidation(name, value))
            {
                request.Content ??= new ByteArrayContent(new byte[0]);
                request.Content.Headers.TryAddWithoutValidation(name, value);
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { task = Send() };

        async Task Send()
        {
            try
            {
                HttpResponseMessage response = await client.SendAsync(request);
                isHttpError = !response.IsSuccessStatusCode;
                error = isHttpError ? "HTTP " + (int)response.StatusCode : null;
                downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e.Message;
            }
        }
    }

    public class UnityWebRequestAsyncOperation : YieldInstruction
    {
        internal Task task;
        internal override bool keepWaiting => !task.IsCompleted;
    }

    public class DownloadHandler
    {
        public byte[] data;
        public string text => Encoding.UTF8.GetString(data);
    }
}
