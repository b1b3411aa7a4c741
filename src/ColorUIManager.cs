/*
 * Spins the shown model about its local y axis at rotateSpeed degrees per second once Rotate is
 * called, and plays, stops or unmutes the AudioSource on the same object. Both the ColorManager
 * and the audio source are looked up in Start, so the public methods assume Start has already run.
 */
using UnityEngine;

public class ColorUIManager : MonoBehaviour
{
    public float rotateSpeed = 20;
    bool rotating;
    ColorManager colorManager;
    AudioSource audioSource;

    void Start()
    {
        colorManager = FindObjectOfType<ColorManager>();
        audioSource = GetComponent<AudioSource>();
    }

    void Update()
    {
        if (rotating && colorManager.model)
        {
            Vector3 angles = colorManager.model.transform.localEulerAngles;
            colorManager.model.transform.localEulerAngles = new Vector3(angles.x, angles.y + rotateSpeed * Time.deltaTime, angles.z);
        }
    }

    public void Rotate()
    {
        rotating = true;
    }

    public void Sound()
    {
        audioSource.Play();
    }

    public void UnMute()
    {
        audioSource.mute = false;
    }

    public void StopSound()
    {
        audioSource.Stop();
    }
}
