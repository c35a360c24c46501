/*
 * Names a metadata tag body and collects its values in insertion order. FlvMetaDataSerializer
 * writes the name as a string value and then each collected object in turn. The name must be
 * non-null and non-empty, while the values may be null or repeated.
 */
using System;
using System.Collections.Generic;

namespace MediaCore.Multiplexer.Flv.MetaData
{
    public class FlvMetaData
    {
        #region Class variables
        private readonly string name;
        private readonly List<object> metaDataObjects = new List<object>();
        #endregion

        #region Constructors
        public FlvMetaData(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            if (name.Length == 0)
            {
                throw new ArgumentException("name cannot be an empty string.");
            }

            this.name = name;
        }
        #endregion

        #region Public properties
        public string Name
        {
            get
            {
                return this.name;
            }
        }

        public int MetaDataObjectCount
        {
            get
            {
                return this.metaDataObjects.Count;
            }
        }

        /// <summary>
        /// Returns a new array on each call, so changing the array does not touch the stored list.
        /// </summary>
        public object[] MetaDataObjects
        {
            get
            {
                return this.metaDataObjects.ToArray();
            }
        }
        #endregion

        #region Public indexers
        public object this[int index]
        {
            get
            {
                return this.metaDataObjects[index];
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Any object is accepted here; an unsupported type only fails later, with an
        /// ArgumentException, when the metadata is serialized.
        /// </summary>
        public void AddMetaDataObject(object metaData)
        {
            this.metaDataObjects.Add(metaData);
        }
        #endregion
    }
}
