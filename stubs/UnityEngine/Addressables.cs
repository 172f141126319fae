// Stand-in for Unity's Addressables loading API; not Unity. The assets come from RoR2.StandInContent.
namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // An unknown key (or an asset of another type) gives null.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
            => new AsyncOperationHandle<T>(key is string s && RoR2.StandInContent.Load(s) is T asset ? asset : default);
    }

    // Loading is synchronous here: the handle is complete when returned.
    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        internal AsyncOperationHandle(T result) { this.result = result; }
        public T WaitForCompletion() => result;
    }
}
