/*
 * Keeps undelivered plug-in payloads in a dictionary keyed by Guid. The dictionary is loaded from
 * the JSON file when the cache is built, and the whole file is rewritten after each change. Every
 * read and write happens under a lock on that dictionary, so callers on different threads see one
 * consistent set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace TransactionRequestListener.Cache
{
    public class ObjectToSend
    {
        public string TerminalURL { get; set; }
        public string ObjectJson { get; set; }
    }

    /// <summary>Objects not yet delivered to the plug-in, kept in a JSON file so that a restart still sends them.</summary>
    public class ObjectsToSendCache
    {
        private readonly string filePath;
        private readonly Dictionary<Guid, ObjectToSend> objects;

        public ObjectsToSendCache(string filePath)
        {
            this.filePath = filePath;
            // A missing file, or a file whose JSON is the literal null, gives an empty dictionary.
            // Malformed JSON makes the constructor throw.
            objects = File.Exists(filePath)
                ? JsonConvert.DeserializeObject<Dictionary<Guid, ObjectToSend>>(File.ReadAllText(filePath)) ?? new Dictionary<Guid, ObjectToSend>()
                : new Dictionary<Guid, ObjectToSend>();
        }

        public IEnumerable<Guid> Keys
        {
            // Returns a copy, so callers can enumerate it while other threads add or remove
            // entries.
            get { lock (objects) return objects.Keys.ToList(); }
        }

        public bool TryGetById(Guid id, out ObjectToSend obj)
        {
            lock (objects) return objects.TryGetValue(id, out obj);
        }

        public void Add(Guid id, ObjectToSend obj)
        {
            lock (objects)
            {
                // Assigning through the indexer replaces an entry that has the same id, where
                // Dictionary.Add would throw.
                objects[id] = obj;
                Save();
            }
        }

        public void Remove(Guid id)
        {
            lock (objects)
            {
                // The file is rewritten only when an entry was actually removed.
                if (objects.Remove(id))
                    Save();
            }
        }

        private void Save() => File.WriteAllText(filePath, JsonConvert.SerializeObject(objects, Formatting.Indented));
    }
}
