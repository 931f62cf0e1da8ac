/*
 * Drives the startup screen: it checks that local storage exists, loads the build config, runs the
 * patch check, then runs game loading, updating one message line and one progress bar along the
 * way. Each stage is a coroutine that starts work on a singleton (PatchMgr.Inst or Launcher.Inst)
 * and then polls that singleton's Status every frame until it reports Done, mapping each status to
 * a string and a progress value. Failures end in a message box whose OK button either retries from
 * CheckPatch or quits. A patch result that needs a reinstall asks a server for a package link,
 * opens it and quits.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using PRIBETRO.Engine;
using static PRIBETRO.Engine.PatchMgr;
using UnityEngine.UI;
using LitJson;

public class CLaunchPatchWnd : MonoBehaviour
{
	/// <summary>
	/// Format template whose {0} is filled with the channel name; it is used only when the build
	/// config has no "package_url" entry.
	/// </summary>
	public static string PUBLIC_NEW_VERSION_URL_TEMPLATE = "http://203.0.113.10:8080/get_channel_package_url?channel={0}";
	public static string BACKUP_PUBLIC_NEW_VERSION_URL_TEMPLATE = "http://patch-backup.example:8888/get_channel_package_url?channel={0}";

    [SerializeField]
    private Text m_PatchMessageText;

    [SerializeField]
    private CLaunchMessageBox m_MessageBox;

    [SerializeField]
    private CLaunchProgressBar m_ProgressBar;

    [SerializeField]
    private GameObject m_Root;

	private const string Key_AppStoreReviewed = "AppStoreReviewed";

	public TextAsset languageInternal;

    void Awake()
    {
        // Awake runs before Start, so the language is chosen before Start loads the string table
        // with it.
        LocalStringInternal.CurrentLanguage = LocalStringInternal.Language.ENG;
    }

	void Start () {
		LocalStringInternal.Init (languageInternal);
		StartLaunch();
	}

    void OnEnable()
    {
        // When the screen is wider than 16:9, the window is scaled by the canvas width over 1280;
        // otherwise the scale is 1. For example, on a 2340x1080 screen the ratio is 2.17, which is
        // above 1.78, so a canvas width of 1664 gives a scale of 1.3.
        RectTransform rect = GetComponent<RectTransform>();
        Canvas canvas = GetComponentInParent<Canvas>();
        // Without a RectTransform or a parent Canvas there is nothing to measure, so the current
        // scale is kept.
        if (rect == null || canvas == null) return;
        RectTransform cr = canvas.GetComponent<RectTransform>();
        if (cr == null) return;
        // 以16：9的比例为标准，超过这个比例会剪裁
        float maxRatio = 16f / 9;
        float curRatio = Screen.width * 1f / Screen.height;
        float scale = curRatio > maxRatio ? cr.rect.width / 1280 : 1;
        rect.localScale = new Vector3(scale, scale, scale);
    }

    IEnumerator ActiveMessageBoxCoroutine()
    {
        // Shows the message box for exactly one frame and then hides it again.
        m_MessageBox.gameObject.SetActive(true);
        yield return null;
        m_MessageBox.gameObject.SetActive(false);
    }

    public void Init(Font font)
    {
        // A null font leaves the current fonts unchanged, but the message text is cleared in
        // either case.
        if (font != null)
        {
            m_PatchMessageText.font = font;

            m_MessageBox.Init(font);
            m_ProgressBar.Init(font);
        }
        m_PatchMessageText.text = string.Empty;
    }

    void OnDestroy()
    {
        if (m_PatchMessageText != null)
            m_PatchMessageText.font = null;

        // Drops the font and message box references so this destroyed window does not keep them.
        m_MessageBox = null;
    }

    public void StartLaunch()
    {
        // 无persistentDataPath，且未能正确映射到SD卡，无法下载并执行新版本
        if (string.IsNullOrEmpty(Application.persistentDataPath))
        {
            ShowMessageBox(LocalStringInternal.GetString("LaunchText1"), Quit, Quit);
            return;
        }

        StartCoroutine(StartLaunchCoroutine());
    }

    IEnumerator StartLaunchCoroutine()
    {
        // Waits for the build config to finish loading, because the OPEN_LOG lookup and later
        // PatchMgr calls read it.
        yield return StartCoroutine(PatchMgr.Inst.LoadBuildConfig());
        // Logging stays on only when OPEN_LOG is exactly "1"; any other value or a missing entry
        // turns it off.
        Debug.logger.logEnabled = PatchMgr.Inst.GetBuildConfig("OPEN_LOG") == "1";

        CheckPatch();
    }

    IEnumerator CheckPatchCoroutine()
    {
        // A development build skips patching entirely and loads the game straight away.
        if (CClientVersion.g_VersionInfo == "DevelopmentBuild")
        {
            LaunchGame();
            yield break;
        }

        // StartUp is not awaited here; the loop below polls PatchMgr.Inst.Status each frame
        // instead.
        StartCoroutine(PatchMgr.Inst.StartUp(this));

        // Set once a download has been offered, so that a successful finish shows 100% instead of
        // 0%.
        bool patched = false;
        float progress = 0;
        while (true)
        {
            if (PatchMgr.Inst.Status == EnumPatchStatus.Done) break;

            switch (PatchMgr.Inst.Status)
            {
                case EnumPatchStatus.CheckVersion:
                    SetPatchMessage(LocalStringInternal.GetString("LaunchText2"));
                    SetProgress(0);
                    break;
                case EnumPatchStatus.CheckPatchList:
                    SetPatchMessage(LocalStringInternal.GetString("LaunchText3"));
                    SetProgress(0);
                    break;
                case EnumPatchStatus.ConfirmDownloadPatch:
                    // Sizes under 1 MiB (1 << 20 = 1048576 bytes) are shown in KB and larger ones
                    // in MB. For example, 524288 bytes shows "512.0" with LaunchText4, and 3145728
                    // bytes shows "3.0" with LaunchText5.
                    if (PatchMgr.Inst.NeedDownloadSize < 1 << 20)
                        ShowMessageBox(string.Format(LocalStringInternal.GetString("LaunchText4"), (PatchMgr.Inst.NeedDownloadSize / 1024f).ToString("0.0")), PatchMgr.Inst.ConfirmDownloadPatch, Quit);
                    else
                        ShowMessageBox(string.Format(LocalStringInternal.GetString("LaunchText5"), (PatchMgr.Inst.NeedDownloadSize / 1024f / 1024f).ToString("0.0")), PatchMgr.Inst.ConfirmDownloadPatch, Quit);
                    patched = true;

                    SetProgress(0.1f);

                    // Waits here until the player answers, so the box is not shown again on every
                    // frame while the status stays ConfirmDownloadPatch.
                    while (PatchMgr.Inst.Status == EnumPatchStatus.ConfirmDownloadPatch)
                        yield return null;
                    break;
                case EnumPatchStatus.DownloadPatch:
                    // A need size of zero or less counts as complete, which avoids dividing by
                    // zero.
                    progress = PatchMgr.Inst.NeedDownloadSize <= 0 ? 1 : PatchMgr.Inst.DownloadedSize * 1f / PatchMgr.Inst.NeedDownloadSize;
                    if (PatchMgr.Inst.NeedDownloadSize < 1 << 20)
                        SetPatchMessage(string.Format(LocalStringInternal.GetString("LaunchText6"), (PatchMgr.Inst.DownloadedSize / 1024f).ToString("0.0"), (PatchMgr.Inst.NeedDownloadSize / 1024f).ToString("0.0")));
                    else
                        SetPatchMessage(string.Format(LocalStringInternal.GetString("LaunchText7"), (PatchMgr.Inst.DownloadedSize / 1024f / 1024f).ToString("0.0"), (PatchMgr.Inst.NeedDownloadSize / 1024f / 1024f).ToString("0.0")));

                    // The download fills the bar from 10% to 100%. For example, 2 MB of 8 MB gives
                    // 0.25, and 0.1 + 0.25 * 0.9 = 0.325, so the bar shows 32%.
                    SetProgress(0.1f + progress * 0.9f);
                    break;
                case EnumPatchStatus.CheckOBB:
                    SetPatchMessage(LocalStringInternal.GetString("LaunchText32"));
                    SetProgress(0);
                    break;
                case EnumPatchStatus.DecompressOBB:
                    // Uses the same 10% to 100% mapping as the download, based on the number of
                    // extracted items, and a total of zero counts as complete.
                    progress = PatchMgr.Inst.ExtratoringDetailNum <= 0 ? 1 : PatchMgr.Inst.HasExtratoringDetailNum * 1f / PatchMgr.Inst.ExtratoringDetailNum;
                    SetPatchMessage(string.Format(LocalStringInternal.GetString("LaunchText33"), PatchMgr.Inst.HasExtratoringDetailNum, PatchMgr.Inst.ExtratoringDetailNum));
                    SetProgress(0.1f + progress * 0.9f);
                    break;
                case EnumPatchStatus.DownloadOBB:
                     SetPatchMessage(LocalStringInternal.GetString("LaunchText34"));
                     SetProgress(0);
                     break;
            }

            yield return null;
        }

        // Any result other than Succeeded, including NeedRelaunch, is recorded as a failure time.
        if (PatchMgr.Inst.Result == EnumPatchResult.Succeeded)
            PatchMgr.Inst.UpdateSuccessTime = DateTime.Now;
        else
            PatchMgr.Inst.UpdateFailTime = DateTime.Now;

        if (PatchMgr.Inst.Status != EnumPatchStatus.Done)
        {
            ShowMessageBox(LocalStringInternal.GetString("LaunchText8"), CheckPatch, Quit);
        }
        else
        {
            switch (PatchMgr.Inst.Result)
            {
                case EnumPatchResult.Succeeded:
                    SetPatchMessage(LocalStringInternal.GetString("LaunchText9"));
                    // Shows 100% only if a download was offered earlier in this run; otherwise the
                    // bar returns to 0 before loading begins.
                    SetProgress(patched ? 1 : 0);
                    LaunchGame();
                    break;
                case EnumPatchResult.FailedNeedReinstall:
                    // Patching cannot continue, so OK fetches a fresh package link instead of
                    // retrying the patch.
                    ShowMessageBox(LocalStringInternal.GetString("LaunchText10"), TryDownLoadNewVersion, Quit);
                    break;
                case EnumPatchResult.FailedDownloadRemoteVersion:
                        // Uses the device's network state to choose between a no-connection
                        // message and a server-failure message, and both offer a retry.
                        if (OutGame.NativeUtility.GetNetworkInfo() == OutGame.NetworkInfo.NotReachable)
                            ShowMessageBox(LocalStringInternal.GetString("LaunchText11"), CheckPatch, Quit);
                        else
                            ShowMessageBox(LocalStringInternal.GetString("LaunchText12"), CheckPatch, Quit);
                    break;
                case EnumPatchResult.FailedDownloadPatchList:
                    // Every retry button calls CheckPatch, which resets the bar and restarts the
                    // whole patch check from the beginning.
                    ShowMessageBox(LocalStringInternal.GetString("LaunchText13"), CheckPatch, Quit);
                    break;
                case EnumPatchResult.FailedParsePatchList:
                    ShowMessageBox(LocalStringInternal.GetString("LaunchText14"), CheckPatch, Quit);
                    break;
                case EnumPatchResult.FailedDownloadPatch:
                    ShowMessageBox(LocalStringInternal.GetString("LaunchText15"), CheckPatch, Quit);
                    break;
                case EnumPatchResult.FailedUnknown:
                    ShowMessageBox(LocalStringInternal.GetString("LaunchText16"), CheckPatch, Quit);
                    break;
                case EnumPatchResult.FailedSDPermission:
                    // A storage permission failure and NeedRelaunch offer only Quit; NeedRelaunch
                    // reuses the same text as a missing data path.
                    ShowMessageBox(LocalStringInternal.GetString("LaunchText35"), Quit, Quit);
                    break;
                case EnumPatchResult.NeedRelaunch:
                    ShowMessageBox(LocalStringInternal.GetString("LaunchText1"), Quit, Quit);
                    yield break;
            }
        }
    }

    IEnumerator LaunchGameCoroutine()
    {
        // As with patching, the launcher coroutine runs on its own while this loop polls
        // Launcher.Inst.Status.
        StartCoroutine(Launcher.Inst.LaunchGameCoroutine());

        while (true)
        {
            if (Launcher.Inst.Status == EnumLauncherStatus.Done) break;

            switch (Launcher.Inst.Status)
            {
                case EnumLauncherStatus.LoadGameLauncher:
                    SetPatchMessage(LocalStringInternal.GetString("LaunchText17"));
                    // Each load stage has a fixed bar position: 2%, 12%, 15%, and then preloading
                    // fills 15% to 100%. For example, a preload progress of 0.5 gives 0.15 + 0.425
                    // = 0.575, which shows as 57%.
                    SetProgress(0.02f);
                    break;
                case EnumLauncherStatus.LoadCommon:
                    SetPatchMessage(LocalStringInternal.GetString("LaunchText18"));
                    SetProgress(0.12f);
                    break;
                case EnumLauncherStatus.LoadMain:
                    SetPatchMessage(LocalStringInternal.GetString("LaunchText19"));
                    SetProgress(0.15f);
                    break;
                case EnumLauncherStatus.PreloadResource:
                    SetPatchMessage(LocalStringInternal.GetString("LaunchText19"));
                    SetProgress(0.15f + Launcher.Inst.PreloadResourceProgress * 0.85f);
                    break;
            }

            yield return null;
        }
        Debug.Log("Launcher.Inst.Status " + Launcher.Inst.Status.ToString());
        if (Launcher.Inst.Status != EnumLauncherStatus.Done)
        {
            ShowMessageBox(LocalStringInternal.GetString("LaunchText20"), Quit, Quit);
        }
        else
        {
            Debug.Log("Launcher.Inst.Result " + Launcher.Inst.Result.ToString());
            if (Launcher.Inst.Result == EnumLauncherResult.SUCCEEDED)
            {
                SetPatchMessage(LocalStringInternal.GetString("LaunchText21"));
                SetProgress(1);
                // Removes the whole launch UI, including this component, and then lets the
                // launcher destroy the object it instantiated.
                Destroy(m_Root);
                Launcher.Inst.OnLaunchSucceeded();
            }
            else
            {
                ShowMessageBox(LocalStringInternal.GetString("LaunchText20"), Quit, Quit);
            }
        }
    }

    public void ShowMessageBox(string msg, Action okAction = null, Action cancelAction = null)
    {
        m_MessageBox.Show(msg, okAction, cancelAction);
    }

    public void CloseMessageBox()
    {
        m_MessageBox.Close();
    }

    public void SetPatchMessage(string text)
    {
        // A null or empty text hides the label rather than showing a blank line.
        if (!string.IsNullOrEmpty(text))
        {
            m_PatchMessageText.gameObject.SetActive(true);
            m_PatchMessageText.text = text;
        }
        else
        {
            m_PatchMessageText.gameObject.SetActive(false);
        }
    }

    public void SetProgress(float progress)
    {
        m_ProgressBar.SetProgress(progress);
    }

    void Quit()
    {
        Application.Quit();
    }

    Coroutine m_TryDownLoadCoroutine;
    void TryDownLoadNewVersion()
    {
        // Stops a pending request before starting a new one, so repeated retries from the message
        // box never run two lookups at once.
        if (m_TryDownLoadCoroutine != null)
        {
            StopCoroutine(m_TryDownLoadCoroutine);
            m_TryDownLoadCoroutine = null;
        }
        m_TryDownLoadCoroutine = StartCoroutine(TryDownloadNewVersionCoroutine());
    }
    
    IEnumerator TryDownloadNewVersionCoroutine()
    {
    	// The request succeeds only if it reports no error and returns a non-empty body. If the
    	// main server fails, the same request is sent once to the backup template, also filled
    	// with the channel name.
    	string url = String.Format(PatchMgr.Inst.GetBuildConfigWithDefaultValue("package_url", PUBLIC_NEW_VERSION_URL_TEMPLATE), PatchMgr.Inst.GetChannelName());
    	WWW www = new WWW(url);
    	yield return www;
    	// The extra frame after the request completes comes before its error and text are read.
    	yield return null;
    	
    	bool succeeded = String.IsNullOrEmpty(www.error) && !String.IsNullOrEmpty(www.text);
    	if (!succeeded)
    	{
    		//backup download
    		url = String.Format(PatchMgr.Inst.GetBuildConfigWithDefaultValue("package_backup_url", BACKUP_PUBLIC_NEW_VERSION_URL_TEMPLATE), PatchMgr.Inst.GetChannelName());
    		www = new WWW(url);
	    	yield return www;
	    	yield return null;
    	
    		succeeded = String.IsNullOrEmpty(www.error) && !String.IsNullOrEmpty(www.text);
    	}

    	if (succeeded)
    	{
    		string packageURL;
    		bool parsedURL = ParseNewVersionURL(www.text, out packageURL);
	    	if (parsedURL)
	    	{
	    		// Waits one frame after opening the link before quitting, so the open request is
	    		// issued before the app exits.
	    		Application.OpenURL(packageURL);
	    		yield return null;
	    		Application.Quit();
	    		yield break;
	    	}
    	}
    	// Any failure, whether both servers failed or the reply could not be parsed, shows the
    	// reinstall box again; its OK button retries the whole lookup.
    	ShowMessageBox(LocalStringInternal.GetString("LaunchText10"), TryDownLoadNewVersion, Quit);
    }
    
    /// <summary>
    /// Expects a JSON object with a "package_url" member. Text that is not JSON, or a missing
    /// member, throws inside the try block; the exception is logged and the method returns false
    /// with an empty url.
    /// </summary>
    bool ParseNewVersionURL(string urlInfo, out string url)
    {
    	if (!String.IsNullOrEmpty(urlInfo))
    	{
    		try
    		{
    			JsonData root = JsonMapper.ToObject(urlInfo);
    			if (root != null)
    			{
    				url = root["package_url"].ToString();
    				return true;
    			}
    		}
    		catch (Exception e)
    		{
    			UnityEngine.Debug.LogError(String.Format("error parsing new version url: {0}", e.Message));
    		}
    	}
    	
    	url = String.Empty;
    	return false;
    }

    void CheckPatch()
    {
        // Resets the bar before each attempt, so a retry starts again from 0%.
        SetProgress(0);
        StartCoroutine(CheckPatchCoroutine());
    }

    void LaunchGame()
    {
        // The game cache is cleaned through PatchMgr before any game asset is loaded.
        PatchMgr.Inst.RemoveGameCacheIfNeeded();
        SetProgress(0);
        StartCoroutine(LaunchGameCoroutine());
    }
}
