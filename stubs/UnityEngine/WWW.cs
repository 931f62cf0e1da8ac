// Stand-in for Unity's WWW and AssetBundle (not Unity itself). WWW reads a path (with or without file://) from disk and
// fetches http:// for real. A bundle here is a UTF-8 JSON object keyed by asset name: a prefab lists its components by
// type name ({"components": ["..."]}); any other asset is its public fields. Data that isn't such a bundle loads as null.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : YieldInstruction
    {
        static readonly HttpClient s_Http = new HttpClient();
        readonly Task m_Task = Task.CompletedTask;
        long m_Received, m_Length;

        public WWW(string url)
        {
            if (url.StartsWith("http://") || url.StartsWith("https://"))
            {
                m_Task = Fetch(url);
                return;
            }
            string path = url.StartsWith("file://") ? url.Substring("file://".Length) : url;
            if (File.Exists(path)) bytes = File.ReadAllBytes(path);
            else error = "file not found: " + path;
        }

        async Task Fetch(string url)
        {
            try
            {
                using (HttpResponseMessage response = await s_Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        error = (int)response.StatusCode + " " + response.ReasonPhrase;
                        return;
                    }
                    m_Length = response.Content.Headers.ContentLength ?? 0;
                    Stream stream = await response.Content.ReadAsStreamAsync();
                    MemoryStream data = new MemoryStream();
                    byte[] buffer = new byte[65536];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        data.Write(buffer, 0, read);
                        m_Received = data.Length;
                    }
                    bytes = data.ToArray();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }

        public bool isDone { get { return m_Task.IsCompleted; } }
        public float progress { get { return isDone ? 1 : m_Length > 0 ? (float)m_Received / m_Length : 0; } }
        public string error { get; private set; }
        public byte[] bytes { get; private set; }
        public string text { get { return bytes == null ? string.Empty : Encoding.UTF8.GetString(bytes); } }
        /// <summary>
        /// Each read parses the bytes anew as JSON; Unity reads its own binary bundle format.
        /// </summary>
        public AssetBundle assetBundle { get { return AssetBundle.LoadFromMemory(bytes); } }

        internal override bool Ready() { return isDone; }
    }

    public class AssetBundle : Object
    {
        JsonObject m_Assets;

        public static AssetBundle LoadFromFile(string path)
        {
            return File.Exists(path) ? LoadFromMemory(File.ReadAllBytes(path)) : null;
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            try
            {
                return new AssetBundle { m_Assets = (JsonObject)JsonNode.Parse(binary) };
            }
            catch (Exception)
            {
                return null;
            }
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            JsonNode asset = m_Assets[name];
            if (asset == null) return null;
            if (typeof(T) == typeof(GameObject))
                return new GameObject(name, asset["components"].AsArray().Select(c => Type.GetType((string)c, true)).ToArray()) as T;
            return asset.Deserialize<T>(new JsonSerializerOptions { IncludeFields = true });
        }

        /// <summary>
        /// Does nothing here; Unity frees the bundle, and with true also destroys the assets loaded
        /// from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}
