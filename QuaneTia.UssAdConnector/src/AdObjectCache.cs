/*
 * Keeps the last seen version of each directory object, keyed by a Guid built from its ObjectGuid,
 * and filters incoming batches down to objects that are new or differ from their cached copy.
 * GetChangedObjects checks each object with HasChanges and then stores it, so filtering also
 * updates the cache; AddObjects, RemoveObject and Clear change it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneTia.Uss.ConnectorCommon.Models;

namespace QuaneTia.Uss.AdConnector
{
    public class AdObjectCache
    {
        private readonly Dictionary<Guid, UssAdObject> _cacheAdObjects;

        /// <summary>
        /// Every input object ends up cached, because ToList runs ShouldSendChanges on each one; if
        /// a batch holds two equal copies of a new object, only the first is returned.
        /// </summary>
        public List<UssAdObject> GetChangedObjects(IEnumerable<UssAdObject> adObjects)
        {
            return adObjects
                .Where(ShouldSendChanges)
                .ToList();
        }

        public List<UssAdObject> GetCached(IEnumerable<UssAdObject> adObjects)
        {
            return adObjects.Where(x => GetObject(x) != null).ToList();
        }

        public void AddObjects(UssAdObject[] adObjects)
        {
            foreach (var adObject in adObjects)
            {
                Add(adObject);
            }
        }

        public void RemoveObject(UssAdObject adObject)
        {
            var id = new Guid(adObject.ObjectGuid);
            _cacheAdObjects.Remove(id);
        }

        public UssAdObject GetObject(UssAdObject adObject)
        {
            var id = new Guid(adObject.ObjectGuid);
            return _cacheAdObjects.ContainsKey(id)
                ? _cacheAdObjects[id]
                : null;
        }

        public bool HasChanges(UssAdObject adObject)
        {
            var returnValue = false;

            // Пытаемся получить объект из кэша
            var id = new Guid(adObject.ObjectGuid);

            if (_cacheAdObjects.ContainsKey(id))
            {
                // отличается ли данный объект от кэшированного
                returnValue = !_cacheAdObjects[id].Equals(adObject);
            }
            else
            {
                // объекта, для которого получили изменения нет в кэше
                returnValue = true;
            }
            return returnValue;
        }

        public void Clear()
        {
            _cacheAdObjects.Clear();
        }

        private bool ShouldSendChanges(UssAdObject adObject)
        {
            // The check must come before Add: adding first would compare the object with itself
            // and report no change.
            var returnValue = HasChanges(adObject);

            // всегда добавляем объект в кэш
            Add(adObject);

            return returnValue;
        }

        private void Add(UssAdObject adObject)
        {
            var id = new Guid(adObject.ObjectGuid);
            // Indexer assignment replaces an entry with the same id instead of throwing, so the
            // newest version wins.
            _cacheAdObjects[id] = adObject;
        }

        public AdObjectCache()
        {
            _cacheAdObjects = new Dictionary<Guid, UssAdObject>();
        }
    }
}
