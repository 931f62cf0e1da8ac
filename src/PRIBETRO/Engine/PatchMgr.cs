/*
 * Runs the client's startup update as a Unity coroutine. StartUp first makes sure the expansion
 * archive has been unpacked into the patch directory, then fetches a remote version description.
 * If the remote game version is ahead, it loads the bundled and already-patched checksum lists,
 * downloads the remote ones, merges each base list with its patch list, and downloads each remote
 * file whose checksum differs. Steps share state through instance fields: m_Error is raised by any
 * step and turned into a Result by CheckError, and m_WWW holds the current request.
 * LoadBuildConfig must finish before StartUp, and the coroutine pauses at ConfirmDownloadPatch
 * until a caller confirms. A marker file plus a checksum file rewritten every ten downloads let an
 * interrupted download resume, and UpdateVersion finally records the new version and clears the
 * marker.
 */
using LitJson;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;
using UnityEngine.UI;

namespace PRIBETRO.Engine
{
	/// <summary>
	/// Singleton reached through Inst; the private constructor leaves s_Inst as the only instance,
	/// so every coroutine and caller works on the same fields.
	/// </summary>
	public class PatchMgr
	{
		private struct DownloadFileInfo
		{
			public CheckSumData fileinfo;

			public int offset;

			public DownloadFileInfo(CheckSumData info, int off)
			{
				this.fileinfo = info;
				this.offset = off;
			}
		}

		/// <summary>
		/// Stage reported through Status while StartUp runs; every normal exit path of StartUp sets
		/// Done, so callers can poll for Done and then read Result.
		/// </summary>
		public enum EnumPatchStatus
		{
			UnKnow,
			CheckOBB,
			ReadOBB,
			DecompressOBB,
			DownloadOBB,
			CheckOBBFinish,
			CheckVersion,
			DownloadPatch,
			CheckPatchList,
			ConfirmDownloadPatch,
			Done
		}

		/// <summary>
		/// Outcome written to Result together with Status Done; NeedRelaunch replaces Succeeded
		/// after a successful update that replaced the code bundle.
		/// </summary>
		public enum EnumPatchResult
		{
			Succeeded,
			FailedNeedReinstall,
			FailedDownloadRemoteVersion,
			FailedDownloadPatchList,
			FailedDownloadPatch,
			FailedVersionError,
			FileNotFound,
			FailedPatchListVersionError,
			NeedRelaunch,
			FailedSDPermission,
			FailedOBBExtract,
			FailedParsePatchList,
			FailedUnknown
		}

		public enum EnumCopySyncLoadFileStatus
		{
			UnKnow,
			Copying,
			Done
		}

		public enum EnumCopySyncLoadFileResult
		{
			UnKnow,
			Succeeded,
			Failed,
			Cancel
		}

		private static PatchMgr s_Inst = new PatchMgr();

		/// <summary>
		/// Cleared by the StartUpdateTime setter and set by the EndUpdateTime setter, so it turns
		/// true only once a download phase has finished.
		/// </summary>
		public bool IsUpdateSucceeded;

		/// <summary>
		/// This class only ever sets it to true, in GenPatchList, when the code bundle differs from
		/// the remote one; StartUp then reports NeedRelaunch.
		/// </summary>
		public bool NeedRelaunchAfterUpdated;

		/// <summary>
		/// Maps each patched file key to its IsDeleted flag; GenPatchedDict rebuilds it, and
		/// GetFilePatchStatus and GetBundlePathInLocalPatchedDict read it.
		/// </summary>
		private Dictionary<string, bool> m_PatchedDict = new Dictionary<string, bool>();

		/// <summary>
		/// Failure flag shared by all steps: a step sets it, and StartUp checks it through
		/// CheckError after each stage.
		/// </summary>
		private bool m_Error;

		/// <summary>
		/// Set by ConfirmDownloadPatch; StartUp polls it once per frame while Status is
		/// ConfirmDownloadPatch.
		/// </summary>
		private bool m_DownloadConfirmed;

		private DateTime m_StartUpdateTime = DateTime.MinValue;

		private DateTime m_EndUpdateTime = DateTime.MinValue;

		/// <summary>
		/// Request in flight or just finished; DownloadFile leaves a successful response here for
		/// the caller to read, and DownloadedSize reads its progress.
		/// </summary>
		private WWW m_WWW;

		private int m_LocalEngineVersion;

		private int m_LocalGameVersion;

		private int m_LocalPatchVersion;

		/// <summary>
		/// Oldest engine version the server accepts (min_ver); a lower local engine version ends
		/// StartUp with FailedNeedReinstall.
		/// </summary>
		private int m_RemoteMinEngineVersion;

		private int m_RemoteGameVersion;

		private int m_RemotePatchVersion;

		/// <summary>
		/// Checksums bundled in streaming assets, the base set the installed build shipped with;
		/// empty when that asset cannot be loaded.
		/// </summary>
		private Dictionary<string, CheckSumData> m_LocalChecksumInfo;

		/// <summary>
		/// Checksums of files already written to the patch directory; UpdatePatchedCheckSumFile
		/// grows this dictionary in place.
		/// </summary>
		private Dictionary<string, CheckSumData> m_LocalPatchedChecksumInfo;

		private Dictionary<string, CheckSumData> m_RemoteChecksumInfo;

		private PackageMetaInfo m_RemotePackageMetaInfo;

		/// <summary>
		/// Remote patch-level checksums; these are downloaded only when the remote patch version is
		/// above 0, and the set stays empty otherwise.
		/// </summary>
		private Dictionary<string, CheckSumData> m_RemotePatchedChecksumInfo;

		private PackageMetaInfo m_RemotePatchedPackageMetaInfo;

		/// <summary>
		/// Remote base merged with remote patch checksums; GenPatchList sets it, and UpdateVersion
		/// records how it differs from the bundled base.
		/// </summary>
		private Dictionary<string, CheckSumData> m_RemoteFinalChecksumInfo;

		/// <summary>
		/// Expected size per filename for each non-code file to download; this is keyed by
		/// filename, while m_NeedDownloadPackage2FileInfo is keyed by checksum key.
		/// </summary>
		private Dictionary<string, int> m_NeedDownloadPackageSize;

		private Dictionary<string, CheckSumData> m_NeedDownloadPackage2FileInfo;

		private bool m_NeedDownloadCode;

		/// <summary>
		/// Total bytes to fetch, including the code bundle; also the upper bound of DownloadedSize.
		/// </summary>
		private int m_NeedDownloadTotalSize;

		/// <summary>
		/// Expected size of the file currently downloading, used both for progress and to check the
		/// response length.
		/// </summary>
		private int m_CurrentDownloadSize;

		private int m_DownloadedSize;

		private Dictionary<string, string> m_BuildConfig;

		private string VERSION_FILENAME = "version.txt";

		private string CHECKSUM_FILENAME = "checksum.asset";

		private string CHECKSUM_BUNDLE_NAME = "checksum.asset.bd";

		private string CODE_BUNDLE_PATH = "assets/res/code.bytes.bd";

		private string PATCHING_FILENAME = "patching.txt";

		private string OBB_TAG_FILENAME = "obb.txt";

		/// <summary>
		/// Patch directory under persistent data; the OBB tag, version, checksum and marker files
		/// and every downloaded file live here, and RemoveDir("patch") deletes it.
		/// </summary>
		private string LOCAL_PATCH_DIR = Application.persistentDataPath + "/patch/";

		private string LOCAL_PRE_PATCH_DIR = Application.persistentDataPath + "/prepatch/";

		/// <summary>
		/// Built-in version endpoints, used only when the build config has no version_url or
		/// version_backup_url entry.
		/// </summary>
		private string REMOTE_VERSION_URL = "http://203.0.113.10:8080/get_version";

		private string BACKUP_REMOTE_VERSION_URL = "http://version-backup.example:8888/get_version";

		/// <summary>
		/// Built-in base URLs; the game pair is replaced by resource_url from a successful version
		/// response.
		/// </summary>
		private string REMOTE_PATCH_BASE_URL = "http://203.0.113.20/";

		private string REMOTE_GAME_BASE_URL = "http://203.0.113.20/";

		private string BACKUP_REMOTE_PATCH_BASE_URL = "http://203.0.113.20/";

