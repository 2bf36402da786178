using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using MovieMaker.Common.Base;
using MovieMaker.Common.Model;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using Newtonsoft.Json;

namespace MovieMaker.Common.Model
{
    public enum SerializerProviderType
    {
        /// <summary>XmlSerializer: template descriptors and caption lists.</summary>
        Xml,
        /// <summary>Json.NET: template projects.</summary>
        Newtonsoft,
        /// <summary>Json.NET too, which honours [DataContract] and [DataMember]: projects and their records.</summary>
        DataContract
    }
}

namespace MovieMaker.Common.Base
{
    public interface ISerializer
    {
        /// <summary>
        /// Writes the object to the file; false when it could not be written.
        /// </summary>
        bool Serialize(object obj, string path);

        /// <summary>
        /// Reads the file; null (default) when it is missing or unreadable.
        /// </summary>
        T DeSerialize<T>(string path);
    }
}

namespace MovieMaker.Common.Factory
{
    public static class SerializerFactory
    {
        public static ISerializer GetSerializer(SerializerProviderType type, ILog logger)
        {
            switch (type)
            {
                case SerializerProviderType.Xml:
                    return new FileSerializer(logger, (obj, stream) => new XmlSerializer(obj.GetType()).Serialize(stream, obj),
                        (t, stream) => new XmlSerializer(t).Deserialize(stream));
                // A project becomes a template's project, which is read with the Newtonsoft
                // provider, so both write and read the same JSON.
                case SerializerProviderType.DataContract:
                case SerializerProviderType.Newtonsoft:
                    var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, Formatting = Formatting.Indented };
                    return new FileSerializer(logger, (obj, stream) =>
                    {
                        var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj, settings));
                        stream.Write(bytes, 0, bytes.Length);
                    }, (t, stream) =>
                    {
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            return JsonConvert.DeserializeObject(reader.ReadToEnd(), t, settings);
                        }
                    });
                default:
                    return null;
            }
        }

        /// <summary>
        /// Writes and reads files through one serializer; failures are logged.
        /// </summary>
        private class FileSerializer : ISerializer
        {
            private readonly ILog m_logger;
            private readonly Action<object, Stream> m_write;
            private readonly Func<Type, Stream, object> m_read;

            public FileSerializer(ILog logger, Action<object, Stream> write, Func<Type, Stream, object> read)
            {
                m_logger = logger;
                m_write = write;
                m_read = read;
            }

            public bool Serialize(object obj, string path)
            {
                try
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    using (var stream = File.Create(path))
                    {
                        m_write(obj, stream);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    m_logger?.Log(LogType.Error, "serialize [" + path + "] fail", ex);
                    return false;
                }
            }

            public T DeSerialize<T>(string path)
            {
                if (!File.Exists(path))
                {
                    m_logger?.Log(LogType.Warn, "deserialize [" + path + "]: file not found");
                    return default(T);
                }
                try
                {
                    using (var stream = File.OpenRead(path))
                    {
                        return (T)m_read(typeof(T), stream);
                    }
                }
                catch (Exception ex)
                {
                    m_logger?.Log(LogType.Error, "deserialize [" + path + "] fail", ex);
                    return default(T);
                }
            }
        }
    }
}
