// Stand-in for the Vuforia AR engine and the device camera: datasets read from their XML, and
// TrackableBehaviour.SetStatus, the camera's call that a target is found or lost.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

namespace Vuforia;

public class VuforiaBehaviour : MonoBehaviour
{
    internal Action startedCallbacks;
    internal ObjectTracker tracker = new ObjectTracker();
    public static VuforiaBehaviour Instance => FindObjectOfType<VuforiaBehaviour>();

    void Update()
    {
        Action callbacks = startedCallbacks;
        startedCallbacks = null;
        callbacks?.Invoke();
    }
}

public class VuforiaARController
{
    public static VuforiaARController Instance { get; } = new VuforiaARController();

    public void RegisterVuforiaStartedCallback(Action callback) => VuforiaBehaviour.Instance.startedCallbacks += callback;
}

public static class VuforiaUnity
{
    public enum StorageType { STORAGE_APP, STORAGE_APPRESOURCE, STORAGE_ABSOLUTE }
}

public class TrackerManager
{
    public static TrackerManager Instance { get; } = new TrackerManager();

    public T GetTracker<T>() where T : ObjectTracker => (T)VuforiaBehaviour.Instance.tracker;

    public StateManager GetStateManager() => new StateManager();
}

public class StateManager
{
    public IEnumerable<TrackableBehaviour> GetTrackableBehaviours()
    {
        return VuforiaBehaviour.Instance.tracker.activeDataSets.SelectMany(d => d.trackables).ToArray();
    }
}

public class ObjectTracker
{
    internal List<DataSet> activeDataSets = new List<DataSet>();
    public bool IsActive { get; private set; }

    public DataSet CreateDataSet() => new DataSet();

    public bool ActivateDataSet(DataSet dataSet)
    {
        activeDataSets.Add(dataSet);
        return true;
    }

    public bool Start()
    {
        IsActive = true;
        return true;
    }

    public void Stop() => IsActive = false;
}

public class DataSet
{
    internal List<TrackableBehaviour> trackables = new List<TrackableBehaviour>();

    public bool Load(string path, VuforiaUnity.StorageType storageType)
    {
        try
        {
            if (!File.Exists(Path.ChangeExtension(path, ".dat")))
            {
                return false;
            }
            foreach (XElement target in XDocument.Load(path).Descendants("ImageTarget"))
            {
                float[] size = target.Attribute("size").Value.Split(' ').Select(float.Parse).ToArray();
                ImageTargetBehaviour behaviour = new GameObject().AddComponent<ImageTargetBehaviour>();
                behaviour.size = new Vector2(size[0], size[1]);
                trackables.Add(behaviour);
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

public interface ITrackableEventHandler
{
    void OnTrackableStateChanged(TrackableBehaviour.Status previousStatus, TrackableBehaviour.Status newStatus);
}

public class TrackableBehaviour : MonoBehaviour
{
    public enum Status { NO_POSE, LIMITED, DETECTED, TRACKED, EXTENDED_TRACKED }

    List<ITrackableEventHandler> handlers = new List<ITrackableEventHandler>();
    public Status CurrentStatus { get; private set; }

    public void RegisterTrackableEventHandler(ITrackableEventHandler handler) => handlers.Add(handler);

    public void SetStatus(Status status)
    {
        // A stopped Vuforia tracker reports no target changes; here a status set while the tracker
        // is stopped is dropped, leaving CurrentStatus unchanged and calling no handler.
        if (VuforiaBehaviour.Instance.tracker.IsActive)
        {
            Status previous = CurrentStatus;
            CurrentStatus = status;
            handlers.ForEach(h => h.OnTrackableStateChanged(previous, status));
        }
    }
}

public class ImageTargetBehaviour : TrackableBehaviour
{
    internal Vector2 size;

    public Vector2 GetSize() => size;
}

public class DefaultTrackableEventHandler : MonoBehaviour { }

public class TurnOffBehaviour : MonoBehaviour { }