		private string BACKUP_REMOTE_GAME_BASE_URL = "http://203.0.113.20/";

		/// <summary>
		/// Seeded from the current time's binary form cast to int; read only by GetRandomURLParam.
		/// </summary>
		private System.Random m_Random = new System.Random((int)DateTime.Now.ToBinary());

		public static byte[] PACKAGE_HEADER = System.Text.Encoding.UTF8.GetBytes("QNYHPKG");

		private PatchMgr()
		{
		}

		public static PatchMgr Inst
		{
			get
			{
				return PatchMgr.s_Inst;
			}
		}

		public EnumPatchStatus Status
		{
			get;
			private set;
		}

		public EnumPatchResult Result
		{
			get;
			private set;
		}

		public int NeedDownloadSize
		{
			get
			{
				return this.m_NeedDownloadTotalSize;
			}
		}

		public int DownloadedSize
		{
			get
			{
				// Completed bytes plus the finished fraction of the current request, capped at the
				// total; example: 3000 done and a 1000-byte file at progress 0.5 gives 3500, and
				// with m_WWW null between files only completed bytes count.
				return Math.Min(this.m_DownloadedSize + ((this.m_WWW == null) ? 0 : ((int)(this.m_CurrentDownloadSize * this.m_WWW.progress))), this.m_NeedDownloadTotalSize);
			}
		}

		public int ExtratoringDetailNum
		{
			get;
			private set;
		}

		public int HasExtratoringDetailNum
		{
			get;
			private set;
		}

		public DateTime StartGameTime
		{
			get;
			set;
		}

		public DateTime ReachUpdateTime
		{
			get;
			set;
		}

		public DateTime UpdateSuccessTime
		{
			get;
			set;
		}

		public DateTime UpdateFailTime
		{
			get;
			set;
		}

		public DateTime StartUpdateTime
		{
			get
			{
				return this.m_StartUpdateTime;
			}
			set
			{
				this.m_StartUpdateTime = value;
				this.IsUpdateSucceeded = false;
			}
		}

		public DateTime EndUpdateTime
		{
			get
			{
				return this.m_EndUpdateTime;
			}
			set
			{
				this.m_EndUpdateTime = value;
				this.IsUpdateSucceeded = true;
			}
		}

		/// <summary>
		/// Answers from m_PatchedDict, which starts empty, so before GenPatchedDict has run every
		/// path reports NotPatched.
		/// </summary>
		public EnumFilePatchStatus GetFilePatchStatus(string path)
		{
			bool deleted;
			if (this.m_PatchedDict.TryGetValue(path, out deleted))
			{
				if (deleted)
				{
					return EnumFilePatchStatus.Deleted;
				}
				return EnumFilePatchStatus.Patched;
			}
			return EnumFilePatchStatus.NotPatched;
		}

		public string PatchPath
		{
			get
			{
				return this.LOCAL_PATCH_DIR;
			}
		}

		public string GameVersion
		{
			get
			{
				// A development build has no numeric version, so it reports the marker string
				// instead of a number.
				if (CClientVersion.g_VersionInfo == "DevelopmentBuild")
				{
					return "DevelopmentBuild";
				}
				return m_LocalGameVersion.ToString();
			}
		}

		/// <summary>
		/// Converts a raised m_Error into a final Result r with Status Done and cleared working
		/// data, and returns the flag so the caller can stop.
		/// </summary>
		private bool CheckError(EnumPatchResult r)
		{
			if (this.m_Error)
			{
				this.Result = r;
				this.Status = EnumPatchStatus.Done;
				this.Reset();
			}
			return this.m_Error;
		}

		public int EngineVersion
		{
			get
			{
				if (CClientVersion.g_VersionInfo == "DevelopmentBuild")
				{
					return -1;
				}
				// Any other value must parse as an int or Convert.ToInt32 throws; -1 for
				// development builds makes StartUp skip patching.
				return Convert.ToInt32(CClientVersion.g_VersionInfo);
			}
		}

		public IEnumerator StartUp(MonoBehaviour obj)
		{
			// These keys are dropped so later GetBuildConfig calls cannot see them; m_BuildConfig
			// is null until LoadBuildConfig runs, so calling StartUp first throws here.
			this.m_BuildConfig.Remove("IsTesting");
			this.m_BuildConfig.Remove("EngineVersion");
			this.m_BuildConfig.Remove("GameVersion");
			this.m_BuildConfig.Remove("PatchVersion");
			if (this.EngineVersion < 0)
			{
				this.Result = EnumPatchResult.Succeeded;
				this.Status = EnumPatchStatus.Done;
				this.Reset();
				yield break;
			}
			this.m_Error = false;
			this.Status = EnumPatchStatus.CheckOBB;
			yield return obj.StartCoroutine(this.CheckObbStatus(obj));
			// Only CheckObbStatus runs before this check, and it sets m_Error when no expansion
			// path is available, hence FailedSDPermission.
			if (this.CheckError(EnumPatchResult.FailedSDPermission))
			{
				yield break;
			}
			this.m_Error = false;
			this.Status = EnumPatchStatus.CheckVersion;
			this.ReachUpdateTime = DateTime.Now;
			// Passing true lets LoadLocalVersion delete a patch directory older than the installed
			// engine.
			this.LoadLocalVersion(true);
			yield return obj.StartCoroutine(this.DownloadRemoteVersionCoroutine());
			if (this.CheckError(EnumPatchResult.FailedDownloadRemoteVersion))
			{
				this.Reset();
				yield break;
			}
			// Example: local engine 100 with min_ver 105 ends here.
			if (this.m_LocalEngineVersion < this.m_RemoteMinEngineVersion)
			{
				this.Result = EnumPatchResult.FailedNeedReinstall;
				this.Status = EnumPatchStatus.Done;
				this.Reset();
				yield break;
			}
			// Example: local game 120 and remote max_ver 120, with both patch versions 0, counts
			// as current, so nothing is downloaded.
			if (this.m_LocalGameVersion > this.m_RemoteGameVersion || (this.m_LocalGameVersion == this.m_RemoteGameVersion && this.m_LocalPatchVersion >= this.m_RemotePatchVersion))
			{
				// When the installed engine is at least as new as the recorded game version and no
				// patch level is recorded, the patch directory is removed.
				if (this.m_LocalEngineVersion > this.m_LocalGameVersion || (this.m_LocalEngineVersion == this.m_LocalGameVersion && this.m_LocalPatchVersion == 0))
				{
					this.RemoveDir("patch");
				}
				this.Result = EnumPatchResult.Succeeded;
				this.Status = EnumPatchStatus.Done;
				this.GenPatchedDict();
				this.Reset();
			}
			else
			{
				this.Status = EnumPatchStatus.CheckPatchList;
				// These three loads run back to back and any of them may set m_Error; the single
				// check afterwards reports all of them as FailedDownloadPatchList.
				yield return obj.StartCoroutine(this.LoadLocalChecksumFile(obj));
				yield return obj.StartCoroutine(this.DownloadRemoteChecksumFileCoroutine(obj));
				yield return obj.StartCoroutine(this.DownloadAssetBundleManifest(obj));
				if (this.CheckError(EnumPatchResult.FailedDownloadPatchList))
				{
					this.Reset();
					yield break;
				}
				// GenPatchList also deletes local patched files the remote set no longer lists,
				// before any confirmation.
				this.GenPatchList();
				if (this.CheckError(EnumPatchResult.FailedDownloadPatchList))
				{
					this.Reset();
					yield break;
				}
				// The code bundle is tracked apart from the package dictionary, so it alone can
				// trigger the confirmation and download.
				if (this.m_NeedDownloadPackage2FileInfo.Count > 0 || this.m_NeedDownloadCode)
				{
					this.m_DownloadConfirmed = false;
					this.Status = PatchMgr.EnumPatchStatus.ConfirmDownloadPatch;
					// Waits one frame per pass until ConfirmDownloadPatch is called; this loop has
					// no timeout.
					while (!this.m_DownloadConfirmed)
					{
						yield return null;
					}
					this.Status = PatchMgr.EnumPatchStatus.DownloadPatch;
					this.StartUpdateTime = DateTime.Now;
					SdkCallBack.DownLoad_ForTrack(0, "download_start");
					yield return obj.StartCoroutine(this.DownloadPatchCoroutine(obj));
					if (this.CheckError(EnumPatchResult.FailedDownloadPatch))
					{
						this.Reset();
						yield break;
					}
					this.EndUpdateTime = DateTime.Now;
					SdkCallBack.DownLoad_ForTrack(1, "download_finish");
				}
				// Runs even when nothing needed downloading, so version.txt and the checksum file
				// match the remote version after success.
				this.UpdateVersion();
				this.Result = EnumPatchResult.Succeeded;
				this.Status = EnumPatchStatus.Done;
				this.GenPatchedDict();
				this.Reset();
				// Reset has already cleared the working dictionaries; only Result changes, to
				// NeedRelaunch, when the code bundle was replaced.
				if (this.NeedRelaunchAfterUpdated)
				{
					Debug.Log("NeedRelaunchAfterUpdated !!! Start");
					this.Result = EnumPatchResult.NeedRelaunch;
					this.Status = EnumPatchStatus.Done;
				}
				else
				{
					Debug.Log("NeedRelaunchAfterUpdated !!! False");
				}
			}
		}

