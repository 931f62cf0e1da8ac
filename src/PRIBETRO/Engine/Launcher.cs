/*
 * Singleton that loads the game launcher prefab from an asset bundle and instantiates it,
 * reporting progress through Status and Result for the launch window to poll. It reads the bundle
 * from the patch folder when PatchMgr marks it as patched; otherwise it reads it from streaming
 * assets. It also holds a rolling-XOR byte cipher: Encrypt and Decrypt are inverses of each other,
 * and LuaDecrypt decrypts data only when it begins with a fixed header.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using OutGame;

namespace PRIBETRO.Engine
{
public class Launcher
{
    #region DLL函数
    [DllImport("UnityHelper", EntryPoint = "LoadGame")]
    static extern bool LoadGame(IntPtr code, int size, int buildType, string version);
    #endregion

    private UnityEngine.WWW m_WWW;

    private string CODE_ASSET_NAME = "assets/res/code.bytes";
    private string CODE_BUNDLE_NAME = "assets/res/code.bytes.bd";
    private string GAMELAUNCHER_ASSET_NAME = "gamelauncher.prefab";
    private string GAMELAUNCHER_BUNDLE_NAME = "assets/fblobby/gamelauncher.prefab.bd";

    private GameObject m_LauncherGO;

    #region （解密）
    //解密key字符串
    const string keyStr = "YOUR_KEY_HERE";

    //lua开头字符串
    const string headStr = "163.@LUAHEAD";
    #endregion

    #region （单例）
    /// <summary>
    /// Created eagerly, and the constructor sets UseBundle to true.
    /// </summary>
    private static Launcher s_Inst = new Launcher();
    private Launcher()
    {
        UseBundle = true;
    }

    public static Launcher Inst
    {
        get
        {
            return s_Inst;
        }
    }
    #endregion

    public EnumLauncherResult Result { get; set; }
    public EnumLauncherStatus Status { get; set; }
    public float PreloadResourceProgress { get; set; }
    public bool UseBundle { get; private set; }

    public IEnumerator LaunchGameCoroutine()
    {
        // Both status changes happen before the first yield, so a polling caller sees only
        // LoadCommon.
        Status = EnumLauncherStatus.LoadGameLauncher;
        PreloadResourceProgress = 0;
        
        Status = EnumLauncherStatus.LoadCommon;

        GameObject prefab = null;
        // Records how far loading got, for the failure log: 1 means patched, 2 means the file
        // exists, and 3 means the bundle loaded from the patch folder; 4, 5 and 6 are the matching
        // steps for streaming assets.
        int launchCode = 0;

        if (UseBundle)
        {
            if (PatchMgr.Inst.GetFilePatchStatus(GAMELAUNCHER_BUNDLE_NAME) == EnumFilePatchStatus.Patched)
            {
                launchCode = 1;

                string path = PatchMgr.Inst.PatchPath + GAMELAUNCHER_BUNDLE_NAME;

                if (File.Exists(path))
                {
                    launchCode = 2;

                    AssetBundle bundle = AssetBundle.LoadFromFile(path);

                    if (bundle != null)
                    {
                        launchCode = 3;

                        prefab = bundle.LoadAsset<GameObject>(GAMELAUNCHER_ASSET_NAME);

                        // Unload(false) frees the bundle itself but keeps the prefab that was
                        // already loaded from it.
                        bundle.Unload(false);
                    }
                }
            }
            else
            {
                launchCode = 4;

                m_WWW = new UnityEngine.WWW(L10.Engine.CSplash.WWW_PREFIX + Application.streamingAssetsPath + "/" + GAMELAUNCHER_BUNDLE_NAME);
                yield return m_WWW;

                yield return null;

                AssetBundle bundle = PatchMgr.AssetBundleFromWWW(m_WWW);

                m_WWW = null;

                launchCode = 5;

                if (bundle != null)
                {
                    launchCode = 6;

                    prefab = bundle.LoadAsset<GameObject>(GAMELAUNCHER_ASSET_NAME);

                    bundle.Unload(false);
                }
            }
        }

        // Any failed step leaves prefab null; the result is then set to Failed, the stage code is
        // logged, and the coroutine ends.
        if (prefab == null)
        {
            Status = EnumLauncherStatus.Done;
            Result = EnumLauncherResult.Failed;
            
            Debug.LogError("Launcher11 failed to load GameLauncher.prefab: " + GAMELAUNCHER_ASSET_NAME + ", code " + launchCode);
            
            yield break;
        }
        
        Debug.Log("Launcher11 launchCode = " + launchCode);
        Debug.Log("Launcher11 - 1");
        m_LauncherGO = GameObject.Instantiate(prefab) as GameObject;
        Debug.Log("Launcher11 - 2");
    }

    public void OnLaunchSucceeded()
    {
        // Called by the launch window after success to remove the instantiated launcher object.
        GameObject.Destroy(m_LauncherGO);
    }

    public byte[] Encrypt(byte[] codeByte)
    {
        byte[] keyBuffer = Encoding.Default.GetBytes(keyStr);
        // The first key byte is chosen by input length modulo key length. Each output byte is the
        // input byte XOR the key, and the key then adds the plaintext byte, wrapping at 256. The
        // array is changed in place and returned.
        byte key = keyBuffer[codeByte.Length % keyBuffer.Length];
        for (int i = 0; i < codeByte.Length; i++)
        {
            byte b = codeByte[i];
            codeByte[i] = (byte)(codeByte[i] ^ key);
            key += b;
        }
        return codeByte;
    }

    public byte[] Decrypt(byte[] codeByte)
    {
        byte[] keyBuffer = Encoding.Default.GetBytes(keyStr);
        // Mirrors Encrypt by adding the recovered plaintext byte to the key. For example, a key of
        // 0x05 turns 0x10 into 0x15, and decrypting gives 0x15 ^ 0x05 = 0x10, after which both
        // keys become 0x15.
        byte key = keyBuffer[codeByte.Length % keyBuffer.Length];
        for (int i = 0; i < codeByte.Length; i++)
        {
            codeByte[i] = (byte)(codeByte[i] ^ key);
            key += codeByte[i];
        }
        return codeByte;
    }

    public byte[] LuaDecrypt(byte[] codeByte)
    {
        byte[] headBuffer = Encoding.Default.GetBytes(headStr);

        // Data that is shorter than the header, or that does not begin with it, is returned
        // unchanged.
        if (codeByte.Length < headBuffer.Length)
        {
            return codeByte;
        }
        for (int i = 0; i < headBuffer.Length; i++)
        {
            if (headBuffer[i] != codeByte[i])
            {
                return codeByte;
            }
        }

        byte[] keyBuffer = Encoding.Default.GetBytes(keyStr);
        // The starting key byte is chosen from the full length, header included. The header is
        // then stripped, and the body is decrypted into a new array.
        byte key = keyBuffer[codeByte.Length % keyBuffer.Length];
        byte[] newCode = new byte[codeByte.Length - headBuffer.Length];
        for (int i = 0; i < codeByte.Length - headBuffer.Length; i++)
        {
            newCode[i] = (byte)(codeByte[i + headBuffer.Length] ^ key);
            key += newCode[i];
        }
        return newCode;
    }
}
}
