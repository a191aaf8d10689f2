// Stand-in for PoeShared, an outside utility library that no registry serves: a small working
// replacement with only the members LorraLia.ImGuiSdk calls, in the namespaces its files name.
using System.Collections;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using DynamicData;
using Unity;
using Unity.Extension;

namespace PoeShared
{
    public interface ICloseController
    {
        void Close();
    }

    public interface ICloseable
    {
        ICloseController CloseController { get; set; }
    }
}

namespace PoeShared.Logging
{
    public interface IFluentLog
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message, Exception exception = null);
        void Error(string message, Exception exception = null);
    }

    public static class LoggingExtensions
    {
        public static IFluentLog PrepareLogger(this Type type) => new StandardErrorLog(type.Name);

        /// <summary>
        /// Writes each line with its level and the logger's type name to standard error.
        /// </summary>
        private sealed class StandardErrorLog(string name) : IFluentLog
        {
            public void Debug(string message) => Write("DEBUG", message, null);
            public void Info(string message) => Write("INFO", message, null);
            public void Warn(string message, Exception exception = null) => Write("WARN", message, exception);
            public void Error(string message, Exception exception = null) => Write("ERROR", message, exception);

            private void Write(string level, string message, Exception exception)
            {
                Console.Error.WriteLine(exception == null ? $"{level} [{name}] {message}" : $"{level} [{name}] {message}: {exception}");
            }
        }
    }
}

namespace PoeShared.Scaffolding
{
    public abstract class DisposableReactiveObject : INotifyPropertyChanged, IDisposable
    {
        public CompositeDisposable Anchors { get; } = new();

        public event PropertyChangedEventHandler PropertyChanged;

        public void Dispose() => Anchors.Dispose();

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets the field and raises PropertyChanged only when the value differs.
        /// </summary>
        protected void RaiseAndSetIfChanged<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            RaisePropertyChanged(propertyName);
        }
    }

    public static class ScaffoldingExtensions
    {
        public static T AddTo<T>(this T disposable, CompositeDisposable anchors) where T : IDisposable
        {
            anchors.Add(disposable);
            return disposable;
        }

        public static void Add(this CompositeDisposable anchors, Action action) => anchors.Add(Disposable.Create(action));

        /// <summary>
        /// Subscribes an action that ignores the value.
        /// </summary>
        public static IDisposable Subscribe<T>(this IObservable<T> source, Action onNext) => source.Subscribe(_ => onNext());

        public static string DumpToString(this object value)
        {
            return value is IEnumerable items and not string ? $"[{string.Join(", ", items.Cast<object>())}]" : $"{value}";
        }

        public static bool TryRemove<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, out TValue value)
        {
            return dictionary.Remove(key, out value);
        }

        public static IUnityContainer AddNewExtensionIfNotExists<T>(this IUnityContainer container) where T : UnityContainerExtension
        {
            return container.Configure<T>() == null ? container.AddNewExtension<T>() : container;
        }
    }
}

namespace PoeShared.Services
{
    /// <summary>
    /// Shares one live resource per key: the first GetOrAdd creates it, later ones count another
    /// handle, and the resource is disposed and forgotten when its last handle is disposed.
    /// </summary>
    public sealed class SharedResourceRepository<TKey, TResource> where TResource : SharedResourceBase
    {
        private readonly Dictionary<TKey, TResource> resources = new();

        public TResource GetOrAdd(TKey key, Func<TKey, TResource> factory)
        {
            lock (resources)
            {
                if (resources.TryGetValue(key, out var existing) && existing.TryAddReference())
                {
                    return existing;
                }

                var created = factory(key);
                resources[key] = created;
                created.Anchors.Add(Disposable.Create(() =>
                {
                    lock (resources)
                    {
                        if (resources.TryGetValue(key, out var current) && ReferenceEquals(current, created))
                        {
                            resources.Remove(key);
                        }
                    }
                }));
                return created;
            }
        }
    }

    public abstract class SharedResourceBase : IDisposable
    {
        private int references = 1;

        public CompositeDisposable Anchors { get; } = new();

        internal bool TryAddReference()
        {
            lock (Anchors)
            {
                if (references == 0)
                {
                    return false;
                }
                references++;
                return true;
            }
        }

        /// <summary>
        /// Gives one handle back; the last one disposes the resource's Anchors.
        /// </summary>
        public void Dispose()
        {
            lock (Anchors)
            {
                if (references == 0 || --references > 0)
                {
                    return;
                }
            }
            Anchors.Dispose();
        }
    }

    public abstract class SharedResourceBase<T> : SharedResourceBase
    {
    }
}

namespace PoeShared.Modularity
{
    /// <summary>
    /// A module of the host: the host calls RegisterTypes, then OnInitialized, with its container.
    /// </summary>
    public abstract class DynamicModule
    {
        public void RegisterTypes(IUnityContainer container) => RegisterTypesInternal(container);

        public void OnInitialized(IUnityContainer container) => OnInitializedInternal(container);

        protected abstract void RegisterTypesInternal(IUnityContainer container);

        protected abstract void OnInitializedInternal(IUnityContainer container);
    }

    public interface IHasErrorProvider
    {
        ErrorProvider ErrorProvider { get; }
    }

    public sealed class ErrorProvider
    {
        public SourceList<ErrorInfo> Errors { get; } = new();

        public bool HasErrors => Errors.Count > 0;
    }

    public sealed record ErrorInfo(Exception Error, DateTime Timestamp);
}

namespace PoeShared.Hotkeys
{
    public enum HotkeyMode
    {
        Click,
        Hold
    }
}

namespace PoeShared.IO
{
    /// <summary>
    /// A file-system path; the module only checks for the type.
    /// </summary>
    public sealed class OSPath
    {
    }
}
