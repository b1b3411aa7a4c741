/*
 * Registers in Start for status changes of the trackable on its own object. On DETECTED, TRACKED
 * or EXTENDED_TRACKED it sets the flag and asks the active ColorManager to capture that target's
 * region, passing the target's size and name. Any other status only clears the flag.
 */
using UnityEngine;
using Vuforia;

public class TrackingHandler : MonoBehaviour, ITrackableEventHandler
{
    /// <summary>
    /// Static, so all pages share one flag and the last reported change wins.
    /// </summary>
    public static bool trackingState;

    void Start()
    {
        GetComponent<TrackableBehaviour>().RegisterTrackableEventHandler(this);
    }

    public void OnTrackableStateChanged(TrackableBehaviour.Status previousStatus, TrackableBehaviour.Status newStatus)
    {
        if (newStatus == TrackableBehaviour.Status.DETECTED ||
            newStatus == TrackableBehaviour.Status.TRACKED ||
            newStatus == TrackableBehaviour.Status.EXTENDED_TRACKED)
        {
            Debug.Log("Trackable " + name + " found");
            trackingState = true;
            FindObjectOfType<ColorManager>().loadRegionCapture(GetComponent<ImageTargetBehaviour>().GetSize(), name);
        }
        else
        {
            Debug.Log("Trackable " + name + " lost");
            trackingState = false;
        }
    }
}