		private IEnumerator CheckObbStatus(MonoBehaviour obj)
		{
            int count = 1;
            do
			{
                Debug.Log("CheckObbStatus 1");

                // DecompressFileFromZip writes this tag after a full extraction, so finding it
                // means the archive was unpacked earlier.
                string filename = this.LOCAL_PATCH_DIR + this.OBB_TAG_FILENAME;
				if (File.Exists(filename))
				{
                    Debug.Log("CheckObbStatus 2");
                    yield break;
				}

                Debug.Log("CheckObbStatus 3");

                string expPath = GooglePlayDownloader.GetExpansionFilePath();
				if (expPath == null)
				{
                    Debug.Log("CheckObbStatus 4");
                    this.m_Error = true;
					yield break;
				}

                Debug.Log("CheckObbStatus 5");

                string mainPath = GooglePlayDownloader.GetMainOBBPath(expPath);
                Debug.Log("CheckObbStatus 6");

                // With a main archive present it is unpacked into the patch directory; otherwise a
                // fetch is started through GooglePlayDownloader.
                if (mainPath != null)
				{
                    Debug.Log("CheckObbStatus 8");
                    this.Status = EnumPatchStatus.DecompressOBB;
                    yield return obj.StartCoroutine(this.DecompressFileFromZip(mainPath, this.LOCAL_PATCH_DIR));
                    this.Status = EnumPatchStatus.CheckOBBFinish;
				}
				else
				{
                    Debug.Log("CheckObbStatus 9");
                    this.Status = EnumPatchStatus.DownloadOBB;
					yield return obj.StartCoroutine(this.DownloadOBBFromGP());
				}
				count++;
				yield return null;
			}
			while (this.Status == EnumPatchStatus.CheckOBB && count < 3);
			yield break;
		}

