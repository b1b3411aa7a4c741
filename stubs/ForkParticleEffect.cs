// Stand-in for the third-party particle plug-in, a renderer: playing an effect only logs it.
using UnityEngine;

public class ForkParticleEffect : MonoBehaviour
{
    public PSBAsset PSBFile;

    public void PlayEffect()
    {
        Debug.Log("Playing effect " + new string(PSBFile.sPSBName) + " (" + PSBFile.nDataSize + " bytes)");
    }
}
