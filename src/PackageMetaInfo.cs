/*
 * A serializable type with no members, so its instances carry no data.
 */
using System;

[Serializable]
public class PackageMetaInfo
{
}
