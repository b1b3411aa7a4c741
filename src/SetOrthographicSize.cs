/*
 * Every frame, even in edit mode, sets this camera's orthographic size from its parent's z scale.
 */
using UnityEngine;
[ExecuteInEditMode]
public class SetOrthographicSize : MonoBehaviour
{
    void Update()
    {
        if (GetComponent<Camera>() && transform.parent)
        {
            // A parent z scale of 2 gives an orthographic size of 10.
            GetComponent<Camera>().orthographicSize = transform.parent.localScale.z * 5;
        }
    }
}
