/*
 * Asset that holds a package's meta info and a list of per-file checksum entries. AddNewData
 * appends an entry without checking for duplicates, and ClearData empties the list.
 */
using System.Collections.Generic;
using UnityEngine;

public class CResourceCheckSumData : ScriptableObject
{
    [SerializeField]
    public PackageMetaInfo packageMetaInfo;
    [SerializeField]
    //文件信息，包括：文件的相对路径/文件大小/文件md5
    public List<CheckSumData> GlobalData = new List<CheckSumData>();
    public void ClearData()
    {
        GlobalData.Clear();
    }
    public void AddNewData(string name, int size, string checksum1, string checksum2, int version, int patchVersion)
    {
        GlobalData.Add(new CheckSumData(name, size, checksum1, checksum2, version, patchVersion));
    }
}
