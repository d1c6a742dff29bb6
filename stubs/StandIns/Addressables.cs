/*
 * Stand-in for Unity's Addressables: locators that turn a key into locations, providers picked by
 * the location's provider id, and a load whose handle completes at once. A provider that completes
 * with success false, or a key that no locator knows, ends the handle Failed with an exception,
 * never left waiting.
 */
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly List<IResourceLocator> Locators = new List<IResourceLocator>();

        public static ResourceManager ResourceManager { get; } = new ResourceManager();

        /// <summary>
        /// The catalog hash and remote location are ignored here; Unity uses them when it checks
        /// for catalog updates.
        /// </summary>
        public static void AddResourceLocator(IResourceLocator locator, string localCatalogHash = null, IResourceLocation remoteCatalogLocation = null)
        {
            Locators.Add(locator);
        }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            var handle = new AsyncOperationHandle<T>();
            foreach (IResourceLocator locator in Locators)
            {
                if (!locator.Locate(key, typeof(T), out IList<IResourceLocation> locations) || locations.Count == 0) continue;
                IResourceLocation location = locations[0];
                foreach (IResourceProvider provider in ResourceManager.ResourceProviders)
                {
                    if (provider.ProviderId != location.ProviderId) continue;
                    provider.Provide(new ProvideHandle(location, handle.Finish));
                    // A provider that never calls Complete fails the handle here, while Unity
                    // would leave the operation pending.
                    if (handle.Status == AsyncOperationStatus.None)
                        handle.Finish(null, false, new InvalidOperationException("Provider " + provider.ProviderId + " did not complete " + key));
                    return handle;
                }
                handle.Finish(null, false, new InvalidOperationException("No provider with id " + location.ProviderId));
                return handle;
            }
            // Unity fails a load with an unknown key with an InvalidKeyException, not this
            // exception type.
            handle.Finish(null, false, new KeyNotFoundException("No location found for key " + key));
            return handle;
        }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        string LocatorId { get; }
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }
}

namespace UnityEngine.ResourceManagement
{
    public sealed class ResourceManager
    {
        public IList<IResourceProvider> ResourceProviders { get; } = new List<IResourceProvider>();
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>
    /// A class that holds the result itself in this stub, while Unity's handle is a struct over a
    /// separate operation.
    /// </summary>
    public sealed class AsyncOperationHandle<T>
    {
        public T Result { get; private set; }
        public AsyncOperationStatus Status { get; private set; }
        public Exception OperationException { get; private set; }

        // Loads here finish inside LoadAssetAsync, so there is nothing left to wait for.
        public T WaitForCompletion() { return Result; }

        internal void Finish(object result, bool success, Exception exception)
        {
            if (success && result is T typed) Result = typed;
            else if (success) exception = new InvalidCastException("The provider gave " + result + ", not a " + typeof(T).Name);
            Status = Result != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            OperationException = Status == AsyncOperationStatus.Failed ? exception : null;
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string ProviderId { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }

    public class ResourceLocationBase : IResourceLocation
    {
        public ResourceLocationBase(string name, string id, string providerId, Type t)
        {
            PrimaryKey = name;
            InternalId = id;
            ProviderId = providerId;
            ResourceType = t;
        }

        public string InternalId { get; }
        public string ProviderId { get; }
        public string PrimaryKey { get; }
        public Type ResourceType { get; }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public interface IResourceProvider
    {
        string ProviderId { get; }
        void Provide(ProvideHandle provideHandle);
        void Release(IResourceLocation location, object asset);
    }

    public abstract class ResourceProviderBase : IResourceProvider
    {
        protected string m_ProviderId;
        /// <summary>
        /// With no id set this stays null, while Unity falls back to the provider type's full name.
        /// </summary>
        public virtual string ProviderId => m_ProviderId;
        public abstract void Provide(ProvideHandle provideHandle);
        public virtual void Release(IResourceLocation location, object asset) { }
    }

    public readonly struct ProvideHandle
    {
        private readonly Action<object, bool, Exception> _complete;

        internal ProvideHandle(IResourceLocation location, Action<object, bool, Exception> complete)
        {
            Location = location;
            _complete = complete;
        }

        public IResourceLocation Location { get; }
        public void Complete<T>(T result, bool status, Exception exception) { _complete(result, status, exception); }
    }
}