		/// <summary>
		/// Unpacks a zip archive into outputPath entry by entry over several frames, updating the
		/// counters a loading screen can show, and finally writes the OBB tag file.
		/// </summary>
		private IEnumerator DecompressFileFromZip(string inputPath, string outputPath)
		{
			if (!Directory.Exists(outputPath))
			{
				Directory.CreateDirectory(outputPath);
			}
			int BufferSize = 1048576;
			this.ExtratoringDetailNum = 0;
			this.HasExtratoringDetailNum = 0;
			// The first pass only counts entries, so ExtratoringDetailNum holds the total before
			// extraction progress starts.
			using (ZipInputStream s = new ZipInputStream(File.Open(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				while (s.GetNextEntry() != null)
				{
					this.ExtratoringDetailNum++;
				}
			}
			using (ZipInputStream zipStream = new ZipInputStream(File.Open(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				// Entries under assets/ are stored without that prefix; example: assets/res/a.bd
				// lands at outputPath plus res/a.bd, while names without the prefix keep their
				// full path.
				string prefix = "assets/";
				ZipEntry zipEntry = zipStream.GetNextEntry();
				while (zipEntry != null)
				{
					if (zipEntry.IsDirectory)
					{
						string stripedDir = zipEntry.Name;
						if (zipEntry.Name.StartsWith(prefix))
						{
							stripedDir = zipEntry.Name.Substring(prefix.Length);
						}
						Directory.CreateDirectory(Path.Combine(outputPath, Path.GetDirectoryName(stripedDir)));
					}
					else
					{
						if (zipEntry.Name.StartsWith(prefix))
						{
							string dirPath = zipEntry.Name.Substring(prefix.Length);
							string directoryName = Path.Combine(outputPath, Path.GetDirectoryName(dirPath));
							if (!Directory.Exists(directoryName))
							{
								Directory.CreateDirectory(directoryName);
							}
						}
						// Entries whose name ends in a separator have no file name and are skipped
						// here.
						string fileName = Path.GetFileName(zipEntry.Name);
						if (!string.IsNullOrEmpty(fileName) && fileName.Trim().Length > 0)
						{
							string filePath = zipEntry.Name;
							if (zipEntry.Name.StartsWith(prefix))
							{
								filePath = zipEntry.Name.Substring(prefix.Length);
							}
							FileInfo fi = new FileInfo(Path.Combine(outputPath, filePath));
							using (FileStream outputstream = fi.Create())
							{
								byte[] buffer = new byte[BufferSize];
								int readLength;
								do
								{
									readLength = zipStream.Read(buffer, 0, BufferSize);
									outputstream.Write(buffer, 0, readLength);
								}
								while (readLength == BufferSize);
								outputstream.Flush();
								outputstream.Close();
							}
						}
					}
					zipEntry = zipStream.GetNextEntry();
					this.HasExtratoringDetailNum++;
					// Yields once per entry so extraction is spread over frames and
					// HasExtratoringDetailNum can be shown against the total.
					yield return null;
				}
			}
			string filename = this.LOCAL_PATCH_DIR + this.OBB_TAG_FILENAME;
			using (FileStream fs = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write))
			{
			}
			PatchMgr.SetFileNoBackup(filename);
			yield break;
		}

		private IEnumerator DownloadOBBFromGP()
		{
			// Starts the fetch and marks the stage finished at once, without waiting for the fetch
			// to complete.
			GooglePlayDownloader.FetchOBB();
			this.Status = EnumPatchStatus.CheckOBBFinish;
			yield break;
		}

		public void ConfirmDownloadPatch()
		{
			this.m_DownloadConfirmed = true;
		}

		/// <summary>
		/// Drops the request and all checksum and download dictionaries; versions, sizes and
		/// m_PatchedDict are kept, so NeedDownloadSize and GetFilePatchStatus still work after
		/// Done.
		/// </summary>
		private void Reset()
		{
			if (this.m_WWW != null)
			{
				this.m_WWW = null;
			}
			this.m_LocalChecksumInfo = null;
			this.m_LocalPatchedChecksumInfo = null;
			this.m_RemoteChecksumInfo = null;
			this.m_RemotePatchedChecksumInfo = null;
			this.m_RemoteFinalChecksumInfo = null;
			this.m_NeedDownloadPackage2FileInfo = null;
			this.m_NeedDownloadPackageSize = null;
		}

		public static string GetChannel()
		{
			return "android";
		}

		public static string GetPlatform()
		{
			return "platform";
		}

		/// <summary>
		/// Builds nine random lowercase letters and overwrites the fifth with '=', giving four
		/// letters, '=', four letters, such as qwer=tyui.
		/// </summary>
		private string GetRandomURLParam()
		{
			StringBuilder sb = new StringBuilder(10);
			for (int i = 0; i < 9; i++)
			{
				sb.Append((char)(97 + this.m_Random.Next(26)));
			}
			sb[4] = '=';
			return sb.ToString();
		}

		private string _GetRemoteVersionURL(string baseURL)
		{
			return baseURL;
		}

		/// <summary>
		/// A build config entry wins; an empty or missing one falls back to the built-in constant.
		/// </summary>
		public string GetRemoteVersionURL(bool backup)
		{
			string version_url = this.GetBuildConfig(backup ? "version_backup_url" : "version_url");
			if (string.IsNullOrEmpty(version_url))
			{
				version_url = this._GetRemoteVersionURL((!backup) ? this.REMOTE_VERSION_URL : this.BACKUP_REMOTE_VERSION_URL);
			}
			return version_url;
		}

		/// <summary>
		/// True only for paths strictly inside the patch directory after full resolution; example:
		/// the patch directory plus ../x.bd resolves outside and gives false, and the directory
		/// itself fails the length test.
		/// </summary>
		private bool IsInPatchDir(string path)
		{
			string baseDir = Path.GetFullPath(this.LOCAL_PATCH_DIR);
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(baseDir, StringComparison.Ordinal) && fullPath.Length > baseDir.Length;
		}

		private void CreateDirIfNotExist(string dir)
		{
			if (!Directory.Exists(dir))
			{
				Directory.CreateDirectory(dir);
			}
		}

		/// <summary>
		/// Reads the version JSON into out values and returns true; on empty text, bad JSON or
		/// missing keys it fills fallbacks from the installed engine and built-in URLs and returns
		/// false.
		/// </summary>
		private bool ParseVersion(string versionInfo, out int engineVersion, out int gameVersion, out int patchVersion, out string remote_game_base_url, out string backup_remote_game_base_url)
		{
			if (!string.IsNullOrEmpty(versionInfo))
			{
				try
				{
					JsonData versionJsonData = JsonMapper.ToObject(versionInfo);
					if (versionJsonData != null)
					{
						// Missing keys or non-numeric values throw and are caught below, which
						// leads to the fallback values.
						engineVersion = int.Parse(versionJsonData["min_ver"].ToString());
						gameVersion = int.Parse(versionJsonData["max_ver"].ToString());
						remote_game_base_url = versionJsonData["resource_url"].ToString();
						backup_remote_game_base_url = versionJsonData["resource_url"].ToString();
						// The response carries no patch level, so the remote patch version is 0 on
						// both paths and only game versions decide updates.
						patchVersion = 0;
						return true;
					}
				}
				catch (Exception)
				{
					Debug.LogError("error parsing version info: " + versionInfo);
				}
			}
			// Fallbacks make the remote look like the installed engine, but the false return still
			// makes DownloadRemoteVersionCoroutine set m_Error.
			engineVersion = this.EngineVersion;
			gameVersion = this.EngineVersion;
			patchVersion = 0;
			remote_game_base_url = this.REMOTE_GAME_BASE_URL;
			backup_remote_game_base_url = this.BACKUP_REMOTE_GAME_BASE_URL;
			return false;
		}

		/// <summary>
		/// Sets local versions from the installed engine and the first line of version.txt in the
		/// patch directory; IO and format errors are logged and leave the engine version as the
		/// game version.
		/// </summary>
		private void LoadLocalVersion(bool checkOverwriteInstall = false)
		{
			this.m_LocalEngineVersion = this.EngineVersion;
			this.m_LocalGameVersion = this.EngineVersion;
			this.m_LocalPatchVersion = 0;
			string filename = this.LOCAL_PATCH_DIR + this.VERSION_FILENAME;
			if (File.Exists(filename))
			{
				try
				{
					this.m_LocalGameVersion = int.Parse(File.ReadAllLines(filename, Encoding.ASCII)[0]);
				}
				catch (IOException)
				{
					Debug.LogError("IOException when reading local game version");
				}
				catch (FormatException)
				{
					Debug.LogError("format error when reading local game version : " + filename);
				}
			}
			// Example: engine 130 with version.txt at 125 means a newer build was installed over
			// an old patch, so the patch directory goes and the game version becomes 130.
			if (this.m_LocalEngineVersion > this.m_LocalGameVersion && checkOverwriteInstall)
			{
				this.RemoveDir("patch");
				this.m_LocalGameVersion = this.EngineVersion;
			}
		}

		/// <summary>
		/// The marker exists from the start of DownloadPatchCoroutine until UpdateVersion finishes,
		/// so finding it means a download was interrupted.
		/// </summary>
		private bool IsPatching()
		{
			string filename = this.LOCAL_PATCH_DIR + this.PATCHING_FILENAME;
			return File.Exists(filename);
		}

		private void SetPatching()
		{
			string filename = this.LOCAL_PATCH_DIR + this.PATCHING_FILENAME;
			if (File.Exists(filename))
			{
				return;
			}
			FileStream fs = File.Create(filename);
			if (fs != null)
			{
				fs.Close();
			}
		}

		private void DeletePatching()
		{
			string filename = this.LOCAL_PATCH_DIR + this.PATCHING_FILENAME;
			if (File.Exists(filename))
			{
				File.Delete(filename);
			}
		}

		/// <summary>
		/// With GetPlatform returning platform and GetChannel returning android as shown, the
		/// result is online_test_android when ONLINE_TEST is 1 and android otherwise.
		/// </summary>
		public string GetChannelName()
		{
			string test = this.GetBuildConfig("ONLINE_TEST");
			if (!string.IsNullOrEmpty(test) && test == "1")
			{
				if ("ios".Equals(PatchMgr.GetPlatform()))
				{
					return "online_test_ios";
				}
				return "online_test_android";
			}
			else
			{
				string channel = PatchMgr.GetChannel();
				string platform = PatchMgr.GetPlatform();
				if ("ios".Equals(platform))
				{
					channel = "app_store";
				}
				if (channel == null)
				{
					channel = string.Empty;
				}
				return channel;
			}
		}

		private IEnumerator DownloadRemoteVersionCoroutine()
		{
			// Reset to -1 first so a failed request leaves no values from an earlier run.
			this.m_RemoteMinEngineVersion = -1;
			this.m_RemoteGameVersion = -1;
			string url = this.GetRemoteVersionURL(false);
			Debug.Log("GetRemoteVersionURL");
			StringBuilder urlsb = new StringBuilder(url);
			// The query carries the engine version and channel name, for example
			// ?client_version=120&mode=android.
			urlsb.Append("?client_version=");
			urlsb.Append(this.m_LocalEngineVersion);
			urlsb.Append("&mode=");
			urlsb.Append(this.GetChannelName());
			url = urlsb.ToString();
			this.m_WWW = new WWW(url);
			yield return this.m_WWW;
			yield return null;
			// If the primary request fails, the backup endpoint is tried with the same query;
			// failing both sets m_Error.
			if (!string.IsNullOrEmpty(this.m_WWW.error))
			{
				url = this.GetRemoteVersionURL(true);
				StringBuilder sb = new StringBuilder(url);
				sb.Append("?client_version=");
				sb.Append(this.m_LocalEngineVersion);
				sb.Append("&mode=");
				sb.Append(this.GetChannelName());
				url = sb.ToString();
				Debug.Log(string.Format("get_version: {0}", url));
				this.m_WWW = new WWW(url);
				yield return this.m_WWW;
				yield return null;
				if (!string.IsNullOrEmpty(this.m_WWW.error))
				{
					this.m_WWW = null;
					this.m_Error = true;
					yield break;
				}
			}
			int engineVersion;
			int gameVersion;
			int patchVersion;
			string remote_game_base_url;
			string backup_remote_game_base_url;
			if (!this.ParseVersion(this.m_WWW.text, out engineVersion, out gameVersion, out patchVersion, out remote_game_base_url, out backup_remote_game_base_url))
			{
				this.m_WWW = null;
				this.m_Error = true;
				yield break;
			}
			this.m_RemoteMinEngineVersion = engineVersion;
			this.m_RemoteGameVersion = gameVersion;
			this.m_RemotePatchVersion = patchVersion;
			// The server's resource_url replaces both game base URLs used by GetRemoteGameBaseURL,
			// unless the build config overrides them.
			this.REMOTE_GAME_BASE_URL = remote_game_base_url;
			this.BACKUP_REMOTE_GAME_BASE_URL = backup_remote_game_base_url;
			this.m_WWW = null;
			yield break;
		}

		private IEnumerator LoadLocalChecksumFile(MonoBehaviour obj)
		{
			string url = L10.Engine.CSplash.WWW_PREFIX + Application.streamingAssetsPath + "/assets/" + this.CHECKSUM_BUNDLE_NAME;
			yield return obj.StartCoroutine(this.LoadChecksumAssetFromURL(url, delegate(Dictionary<string, CheckSumData> dict, PackageMetaInfo _)
			{
				this.m_LocalChecksumInfo = dict;
			},
            delegate {
                // A missing or unreadable bundled checksum asset is not an error; an empty base
                // makes every remote file count as changed.
                this.m_LocalChecksumInfo = new Dictionary<string, CheckSumData>();
			}));
			if (this.m_Error)
			{
				Debug.LogError("error when loading local checksum bundle: " + url);
			}
			else
			{
				// The patched checksum file is read when the recorded game version is ahead of the
				// engine, a patch level is recorded, or the marker shows an interrupted download;
				// otherwise nothing in the patch directory counts as patched.
				if (this.m_LocalEngineVersion < this.m_LocalGameVersion || (this.m_LocalEngineVersion == this.m_LocalGameVersion && this.m_LocalPatchVersion > 0) || this.IsPatching())
				{
					Debug.Log("[BREAKRESUME] LoadLocalChecksumFile 1");
					string filename = this.LOCAL_PATCH_DIR + this.CHECKSUM_FILENAME;
					if (File.Exists(filename))
					{
                        Debug.Log("[BREAKRESUME] LoadLocalChecksumFile 2");
                        this.m_LocalPatchedChecksumInfo = this.ParseChecksumFile(filename);
					}
					else
					{
						Debug.LogError("error when loading checksum asset: " + filename);
						// A newer recorded version without its checksum file sets m_Error, which
						// StartUp reports as FailedDownloadPatchList.
						this.m_Error = true;
					}
				}
				else
				{
					Debug.Log(string.Concat(new object[]
					{
						"[BREAKRESUME] LoadLocalChecksumFile Version ",
						this.m_LocalEngineVersion,
						", ",
						this.m_LocalGameVersion,
						", ",
						this.m_LocalPatchVersion
					}));
					this.m_LocalPatchedChecksumInfo = new Dictionary<string, CheckSumData>();
				}
			}
		}

		/// <summary>
		/// Returns the patch-directory path only for keys present in m_PatchedDict and not marked
		/// deleted; deleted or unknown names give null.
		/// </summary>
		public string GetBundlePathInLocalPatchedDict(string bundlename)
		{
			if (this.m_PatchedDict == null)
			{
				return null;
			}
			if (this.m_PatchedDict.ContainsKey(bundlename))
			{
				if (!this.m_PatchedDict[bundlename])
				{
					return Application.persistentDataPath + "/patch/" + bundlename;
				}
				return null;
			}
			return null;
		}

		/// <summary>
		/// Builds base plus remote game version plus platform folder; example: with game 120 on
		/// Android the result ends in 120/android/, and platforms other than iOS also use android.
		/// </summary>
		private string GetRemoteGameBaseURL(int backup)
		{
			string platform = "android";
			if (Application.platform == RuntimePlatform.Android)
			{
				platform = "android";
			}
			else if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				platform = "ios";
			}
			string key = "game_url";
            string defvalue = this.REMOTE_GAME_BASE_URL;
			if (backup == 1)
			{
				key = "backup_game_url";
				defvalue = this.BACKUP_REMOTE_GAME_BASE_URL;
			}
			Debug.Log("GetRemoteGameBaseURL " + this.GetBuildConfigWithDefaultValue(key, defvalue) + this.m_RemoteGameVersion + "/" + platform + "/");
			return this.GetBuildConfigWithDefaultValue(key, defvalue) + this.m_RemoteGameVersion + "/" + platform + "/";
		}

		/// <summary>
		/// Same as GetRemoteGameBaseURL but with the patch level in the folder; example: game 120,
		/// patch 3 on Android ends in 120p3/android/.
		/// </summary>
		private string GetRemotePatchBaseURL(int backup)
		{
			string platform = "android";
			if (Application.platform == RuntimePlatform.Android)
			{
				platform = "android";
			}
			else if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				platform = "ios";
			}
			string key = "patch_url";
            string defvalue = this.REMOTE_PATCH_BASE_URL;
			if (backup == 1)
			{
				key = "backup_patch_url";
				defvalue = this.BACKUP_REMOTE_PATCH_BASE_URL;
			}
			return string.Concat(new object[]
			{
				this.GetBuildConfigWithDefaultValue(key, defvalue),
				this.m_RemoteGameVersion,
				"p",
				this.m_RemotePatchVersion,
				"/",
				platform,
				"/"
			});
		}

		private IEnumerator DownloadRemoteChecksumFileCoroutine(MonoBehaviour obj)
		{
			string url = this.GetRemoteGameBaseURL(0) + "assets/" + this.CHECKSUM_BUNDLE_NAME;
			string url2 = this.GetRemoteGameBaseURL(1) + "assets/" + this.CHECKSUM_BUNDLE_NAME;
			yield return obj.StartCoroutine(this.LoadChecksumAssetFromURL(url, delegate(Dictionary<string, CheckSumData> dict, PackageMetaInfo packageMetaInfo)
			{
				this.m_RemoteChecksumInfo = dict;
				this.m_RemotePackageMetaInfo = packageMetaInfo;
			},
            delegate
            {
                this.m_Error = true;
			}));
			// The backup is tried only when it resolves to a different URL; a failure there sets
			// m_Error again.
			if (this.m_Error && url2 != url)
			{
				this.m_Error = false;
				yield return obj.StartCoroutine(this.LoadChecksumAssetFromURL(url2, delegate(Dictionary<string, CheckSumData> dict, PackageMetaInfo packageMetaInfo)
				{
					this.m_RemoteChecksumInfo = dict;
					this.m_RemotePackageMetaInfo = packageMetaInfo;
				},
                delegate
                {
                    this.m_Error = true;
				}));
			}
			if (this.m_Error)
			{
				Debug.LogError("error when downloading checksum bundle: " + url);
			}
			else
			{
				// A patch level of 0 means no remote patch checksum set, so an empty one is used
				// and merging leaves the remote base unchanged.
				if (this.m_RemotePatchVersion > 0)
				{
					string patchURL = this.GetRemotePatchBaseURL(0) + "assets/" + this.CHECKSUM_BUNDLE_NAME;
					string patchURL2 = this.GetRemotePatchBaseURL(1) + "assets/" + this.CHECKSUM_BUNDLE_NAME;
					yield return obj.StartCoroutine(this.LoadChecksumAssetFromURL(patchURL, delegate(Dictionary<string, CheckSumData> dict, PackageMetaInfo packageMetaInfo)
					{
						this.m_RemotePatchedChecksumInfo = dict;
						this.m_RemotePatchedPackageMetaInfo = packageMetaInfo;
					},
                    delegate
                    {
                        this.m_Error = true;
					}));
					if (this.m_Error && patchURL2 != patchURL)
					{
						this.m_Error = false;
						yield return obj.StartCoroutine(this.LoadChecksumAssetFromURL(patchURL2, delegate(Dictionary<string, CheckSumData> dict, PackageMetaInfo packageMetaInfo)
						{
							this.m_RemotePatchedChecksumInfo = dict;
							this.m_RemotePatchedPackageMetaInfo = packageMetaInfo;
						},
                        delegate
                        {
                            this.m_Error = true;
						}));
					}
				}
				else
				{
					this.m_RemotePatchedChecksumInfo = new Dictionary<string, CheckSumData>();
				}
			}
		}

		/// <summary>
		/// Reads a BinaryFormatter list of CheckSumData into a dictionary keyed by filename; a
		/// duplicate filename throws from Add and a missing file throws on open, so callers check
		/// existence first.
		/// </summary>
		private Dictionary<string, CheckSumData> ParseChecksumFile(string fileName)
		{
			Dictionary<string, CheckSumData> dict = new Dictionary<string, CheckSumData>();
			using (FileStream fs = new FileStream(fileName, FileMode.Open))
			{
				if (fs != null)
				{
					BinaryFormatter b = new BinaryFormatter();
					List<CheckSumData> res = b.Deserialize(fs) as List<CheckSumData>;
					if (res != null)
					{
						for (int i = 0; i < res.Count; i++)
						{
							CheckSumData data = res[i];
							dict.Add(data.filename, data);
						}
                        Debug.Log("[BREAKRESUME] ParseChecksumFile file " + fileName + ", data count " + res.Count);
                    }
					else
                    {
                        Debug.Log("[BREAKRESUME] ParseChecksumFile Error 1");
                    }
				}
				else
                {
                    Debug.Log("[BREAKRESUME] ParseChecksumFile Error 2");
                }
			}
			return dict;
		}

		/// <summary>
		/// A null asset or list yields an empty dictionary; duplicate filenames throw from Add.
		/// </summary>
		private Dictionary<string, CheckSumData> ParseChecksumAsset(CResourceCheckSumData data)
		{
			Dictionary<string, CheckSumData> dict = new Dictionary<string, CheckSumData>();
			if (data != null && data.GlobalData != null)
			{
				for (int i = 0; i < data.GlobalData.Count; i++)
				{
					CheckSumData d = data.GlobalData[i];
					dict.Add(d.filename, d);
				}
			}
			return dict;
		}

		/// <summary>
		/// Uses the bundle Unity decoded from the response, or loads one from the raw bytes when
		/// that is null.
		/// </summary>
		public static AssetBundle AssetBundleFromWWW(WWW www)
		{
			AssetBundle bundle = www.assetBundle;
			if (bundle != null)
			{
				return bundle;
			}
			return AssetBundle.LoadFromMemory(www.bytes);
		}

		/// <summary>
		/// Exactly one callback runs: OnFailed on a request error, an unloadable bundle or a
		/// missing checksum.asset, otherwise OnSuccess with the parsed dictionary and the asset's
		/// package meta info.
		/// </summary>
		private IEnumerator LoadChecksumAssetFromURL(string url, Action<Dictionary<string, CheckSumData>, PackageMetaInfo> OnSuccess, Action OnFailed)
		{
			this.m_WWW = new WWW(url);
			yield return this.m_WWW;
			yield return null;
			if (!string.IsNullOrEmpty(this.m_WWW.error))
			{
				this.m_WWW = null;
				OnFailed();
				yield break;
			}
			AssetBundle bundle = PatchMgr.AssetBundleFromWWW(this.m_WWW);
			this.m_WWW = null;
			if (bundle == null)
			{
				OnFailed();
				yield break;
			}
			CResourceCheckSumData resources = bundle.LoadAsset<CResourceCheckSumData>("checksum.asset");
			// Unload(false) frees the bundle but keeps the loaded asset object usable below.
			bundle.Unload(false);
			if (resources == null)
			{
				OnFailed();
			}
			else
			{
				Dictionary<string, CheckSumData> dict = this.ParseChecksumAsset(resources);
				OnSuccess(dict, resources.packageMetaInfo);
			}
			yield break;
		}

		/// <summary>
		/// Patch entries override base entries and deleted ones remove them; example: base {a, b:x}
		/// with patch {b:y, a deleted, c deleted} gives {b:y}.
		/// </summary>
		private Dictionary<string, CheckSumData> MergeChecksumInfo(Dictionary<string, CheckSumData> baseInfo, Dictionary<string, CheckSumData> patchInfo)
		{
			Dictionary<string, CheckSumData> merged = new Dictionary<string, CheckSumData>();
            foreach (KeyValuePair<string, CheckSumData> current in baseInfo)
			{
				merged.Add(current.Key, current.Value);
			}
			foreach (KeyValuePair<string, CheckSumData> current in patchInfo)
			{
				if (current.Value.IsDeleted)
				{
					merged.Remove(current.Key);
				}
				else if (merged.ContainsKey(current.Key))
				{
					merged[current.Key] = current.Value;
				}
				else
				{
					merged.Add(current.Key, current.Value);
				}
			}
			return merged;
		}

		private void GenPatchList()
		{
			Dictionary<string, CheckSumData> localChecksums = this.MergeChecksumInfo(this.m_LocalChecksumInfo, this.m_LocalPatchedChecksumInfo);
			Dictionary<string, CheckSumData> remoteChecksums = this.MergeChecksumInfo(this.m_RemoteChecksumInfo, this.m_RemotePatchedChecksumInfo);
			Dictionary<string, CheckSumData> needDownloadPackage2FileInfo = new Dictionary<string, CheckSumData>();
			Dictionary<string, int> needDownloadPackageSize = new Dictionary<string, int>();

			int needDownloadTotalSize = 0;
			bool needDownloadCode = false;
            foreach (KeyValuePair<string, CheckSumData> current in remoteChecksums)
			{
				bool needDl = true;
				CheckSumData remoteChecksumData = current.Value;
				CheckSumData localChecksumData;
				// Checksums are compared case-insensitively; a file absent locally or with a
				// different checksum1 is queued.
				if (localChecksums.TryGetValue(current.Key, out localChecksumData) && remoteChecksumData.checksum1.Equals(localChecksumData.checksum1, StringComparison.OrdinalIgnoreCase))
				{
					needDl = false;
				}
				if (needDl)
				{
					// The code bundle is counted in the total but kept out of the package
					// dictionaries, and replacing it flags a relaunch.
					if (remoteChecksumData.filename == this.CODE_BUNDLE_PATH)
					{
						needDownloadCode = true;
						needDownloadTotalSize += remoteChecksumData.filesize;
						this.NeedRelaunchAfterUpdated = true;
						Debug.Log("we need to download code bundle...");
					}
					else
					{
						needDownloadPackage2FileInfo.Add(current.Key, remoteChecksumData);
						int filesize = remoteChecksumData.filesize;
						// Keyed by filename, which DownloadPatchCoroutine uses to look up each
						// expected size; two keys with one filename would throw here.
						needDownloadPackageSize.Add(remoteChecksumData.filename, filesize);
						needDownloadTotalSize += filesize;
					}
				}
			}
            // Files listed locally but no longer remotely are deleted from the patch directory;
            // IsInPatchDir keeps a key with .. from reaching outside it.
            foreach (KeyValuePair<string, CheckSumData> current in localChecksums)
			{
				if (!remoteChecksums.ContainsKey(current.Key))
				{
					string filename = this.LOCAL_PATCH_DIR + current.Key;
					if (this.IsInPatchDir(filename) && File.Exists(filename))
					{
						File.Delete(filename);
					}
				}
			}
			this.m_NeedDownloadPackageSize = needDownloadPackageSize;
			this.m_NeedDownloadPackage2FileInfo = needDownloadPackage2FileInfo;
			this.m_NeedDownloadCode = needDownloadCode;
			this.m_NeedDownloadTotalSize = needDownloadTotalSize;
			this.m_RemoteFinalChecksumInfo = remoteChecksums;
		}

		/// <summary>
		/// Tries each relative name against the primary game base URL in order and stops at the
		/// first success, leaving that response in m_WWW; if every attempt fails, it clears m_WWW
		/// and sets m_Error.
		/// </summary>
		private IEnumerator DownloadFile(List<string> urls)
		{
			for (int i = 0; i < urls.Count; i++)
			{
				string url = this.GetRemoteGameBaseURL(0) + urls[i];
				// The first name gets three attempts and any later one a single attempt, each
				// failure followed by a half-second wait.
				int tryCount = (i == 0) ? 3 : 1;
				for (int j = 0; j < tryCount; j++)
				{
					this.m_WWW = new WWW(url);
					yield return this.m_WWW;
					yield return null;
					if (string.IsNullOrEmpty(this.m_WWW.error))
					{
						yield break;
					}
					yield return new WaitForSeconds(0.5f);
				}
			}
			this.m_WWW = null;
			this.m_Error = true;
			yield break;
		}

		/// <summary>
		/// Fetches the platform manifest file named Android from the game base URL and stores it at
		/// the top of the patch directory; a failure leaves m_Error set by DownloadFile.
		/// </summary>
		private IEnumerator DownloadAssetBundleManifest(MonoBehaviour obj)
		{
			List<string> urls = new List<string>();
			string name = "Android";
			urls.Add(name);
			yield return obj.StartCoroutine(this.DownloadFile(urls));
			if (this.m_Error)
			{
				yield break;
			}
			byte[] data = this.m_WWW.bytes;
			this.m_WWW = null;
			string filename = this.LOCAL_PATCH_DIR + name;
			this.WriteAllBytes(filename, data, 0, data.Length);
			yield break;
		}

		/// <summary>
		/// Downloads each queued package file and then the code bundle, checking sizes, keeping
		/// paths inside the patch directory and recording progress in the checksum file for resume.
		/// </summary>
		private IEnumerator DownloadPatchCoroutine(MonoBehaviour obj)
		{
			this.SetPatching();
			this.m_DownloadedSize = 0;
			Dictionary<string, CheckSumData> newPatchList = new Dictionary<string, CheckSumData>();
			// Called with an empty batch so the checksum file holds exactly what is already
			// patched before any new file is written.
			this.UpdatePatchedCheckSumFile(newPatchList);
            foreach (KeyValuePair<string, CheckSumData> current in this.m_NeedDownloadPackage2FileInfo)
			{
				// Names containing a space are not requested; their size is still added so
				// progress can reach the total.
				if (current.Value.filename.Contains(" "))
				{
					this.m_CurrentDownloadSize = this.m_NeedDownloadPackageSize[current.Value.filename];
					this.m_DownloadedSize += this.m_CurrentDownloadSize;
				}
				else
				{
					List<string> urls = new List<string>();
					urls.Add(current.Value.filename);
					this.m_CurrentDownloadSize = this.m_NeedDownloadPackageSize[current.Value.filename];
					yield return obj.StartCoroutine(this.DownloadFile(urls));
					if (this.m_Error)
					{
						yield break;
					}
					byte[] data = this.m_WWW.bytes;
					this.m_WWW = null;
					// For these files only the byte length is checked against the expected size; a
					// mismatch sets m_Error.
					if (data.Length != this.m_CurrentDownloadSize)
					{
						this.m_Error = true;
						yield break;
					}
					string filename = this.LOCAL_PATCH_DIR + current.Value.filename;
					if (!this.IsInPatchDir(filename))
					{
						this.m_Error = true;
						yield break;
					}
					this.WriteAllBytes(filename, data, 0, current.Value.filesize);
					this.m_DownloadedSize += this.m_CurrentDownloadSize;
					newPatchList.Add(current.Key, current.Value);
					// Every ten written files are merged into the checksum file, so an
					// interruption loses at most the last nine records; the final batch is covered
					// when UpdateVersion rewrites the file.
					if (newPatchList.Count >= 10)
					{
						Debug.Log("[BREAKRESUME] DownloadPatchCoroutine 1");
						this.UpdatePatchedCheckSumFile(newPatchList);
						newPatchList.Clear();
					}
				}
			}
			if (this.m_NeedDownloadCode)
			{
				List<string> urls = new List<string>();
				CheckSumData codeInfo;
				// The patch-level entry supplies the code bundle's expected size and checksum when
				// present, else the base entry; having neither sets m_Error.
				if (this.m_RemotePatchedChecksumInfo.TryGetValue(this.CODE_BUNDLE_PATH, out codeInfo))
				{
					urls.Add(this.CODE_BUNDLE_PATH);
				}
				else
				{
					if (!this.m_RemoteChecksumInfo.TryGetValue(this.CODE_BUNDLE_PATH, out codeInfo))
					{
						this.m_Error = true;
						yield break;
					}
					urls.Add(this.CODE_BUNDLE_PATH);
				}
				this.m_CurrentDownloadSize = codeInfo.filesize;
				yield return obj.StartCoroutine(this.DownloadFile(urls));
				if (this.m_Error)
				{
					yield break;
				}
				byte[] data = this.m_WWW.bytes;
				this.m_WWW = null;
				if (data.Length != this.m_CurrentDownloadSize)
				{
					this.m_Error = true;
					yield break;
				}
				// MD5 of the data as uppercase hex without dashes, compared case-insensitively
				// with checksum1.
				string checksum = BitConverter.ToString(MD5.Create().ComputeHash(data)).Replace("-", string.Empty);
				if (!checksum.Equals(codeInfo.checksum1, StringComparison.OrdinalIgnoreCase))
				{
					this.m_Error = true;
					yield break;
				}
				// Written only after its size and hash match, and after all other files.
				string filename = this.LOCAL_PATCH_DIR + this.CODE_BUNDLE_PATH;
				this.WriteAllBytes(filename, data);
				this.m_DownloadedSize += this.m_CurrentDownloadSize;
			}
			yield break;
		}

		/// <summary>
		/// Merges a batch into m_LocalPatchedChecksumInfo in place, replacing entries whose
		/// checksum changed and adding new ones, then rewrites the whole checksum file; it needs
		/// that dictionary set by LoadLocalChecksumFile.
		/// </summary>
		private void UpdatePatchedCheckSumFile(Dictionary<string, CheckSumData> newPatchedList)
		{
			Dictionary<string, CheckSumData> patchedInfo = this.m_LocalPatchedChecksumInfo;
			using (Dictionary<string, CheckSumData>.Enumerator enumerator = newPatchedList.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					KeyValuePair<string, CheckSumData> current = enumerator.Current;
					CheckSumData newInfo = current.Value;
					CheckSumData oldInfo;
					if (patchedInfo.TryGetValue(current.Key, out oldInfo))
					{
						if (newInfo.checksum1 != oldInfo.checksum1)
						{
							patchedInfo[current.Key] = newInfo;
						}
					}
					else
					{
						patchedInfo.Add(current.Key, newInfo);
					}
				}
			}
			List<CheckSumData> patchedList = new List<CheckSumData>();
			patchedList.AddRange(patchedInfo.Values);
            Debug.Log("[BREAKRESUME] UpdatePatchedCheckSumFile 1 - patch num " + patchedInfo.Count);
            string path = this.LOCAL_PATCH_DIR + this.CHECKSUM_FILENAME;
			this.CreateDirIfNotExist(Path.GetDirectoryName(path));
			using (FileStream fs = new FileStream(path, FileMode.Create))
			{
				BinaryFormatter bf = new BinaryFormatter();
				bf.Serialize(fs, patchedList);
				fs.Flush();
				fs.Close();
                // Reopened only to log the written length.
                using (FileStream fstream = new FileStream(path, FileMode.Open))
                {
                    Debug.Log("[BREAKRESUME] UpdatePatchedCheckSumFile 2 size " + fstream.Length);
                    fstream.Close();
                }
			}
			PatchMgr.SetFileNoBackup(path);
		}

