/*
 * Reads an entire file into this ScriptableObject, keeping its path, bytes, byte count and the
 * asset's name as characters.
 */
using System.IO;
using UnityEngine;

public class PSBAsset : ScriptableObject
{
    public byte[] Data { get; protected set; }
    
    public char[] sPSBName;
    public int nDataSize;

    public string sPSBPath;

    public void Load(string psbFile)
    {
        sPSBPath = psbFile;
        Data = File.ReadAllBytes(psbFile);
        // Uses the Unity object name, not the file name.
        sPSBName = name.ToCharArray();
        nDataSize = Data.Length;
    }
}
