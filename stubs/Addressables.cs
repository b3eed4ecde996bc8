// Stand-in for Unity's Addressables, which can't be had here: assets load at once from what the game's content registered.
using System.Collections.Generic;

namespace UnityEngine.AddressableAssets
{
    public class AssetReferenceT<T> where T : Object
    {
        public AssetReferenceT(string key) { RuntimeKey = key; }

        public string RuntimeKey { get; }

        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(RuntimeKey);
    }

    public struct AsyncOperationHandle<T>
    {
        readonly T result;

        public AsyncOperationHandle(T result) { this.result = result; }

        public T WaitForCompletion() => result;
    }

    public static class Addressables
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // The host's side: the game's content registers each asset that it holds by address.
        public static void Register(string key, Object asset) => assets[key] = asset;

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(AssetReferenceT<T> key) where T : Object =>
            new AsyncOperationHandle<T>(assets.TryGetValue(key.RuntimeKey, out var asset) ? asset as T : null);
    }
}