		/// <summary>
		/// Rebuilds m_PatchedDict from the checksum file in the patch directory, mapping each key
		/// to IsDeleted; with no file it stays empty.
		/// </summary>
		private void GenPatchedDict()
		{
			this.m_PatchedDict = new Dictionary<string, bool>();
			string path = this.LOCAL_PATCH_DIR + this.CHECKSUM_FILENAME;
			if (File.Exists(path))
			{
				Dictionary<string, CheckSumData> patchedInfo = this.ParseChecksumFile(path);
				using (Dictionary<string, CheckSumData>.Enumerator enumerator = patchedInfo.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						KeyValuePair<string, CheckSumData> current = enumerator.Current;
						this.m_PatchedDict.Add(current.Key, current.Value.IsDeleted);
					}
				}
			}
		}

		private void UpdateVersion()
		{
			Dictionary<string, CheckSumData> oldInfo = this.m_LocalChecksumInfo;
			Dictionary<string, CheckSumData> newInfo = this.m_RemoteFinalChecksumInfo;
			List<CheckSumData> finalPatchList = new List<CheckSumData>();
			using (Dictionary<string, CheckSumData>.Enumerator enumerator = newInfo.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					KeyValuePair<string, CheckSumData> current = enumerator.Current;
					bool needAdd = true;
					CheckSumData newData = current.Value;
					CheckSumData oldData;
					// Entries unchanged from the bundled base are left out, so
					// GetBundlePathInLocalPatchedDict returns null for them.
					if (oldInfo.TryGetValue(current.Key, out oldData) && newData.checksum1 == oldData.checksum1)
					{
						needAdd = false;
					}
					if (needAdd)
					{
						finalPatchList.Add(newData);
					}
				}
			}
			foreach (KeyValuePair<string, CheckSumData> current in oldInfo)
			{
				if (!newInfo.ContainsKey(current.Key))
				{
					// Each bundled file the remote set no longer has gets a placeholder entry with
					// -1 sizes and empty checksums.
					CheckSumData data = new CheckSumData(current.Key, -1, string.Empty, string.Empty, -1, -1);
					finalPatchList.Add(data);
				}
			}
			string path = this.LOCAL_PATCH_DIR + this.CHECKSUM_FILENAME;
			this.CreateDirIfNotExist(Path.GetDirectoryName(path));
			using (FileStream fs = new FileStream(path, FileMode.Create))
			{
				BinaryFormatter bf = new BinaryFormatter();
				bf.Serialize(fs, finalPatchList);
				fs.Flush();
				fs.Close();
			}
			PatchMgr.SetFileNoBackup(path);
			string versionFile = this.LOCAL_PATCH_DIR + this.VERSION_FILENAME;
			this.CreateDirIfNotExist(Path.GetDirectoryName(versionFile));
			// version.txt gets the remote game version, which LoadLocalVersion reads on the next
			// start.
			File.WriteAllText(versionFile, this.m_RemoteGameVersion.ToString(), Encoding.ASCII);
			PatchMgr.SetFileNoBackup(versionFile);
			this.m_LocalGameVersion = this.m_RemoteGameVersion;
			this.m_LocalPatchVersion = this.m_RemotePatchVersion;
			// The marker is removed last, so an interruption anywhere earlier leaves it for
			// LoadLocalChecksumFile to detect.
			this.DeletePatching();
		}

		public string GameCachePath
		{
			get
			{
				return Application.persistentDataPath + "/GameCache/";
			}
		}

		/// <summary>
		/// Keeps the game cache only when its version.txt matches GameVersion and is not the
		/// development marker; otherwise, including on a read error, it wipes the directory and
		/// recreates it with a fresh version stamp.
		/// </summary>
		public void RemoveGameCacheIfNeeded()
		{
			bool toRemove = true;
			string versionFile = this.GameCachePath + "version.txt";
			try
			{
				if (File.Exists(versionFile))
				{
					string ver = File.ReadAllText(versionFile);
					if (ver != "DevelopmentBuild" && ver == this.GameVersion)
					{
						toRemove = false;
					}
				}
			}
			catch (Exception)
			{
			}
			if (toRemove)
			{
				string path = this.GameCachePath;
				if (Directory.Exists(path))
				{
					Directory.Delete(path, true);
				}
				this.CreateDirIfNotExist(path);
				File.WriteAllText(versionFile, this.GameVersion);
				PatchMgr.SetFileNoBackup(versionFile);
			}
		}

		public PatchMgr.EnumCopySyncLoadFileStatus CopySyncLoadFileStatus
		{
			get;
			private set;
		}

		public PatchMgr.EnumCopySyncLoadFileResult CopySyncLoadFileResult
		{
			get;
			private set;
		}

		public float CopySyncLoadFileProgress
		{
			get;
			private set;
		}

		public string SyncLoadPath
		{
			get
			{
				return this.SYNCLOAD_PATH;
			}
		}

		public string MediaPath
		{
			get
			{
				return this.MEDIA_PATH;
			}
		}

		private string LOCALDATA_PATH = Application.persistentDataPath + "/GameData/";

		private string SYNCLOAD_PATH = Application.persistentDataPath + "/GameData/SyncLoad/";

		private string MEDIA_PATH = Application.persistentDataPath + "/GameData/Media/";

		/// <summary>
		/// True unless GameData/Version.txt holds exactly the engine version string; development
		/// builds always get true.
		/// </summary>
		public bool NeedCopySyncLoadResource()
		{
			bool result = true;
			string versionFile = this.LOCALDATA_PATH + "Version.txt";
			if (CClientVersion.g_VersionInfo != "DevelopmentBuild" && File.Exists(versionFile))
			{
				string ver = File.ReadAllText(versionFile, Encoding.UTF8);
				if (ver == CClientVersion.g_VersionInfo)
				{
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Any read error gives null instead of throwing.
		/// </summary>
		private string[] ReadFileLines(string path)
		{
			string[] lines = null;
			try
			{
				lines = File.ReadAllLines(path);
			}
			catch (Exception)
			{
			}
			return lines;
		}

		private void WriteAllBytes(string path, byte[] data)
		{
			this.WriteAllBytes(path, data, 0, data.Length);
		}

		/// <summary>
		/// Creates the directory if needed and writes count bytes from start as the whole file
		/// content.
		/// </summary>
		private void WriteAllBytes(string path, byte[] data, int start, int count)
		{
			string dir = Path.GetDirectoryName(path);
			this.CreateDirIfNotExist(dir);
			// Deleting first matters because OpenWrite does not truncate, so a shorter write would
			// keep the old file's tail.
			if (File.Exists(path))
			{
				File.Delete(path);
			}
			using (FileStream stream = File.OpenWrite(path))
			{
				stream.Write(data, start, count);
				stream.Close();
			}
			PatchMgr.SetFileNoBackup(path);
		}

		/// <summary>
		/// Returns an empty string when the key is missing or the config has not been loaded.
		/// </summary>
		public string GetBuildConfig(string key)
		{
			string res;
			if (this.m_BuildConfig != null && this.m_BuildConfig.TryGetValue(key, out res))
			{
				return res;
			}
			return string.Empty;
		}

		/// <summary>
		/// An empty value counts as missing, so val is returned for it too.
		/// </summary>
		public string GetBuildConfigWithDefaultValue(string key, string val)
		{
			string res = this.GetBuildConfig(key);
			return string.IsNullOrEmpty(res) ? val : res;
		}

		/// <summary>
		/// Loads build_config.txt from the patch directory first and falls back to the streaming
		/// assets copy; if both fail, the dictionary stays empty.
		/// </summary>
		public IEnumerator LoadBuildConfig()
		{
			this.m_BuildConfig = new Dictionary<string, string>();
			bool loaded = false;
			string filename = this.PatchPath + "build_config.txt";
			if (File.Exists(filename))
			{
				try
				{
					string text = File.ReadAllText(filename);
					this.m_BuildConfig = this.ParseBuildConfig(text);
					loaded = true;
				}
				catch
				{
				}
			}
			if (!loaded)
			{
				WWW www = new WWW(L10.Engine.CSplash.WWW_PREFIX + Application.streamingAssetsPath + "/build_config.txt");
				yield return www;
				if (!string.IsNullOrEmpty(www.error))
				{
					yield break;
				}
				this.m_BuildConfig = this.ParseBuildConfig(www.text);
			}
			yield break;
		}

		/// <summary>
		/// Splits on newlines and trims each line, so trailing carriage returns go; example: "a =
		/// b=c" gives key a and value b=c, while lines starting or ending with '=' are skipped and
		/// a repeated key throws from Add.
		/// </summary>
		private Dictionary<string, string> ParseBuildConfig(string content)
		{
			Dictionary<string, string> dict = new Dictionary<string, string>();
			string[] lines = content.Split(new char[]
			{
				'\n'
			});
			if (lines != null)
			{
				for (int i = 0; i < lines.Length; i++)
				{
					string line = lines[i];
					string t = line.Trim();
					if (t.Length > 0)
					{
						int sep = t.IndexOf('=');
						if (sep > 0 && sep + 1 < t.Length)
						{
							string key = t.Substring(0, sep).Trim();
							string val = t.Substring(sep + 1).Trim();
							if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(val))
							{
								dict.Add(key, val);
							}
						}
					}
				}
			}
			return dict;
		}

		/// <summary>
		/// Paths are relative to persistent data, and any exception is swallowed, so callers get no
		/// failure signal.
		/// </summary>
		public void RemoveFile(string filename)
		{
			try
			{
				filename = Application.persistentDataPath + "/" + filename;
				if (File.Exists(filename))
				{
					File.Delete(filename);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Writes the text as ASCII under persistent data; exceptions are swallowed.
		/// </summary>
		public void AddFile(string filename, string data)
		{
			try
			{
				filename = Application.persistentDataPath + "/" + filename;
				this.WriteAllBytes(filename, Encoding.ASCII.GetBytes(data));
			}
			catch
			{
			}
		}

		/// <summary>
		/// Deletes the directory under persistent data recursively; exceptions are swallowed.
		/// </summary>
		public void RemoveDir(string dir)
		{
			try
			{
				dir = Application.persistentDataPath + "/" + dir;
				if (Directory.Exists(dir))
				{
					Directory.Delete(dir, true);
				}
			}
			catch
			{
			}
		}

		private static void SetFileNoBackup(string path)
		{
		}
	}
}
