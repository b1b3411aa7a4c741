/*
 * Grows the object from zero to sizeofmodel in about one second, adding sizeofmodel times
 * deltaTime each frame and clamping at exactly sizeofmodel.
 */
using UnityEngine;

public class GrowObj : MonoBehaviour
{
    public float sizeofmodel;
    float size;

    void Start()
    {
        transform.localScale = new Vector3(0, 0, 0);
    }

    void Update()
    {
        size += sizeofmodel * Time.deltaTime;
        if (size > sizeofmodel)
        {
            size = sizeofmodel;
        }
        transform.localScale = new Vector3(size, size, size);
    }
}
