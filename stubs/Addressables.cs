// Stand-in for Unity's Addressables: asset references by key, and loads that find what the
// host registered under that key.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public class AssetReferenceT<TObject> where TObject : Object
    {
        public AssetReferenceT(string guid)
        {
            RuntimeKey = guid;
        }

        public object RuntimeKey { get; }

        public bool RuntimeKeyIsValid()
        {
            return !string.IsNullOrEmpty((string)RuntimeKey);
        }
    }

    public static class Addressables
    {
        private static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        // Host side: makes an asset loadable under a key.
        public static void Register(string key, Object asset)
        {
            assets[key] = asset;
        }

        // Loads finish at once here, so the handle is already done.
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            return assets.TryGetValue(key, out Object asset) && asset is TObject result
                ? new AsyncOperationHandle<TObject>(AsyncOperationStatus.Succeeded, result)
                : new AsyncOperationHandle<TObject>(AsyncOperationStatus.Failed, default);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    public class AsyncOperationHandle<TObject>
    {
        internal AsyncOperationHandle(AsyncOperationStatus status, TObject result)
        {
            Status = status;
            Result = result;
        }

        public AsyncOperationStatus Status { get; }
        public TObject Result { get; }

        // The operation is already done, so a handler runs as soon as it is added.
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add => value(this);
            remove { }
        }
    }
}
