/*
 * Saves and loads one object of type T as a binary-formatted file, through a file system
 * abstraction that can be swapped out. Save makes sure the target folder exists, serializes to
 * memory, then writes the bytes. Load returns default(T) when the file is missing, empty or cannot
 * be read back. Save and Load share one lock per instance, so their calls on one provider don't
 * interleave; separate providers don't lock against each other. Errors are logged, not thrown, and
 * every type named in the stream is checked by the nested binder.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using TelriLin.Contracts.Logging;

namespace TelriLin.Common.PersistenceProviders
{
    public class BinaryPersistenceProvider<T>
    {
        private readonly IMspLog _logger;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Prefixes every log message; it is the fixed non-generic name, so messages do not show
        /// which T failed.
        /// </summary>
        private readonly string ClassName = "TelriLin.Common.PersistenceProviders.BinaryPersistenceProvider";
        private readonly object _lockObj = new object();

        public BinaryPersistenceProvider(IMspLog logger, IFileSystem fileSystem)
        {
            _logger = logger;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Uses the real disk; the other constructor takes any IFileSystem, such as a mock.
        /// </summary>
        public BinaryPersistenceProvider(IMspLog logger) : this(logger, new FileSystem()) { }

        public void Save(string path, T saveObj)
        {
            lock (_lockObj)
            {
                // When the folder can't be created, Save writes nothing and does not throw; the
                // cause was already logged.
                if (!CheckDirectoryExistence(path))
                {
                    return;
                }
                try
                {
                    var serializer = new BinaryFormatter();
                    // The object is serialized in memory first, so a failure leaves an existing
                    // file as it was.
                    using (var stream = new MemoryStream())
                    {
                        serializer.Serialize(stream, saveObj);
                        _fileSystem.File.WriteAllBytes(path, stream.ToArray());
                    }
                }
                catch (Exception e)
                {
                    // Serialization errors are logged and swallowed, so the caller gets no sign
                    // that nothing was written.
                    _logger.Error(ClassName + ".Save => error in serializing object to file [" + path + "]. " + e.ToString());
                }
            }
        }

        public T Load(string path)
        {
            lock (_lockObj)
            {
                try
                {
                    // A missing file gives default(T) (null for reference types) with no log
                    // entry. An empty or unreadable file gives the same result, so callers can't
                    // tell the cases apart.
                    return _fileSystem.File.Exists(path) ? DeserializeFile(path) : default(T);
                }
                catch (Exception e)
                {
                    // Also catches the SerializationException raised by the binder and the
                    // InvalidCastException raised when the stored object is not a T.
                    _logger.Error(ClassName + ".Load => error in deserializing object from file [" + path + "]. " + e.ToString());
                    return default(T);
                }
            }
        }

        private bool CheckDirectoryExistence(string path)
        {
            var dirName = _fileSystem.Path.GetDirectoryName(path);
            try
            {
                // A plain file name has no directory part and goes to the working folder.
                if (!string.IsNullOrEmpty(dirName) && !_fileSystem.Directory.Exists(dirName))
                {
                    // CreateDirectory also creates every missing parent, so "C:\a\b\c" works when
                    // only "C:\" exists.
                    _fileSystem.Directory.CreateDirectory(dirName);
                }
                return true;
            }
            catch (Exception e)
            {
                _logger.Error(ClassName + ".CheckDirectoryExistence => couldn't create or access directory [" + dirName + "]. " + e.ToString());
                return false;
            }
        }

        private T DeserializeFile(string path)
        {
            T returnValue;
            using (var stream = _fileSystem.File.OpenRead(path))
            {
                // A zero-length file is treated as "no data" and is never passed to Deserialize,
                // which would throw on an empty stream.
                if (stream.Length > 0)
                {
                    var deserializer = new BinaryFormatter();
                    // The binder is asked to resolve each type named in the stream before the
                    // stream is read back.
                    deserializer.Binder = new PersistedTypeBinder();
                    returnValue = (T) deserializer.Deserialize(stream);
                }
                else
                {
                    _logger.Debug(ClassName + ".DeserializeFile => File [" + path + "] is empty, skipping.");
                    returnValue = default(T);
                }
                stream.Close();
            }
            return returnValue;
        }

        /// <summary>
        /// Restricts deserialized types to the persisted type's assemblies and the core framework,
        /// and refuses delegates.
        /// </summary>
        private sealed class PersistedTypeBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // With throwOnError false, a name that can't be resolved returns null and is
                // reported through the same SerializationException as a disallowed type.
                var type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !IsAllowed(type))
                {
                    throw new SerializationException("Type [" + typeName + "] is not allowed in persisted data.");
                }
                return type;
            }

            private static bool IsAllowed(Type type)
            {
                // Checked before the assembly test, because delegate types such as System.Action
                // sit in the core library, which would otherwise pass.
                if (typeof(Delegate).IsAssignableFrom(type))
                {
                    return false;
                }
                var assembly = type.Assembly;
                // Example: for T = List<MyState>, typeof(T).Assembly is the core library.
                // MyState's assembly is allowed only through the generic-argument loop below.
                if (assembly == typeof(T).Assembly
                    || assembly == typeof(object).Assembly
                    || assembly == typeof(Uri).Assembly
                    || assembly == typeof(System.Linq.Enumerable).Assembly)
                {
                    return true;
                }
                // Only T's direct generic arguments are examined. For Dictionary<string,
                // List<Foo>> the arguments are string and List<Foo>, both in the core library, so
                // Foo's assembly is not added here.
                foreach (var argument in typeof(T).GetGenericArguments())
                {
                    if (assembly == argument.Assembly)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
