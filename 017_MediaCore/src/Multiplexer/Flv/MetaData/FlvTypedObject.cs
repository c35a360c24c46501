/*
 * Holds a class name and a keyed property collection that FlvMetaDataSerializer writes as a typed
 * object: the name's byte length and text, then the pairs and an end marker. The default
 * constructor leaves Name null.
 */
using SolbeVex.Common;
using SolbeVex.Common.Collections;

namespace MediaCore.Multiplexer.Flv.MetaData
{
    public class FlvTypedObject
    {
        #region Public variables
        public string Name;
        public KeyValueQueue<object> Properties;
        #endregion

        #region Constructors
        public FlvTypedObject()
        {
            this.Properties = new KeyValueQueue<object>();
        }

        public FlvTypedObject(string name, KeyValueQueue<object> properties)
        {
            this.Name = name;
            this.Properties = properties;
        }
        #endregion
    }
}
