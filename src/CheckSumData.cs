/*
 * One file's entry: its path, size and checksum. CompareTo orders entries by ordinal filename
 * comparison, which makes sorted order independent of culture.
 */
using System;

[Serializable]
public struct CheckSumData :IComparable<CheckSumData>
{
    public string filename;
    public int filesize;
    public string checksum1;

    public CheckSumData(string filename, int filesize, string checksum1, string checksum2, int version, int patchVersion)
    {
        this.filename = filename;
        this.filesize = filesize;
        this.checksum1 = checksum1;
    }

    /// <summary>
    /// An entry counts as deleted only when its size is -1 and its checksum is null or empty.
    /// </summary>
    public bool IsDeleted { get { return filesize == -1 && String.IsNullOrEmpty(checksum1); } }

    public int CompareTo(CheckSumData other)
    {
        return String.CompareOrdinal(filename, other.filename);
    }
}
